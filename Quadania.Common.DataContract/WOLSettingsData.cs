/*
 * Holds an organization's WOL broadcast flag and int port, and neither is checked.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class WOLSettingsData
	{
		public Guid OrganizationId { get; set; }
		public bool Broadcast { get; set; }
		public int Port { get; set; }
	}
}
