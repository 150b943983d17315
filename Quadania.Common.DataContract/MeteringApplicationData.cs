/*
 * Identifies one metered executable by file name, company, product, description, version, language
 * and size, with Added and Deleted times and an IsInventoried flag. The text fields are limited to
 * 450 or 128 characters when validated. Deleted is a non-nullable DateTime and reads
 * DateTime.MinValue until set.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class MeteringApplicationData
	{
		[Required]
		public int Id { get; set; }

		[Required]
		[StringLength(450)]
		public string Filename { get; set; }

		[Required]
		[StringLength(450)]
		public string CompanyName { get; set; }

		[Required]
		[StringLength(450)]
		public string ProductName { get; set; }

		[Required]
		[StringLength(450)]
		public string FileDescription { get; set; }

		[Required]
		[StringLength(128)]
		public string FileVersion { get; set; }

		[Required]
		[StringLength(128)]
		public string Language { get; set; }

		[Required]
		public int FileSize { get; set; }

		[Required]
		public DateTime Added { get; set; }

		[Required]
		public DateTime Deleted { get; set; }

		[Required]
		public bool IsInventoried { get; set; }
	}
}
