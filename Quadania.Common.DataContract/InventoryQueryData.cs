/*
 * Defines an inventory query as a class plus a condition, with a list of InventoryPropertyData
 * entries. Those entries carry a QueryId that refers to a query Id of this kind.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class InventoryQueryData
	{
		[Required]
		public int Id { get; set; }

		[Required]
		[StringLength(64)]
		public string Class { get; set; }

		[Required]
		[StringLength(512)]
		public string Condition { get; set; }

		public List<InventoryPropertyData> InventoryProperties { get; set; }
	}
}
