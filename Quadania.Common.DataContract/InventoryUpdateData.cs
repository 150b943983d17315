/*
 * Describes one installed update. Status is left out of equality and hashing, so two records that
 * differ only in Status, or in Id, are equal and share a hash.
 */
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class InventoryUpdateData
	{
		[Required]
		public int Id { get; set; }

		[Required]
		[StringLength(260)]
		public string HotFixId { get; set; }

		[Required]
		[StringLength(512)]
		public string Information { get; set; }

		[Required]
		[StringLength(256)]
		public string Type { get; set; }

		[Required]
		[StringLength(10)]
		public string Status { get; set; }

		/// <summary>
		/// Hashes HotFixId, Information and Type joined by dashes, the same fields Equals compares
		/// with case-sensitive string equality.
		/// </summary>
		public override int GetHashCode()
		{
			return string.Format("{0}-{1}-{2}", this.HotFixId, this.Information, this.Type).GetHashCode();
		}

		/// <summary>
		/// Equals compares HotFixId, Information and Type, the fields the hash is built from.
		/// </summary>
		public override bool Equals(object obj)
		{
			InventoryUpdateData data = obj as InventoryUpdateData;
			return data != null && this.HotFixId == data.HotFixId && this.Information == data.Information && this.Type == data.Type;
		}
	}
}
