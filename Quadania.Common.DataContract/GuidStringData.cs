/*
 * Pairs a Guid key with a free string value, and neither is checked.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class GuidStringData
	{
		public Guid Key { get; set; }
		public string Value { get; set; }
	}
}
