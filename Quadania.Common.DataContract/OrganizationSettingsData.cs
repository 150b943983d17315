/*
 * Holds per-organization settings: WSUS flag, client update frequency, service partition size,
 * diskpart and BCD command strings, VNC and RDP strings, WOL broadcast flag and port, and AD
 * connection values. Every disk and boot field except BCDSOSEntry has a separate UEFI-prefixed
 * counterpart. The two sets are stored side by side with nothing linking them, so a change to one
 * leaves the other as it was.
 */
using System;

namespace Quadania.Common.DataContract
{
    public class OrganizationSettingsData
    {
		public System.Guid OrganizationId { get; set; }

		public bool WSUS { get; set; }

		public int ClientUpdateFrequency { get; set; }

		public int ServicePartitionSize { get; set; }

		public string DiskpartInstall { get; set; }

		public string DiskpartReinstall { get; set; }

		public string DiskpartAssLetters { get; set; }

		public string BCDCommand { get; set; }

		public string BCDSOSEntry { get; set; }

		public string CustomVNCCommand { get; set; }

		public string RDPTemplate { get; set; }

		public bool WOLBroadCast { get; set; }

		public int WOLPort { get; set; }

		public string ADUsername { get; set; }

		public string ADPassword { get; set; }

		public string ADRoot { get; set; }

		public string ADDomain { get; set; }

		public int UEFIServicePartitionSize { get; set; }

		public string UEFIDiskpartInstall { get; set; }

		public string UEFIDiskpartReinstall { get; set; }

		public string UEFIDiskpartAssLetters { get; set; }

		public string UEFIBCDCommand { get; set; }
	}
}
