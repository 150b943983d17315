/*
 * Describes one target computer by its id, and its name, MAC address, IP address and subnet as
 * free strings.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ServerTaskComputerData
	{
		public Guid Id { get; set; }
		public string MACAddress { get; set; }
		public string Name { get; set; }
		public string IPAddress { get; set; }
		public string Subnet { get; set; }
	}
}
