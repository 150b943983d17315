/*
 * Pairs a computer and a hardware driver with a checksum string for an image check.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ValidateHardwareDriverImage
	{
		public Guid ComputerId { get; set; }
		public Guid HardwareDriverId { get; set; }
		public string Checksum { get; set; }
	}
}
