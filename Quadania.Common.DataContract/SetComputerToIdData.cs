/*
 * Pairs a computer id with a MAC address string and a Guid uuid.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class SetComputerToIdData
	{
		public Guid computerId { get; set; }
		public string macAddress { get; set; }
		public Guid uuid { get; set; }
	}
}
