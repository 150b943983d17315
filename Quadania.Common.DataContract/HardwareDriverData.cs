/*
 * Points to a driver by path and package id, together with its checksum string.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class HardwareDriverData
	{
		public string Checksum { get; set; }
		public string Path { get; set; }
		public Guid PackageId { get; set; }
	}
}
