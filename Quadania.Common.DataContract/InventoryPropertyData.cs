/*
 * Names one inventory property, tied through QueryId to the query that reads it.
 */
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class InventoryPropertyData
	{
		[Required]
		public int Id { get; set; }

		[Required]
		public int QueryId { get; set; }

		[Required]
		[StringLength(64)]
		public string Property { get; set; }
	}
}
