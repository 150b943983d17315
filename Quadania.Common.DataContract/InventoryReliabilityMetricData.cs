/*
 * Records one decimal metric value for a computer at a given time.
 */
using System;

namespace Quadania.Common.DataContract
{
	public class InventoryReliabilityMetricData
	{
		public Guid ComputerId { get; set; }
		public decimal Value { get; set; }
		public DateTime DateTime { get; set; }
	}
}
