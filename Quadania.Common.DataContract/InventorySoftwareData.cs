/*
 * Describes one installed software entry found by inventory. Equality and hashing use only
 * ProductId, Name and Version, compared case-sensitively. Entries that differ only in Id,
 * Publisher, URLInfoAbout, InstallSource or InstallDate therefore collapse into one in a HashSet
 * or Dictionary.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class InventorySoftwareData
	{
		[Required]
		public int Id { get; set; }

		[Required]
		[StringLength(64)]
		public string ProductId { get; set; }

		[Required]
		[StringLength(256)]
		public string Name { get; set; }

		[StringLength(256)]
		public string Version { get; set; }

		[StringLength(256)]
		public string Publisher { get; set; }

		[StringLength(256)]
		public string URLInfoAbout { get; set; }

		public string InstallSource { get; set; }

		public DateTime? InstallDate { get; set; }

		/// <summary>
		/// Joins the three key fields with dashes. For example, ProductId "P1", Name "Editor" and
		/// Version "2.0" hash the string "P1-Editor-2.0", so objects that Equals matches always
		/// hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return string.Format("{0}-{1}-{2}", this.ProductId, this.Name, this.Version).GetHashCode();
		}

		/// <summary>
		/// Equals compares ProductId, Name and Version, the fields the hash is built from.
		/// </summary>
		public override bool Equals(object obj)
		{
			InventorySoftwareData data = obj as InventorySoftwareData;
			return data != null && this.ProductId == data.ProductId && this.Name == data.Name && this.Version == data.Version;
		}
	}
}
