/*
 * Pairs a computer id with a MAC address string, which is not checked.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetComputerMacAddressData
	{
		public Guid computerId { get; set; }
		public string macAddress { get; set; }
	}
}
