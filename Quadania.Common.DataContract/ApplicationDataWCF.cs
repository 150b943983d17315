/*
 * Holds the same core application fields as ApplicationData but ends at Reboot, without the later
 * process and install-context fields. It stores PackageChecksum as a long where ApplicationData
 * uses a string, so copying between the two types needs an explicit conversion of that field.
 */
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class ApplicationDataWCF
	{
		public System.Guid Id { get; set; }

		public System.Guid OrganizationId { get; set; }

		[Required]
		[StringLength(64)]
		public string Name { get; set; }

		[Required]
		[StringLength(64)]
		public string Version { get; set; }

		[Required]
		[StringLength(512)]
		public string Path { get; set; }

		public System.Guid PackageId { get; set; }

		public long PackageSize { get; set; }

		public long PackageChecksum { get; set; }

		public bool NeedsSourceForUninstall { get; set; }

		public bool KeepSourceAtClient { get; set; }

		public int Action { get; set; }

		public string Command { get; set; }

		public string Parameters { get; set; }

		public byte Conditions { get; set; }

		public bool UserInteraction { get; set; }

		public byte Reboot { get; set; }

		/// <summary>
		/// Uses the same format as ApplicationData.ToString, so log lines from either type read
		/// alike.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Id: {0} Name: {1} Action: {2} Path: {3}", this.Id, this.Name, this.Action, this.Path);
		}
	}
}
