/*
 * Holds one computer's start time and shutdown time as two DateTime values.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class ReportComputerUsageData
	{
		public Guid computerId { get; set; }
		public DateTime startTime { get; set; }
		public DateTime shutdownTime { get; set; }
	}
}
