/*
 * Declares byte-valued assignment kinds 0 to 6, and a request that carries a raw byte assignment
 * which nothing checks against that range.
 */
using System;

namespace Quadania.Common.DataContract
{
	public enum ComputerAssignmentEnumData : byte
	{
		Normal = 0,
		Reinstall = 1,
		ReinstallFromScratch = 2,
		CaptureImage = 3,
		Disabled = 4,
		AutopilotFactoryReset = 5,
		AutopilotSetup = 6
	}

	public class SetComputerAssignmentData
	{
		public Guid computerId { get; set; }
		public byte assignment { get; set; }
	}
}
