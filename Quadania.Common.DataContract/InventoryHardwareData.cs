/*
 * Holds one hardware inventory value for a history entry and property, with an Index and both
 * string and numeric forms of the value.
 */
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class InventoryHardwareData
	{
		[Required]
		public int HistoryId { get; set; }

		[Required]
		public int PropertyId { get; set; }

		[Required]
		public int Index { get; set; }

		[Required]
		[StringLength(512)]
		public string StringValue { get; set; }

		public long Value { get; set; }
	}
}
