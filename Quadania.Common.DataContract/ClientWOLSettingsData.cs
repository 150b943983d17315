/*
 * Holds a computer's id, MAC address, name, IP address and subnet. Port starts at 8900 whenever an
 * instance is built through its constructor and not set afterwards.
 */
namespace Quadania.Common.DataContract
{
	public class ClientWOLSettingsData
	{
		public System.Guid Id { get; set; }
		public string MACAddress { get; set; }
		public string Name { get; set; }
		public string IPAddress { get; set; }
		public string Subnet { get; set; }
		public int Port { get; set; } = 8900;
	}
}
