/*
 * Pairs a computer id with one extra identifier string.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetExtraInformationData
	{
		public Guid computerId { get; set; }
		public string teamViewerId { get; set; }
	}
}
