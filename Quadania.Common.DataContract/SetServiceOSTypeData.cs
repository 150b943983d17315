/*
 * Pairs a computer id with an int service OS type code.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetServiceOSTypeData
	{
		public Guid computerId { get; set; }
		public int type { get; set; }
	}
}
