/*
 * Carries a hardware record with a required name of up to 64 characters, an optional 512-character
 * description, a Vpro flag, the owning organization, an uncapped Settings string and a deleted
 * flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class HardwareData
	{
		public Guid Id { get; set; }

		[Required]
		[StringLength(64)]
		public string Name { get; set; }

		[StringLength(512)]
		public string Description { get; set; }

		[Required]
		public bool Vpro { get; set; }

		public Guid OrganizationId { get; set; }

		public string Settings { get; set; }

		public bool Deleted { get; set; }
	}
}
