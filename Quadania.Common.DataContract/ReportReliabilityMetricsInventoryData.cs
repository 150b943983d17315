/*
 * Pairs a computer id with its list of reliability metric inventory entries.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class ReportReliabilityMetricsInventoryData
	{
		public Guid ComputerId { get; set; }
		public List<InventoryReliabilityMetricData> InventoryResult { get; set; }
	}
}
