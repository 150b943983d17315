/*
 * Describes one computer in a batch job, with nullable hardware and platform ids and three lists
 * of BatchJobComputerDataChild entries for groups, applications and tasks. The lists stay null
 * until they are assigned, so callers must check them before iterating.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class BatchJobComputerData
	{
		[Required]
		public Guid Id { get; set; }

		[Required]
		[StringLength(64)]
		public string Name { get; set; }

		[StringLength(17)]
		public string MACAddress { get; set; }

		public Guid? HardwareId { get; set; }

		public Guid? PlatformId { get; set; }

		public byte Assignment { get; set; }

		public List<BatchJobComputerDataChild> Groups { get; set; }

		public List<BatchJobComputerDataChild> Applications { get; set; }

		public List<BatchJobComputerDataChild> Tasks { get; set; }
	}
}
