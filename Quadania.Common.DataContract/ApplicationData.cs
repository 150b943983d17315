/*
 * Describes one deployable application: its package, install command and parameters, reboot and
 * interaction settings, and the process and query fields that ApplicationDataWCF does not have.
 * PackageChecksum is a string here. The Required and StringLength limits on Name, Version and Path
 * apply only when DataAnnotations validation runs on the object; setting a property never checks
 * them.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{

    public class ApplicationData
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

		public string PackageChecksum { get; set; }

		public bool NeedsSourceForUninstall { get; set; }

		public bool KeepSourceAtClient { get; set; }

		public int Action { get; set; }

		public string Command { get; set; }

		public string Parameters { get; set; }

		public byte Conditions { get; set; }

		public bool UserInteraction { get; set; }

		public byte Reboot { get; set; }

		public bool IsPostponable { get; set; }

		public bool IsSilentInstall { get; set; }

		public bool InstallInUserContext { get; set; }

		public string ProcessesNotAllowedToRun { get; set; }

		public int RunningProcessesMode { get; set; }

		public int ProcessesTimeout { get; set; }

		public string PreInstallWMIQuery { get; set; }

		/// <summary>
		/// Builds a one-line summary for logs. For example, Name "Editor" and Action 1 render as
		/// "Id: &lt;guid&gt; Name: Editor Action: 1 Path: &lt;path&gt;", and string.Format prints a
		/// null Name or Path as nothing.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Id: {0} Name: {1} Action: {2} Path: {3}", this.Id, this.Name, this.Action, this.Path);
		}

		public System.Guid SharedSourceApplicationId { get; set; }

		public bool IsShared { get; set; }
	}
}
