/*
 * Pairs a computer and an application with a checksum string for an image check.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ValidateApplicationImage
	{
		public Guid ComputerId { get; set; }
		public Guid ApplicationId { get; set; }
		public string Checksum { get; set; }
	}
}
