/*
 * Carries a full platform record: identity, owning organization, setup and post commands,
 * install-time counters, image size, CRC, and visibility and deletion flags. The DataAnnotations
 * attributes cap strings at 64 or 512 characters, and DisplayName sets the labels for the command
 * fields. Only a validator or UI that reads these attributes applies them, so assigning the
 * properties directly checks nothing.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class PlatformData
	{
		public Guid Id { get; set; }

		[Required]
		[StringLength(64)]
		public string Name { get; set; }

		[StringLength(512)]
		public string Description { get; set; }

		/// <summary>
		/// Required only rejects null, and a Guid can never be null, so Guid.Empty still passes
		/// validation.
		/// </summary>
		[Required]
		public Guid OrganizationId { get; set; }

		public int Architecture { get; set; }

		public Guid FamilyId { get; set; }

		/// <summary>
		/// Labels and validation messages show Command here, not the property name SetupCommand.
		/// </summary>
		[DisplayName("Command")]
		[StringLength(512)]
		[Required]
		public string SetupCommand { get; set; }

		[DisplayName("PostCommand")]
		[StringLength(512)]
		public string PostCommand { get; set; }
		
		[DisplayName("Parameters")]
		[StringLength(512)]
		[Required]
		public string SetupParameters { get; set; }

		[StringLength(512)]
		public string Path { get; set; }

		[Required]
		public int Type { get; set; }

		[Required]
		public bool Visible { get; set; }

		[DisplayName("Install time (hh:mm)")]
		public int DisplayInstallTime { get; set; }

		public int InstallTimeCount { get; set; }

		public int InstallTimeSum { get; set; }

		[DisplayName("Average")]
		public int InstallTimeAverage { get; set; }

		public bool InstallOffline { get; set; }

		public long ImageSize { get; set; }

		public string CRC { get; set; }

		public bool IsExternal { get; set; }

		[Required]
		public bool Deleted { get; set; }
	}
}
