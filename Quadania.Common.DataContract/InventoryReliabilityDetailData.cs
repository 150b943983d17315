/*
 * Records one log text for a computer at a given time.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class InventoryReliabilityDetailData
	{
		public Guid ComputerId { get; set; }
		public DateTime DateTime { get; set; }
		public string LogData { get; set; }
	}
}
