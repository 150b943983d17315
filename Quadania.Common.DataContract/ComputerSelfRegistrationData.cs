/*
 * Carries a computer's Uuid, organization id, model, serial number and MAC address for
 * self-registration.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ComputerSelfRegistrationData
	{
		public Guid Uuid { get; set; }
		public Guid OrganizationId { get; set; }
		public string Model { get; set; }
		public string SerialNumber { get; set; }
		public string MacAddress { get; set; }
	}
}
