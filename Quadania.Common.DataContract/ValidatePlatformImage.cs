/*
 * Pairs a computer and a platform with a checksum string for an image check.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ValidatePlatformImage
	{
		public Guid ComputerId { get; set; }
		public Guid PlatformId { get; set; }
		public string Checksum { get; set; }
	}
}
