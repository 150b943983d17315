using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Quadania.Common.WakeOnLan
{
    /// <summary>
    /// Outcome of one wake-up: HasError with DebugMessage on failure, ReturnMessage for the task
    /// report on success.
    /// </summary>
    public class ReturnObject
    {
        public bool HasError { get; set; }
        public string ReturnMessage { get; set; }
        public string DebugMessage { get; set; }
    }

    /// <summary>
    /// Sends Wake-on-LAN magic packets: 6 bytes 0xFF and the MAC address 16 times, over UDP.
    /// </summary>
    public static class SendWakeOnLan
    {
        /// <summary>
        /// Sends the packet as a directed broadcast to the target's subnet: the broadcast address
        /// is the IP address with all host bits (those not in the subnet mask) set. No SecureOn
        /// password is sent.
        /// </summary>
        public static ReturnObject Directed(string macAddress, int port, string password, string name, string ipAddress, string subnet, string id)
        {
            var result = new ReturnObject();
            try
            {
                var broadcast = GetBroadcastAddress(IPAddress.Parse(ipAddress), IPAddress.Parse(subnet));
                var packet = CreateMagicPacket(macAddress);
                using (var client = new UdpClient())
                {
                    client.EnableBroadcast = true;
                    client.Send(packet, packet.Length, new IPEndPoint(broadcast, port));
                }
                result.ReturnMessage = string.Format("Wake-on-LAN sent to {0} ({1}) on {2}:{3}", name, macAddress, broadcast, port);
                result.DebugMessage = string.Format("{0} Id: {1} IP: {2} Subnet: {3}", result.ReturnMessage, id, ipAddress, subnet);
            }
            catch (Exception ex)
            {
                result.HasError = true;
                result.DebugMessage = string.Format("Wake-on-LAN to {0} ({1}) Id: {2} failed: {3}", name, macAddress, id, Util.GetExceptionMessage(ex));
            }
            return result;
        }

        private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
        {
            var ip = address.GetAddressBytes();
            var mask = subnetMask.GetAddressBytes();
            return new IPAddress(ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray());
        }

        private static byte[] CreateMagicPacket(string macAddress)
        {
            var mac = ParseHex(macAddress);
            return Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(b => b)).ToArray();
        }

        /// <summary>Six bytes from "00-11-22-33-44-55", "00:11:22:33:44:55" or "001122334455".</summary>
        private static byte[] ParseHex(string text)
        {
            var hex = new string(text.Where(Uri.IsHexDigit).ToArray());
            if (hex.Length != 12)
                throw new FormatException("Not a MAC address: " + text);
            return Enumerable.Range(0, 6).Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
        }
    }
}
