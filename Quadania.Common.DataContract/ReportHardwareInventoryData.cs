/*
 * Pairs a computer id with its list of hardware inventory entries.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class ReportHardwareInventoryData
	{
		public Guid computerId { get; set; }
		public List<InventoryHardwareData> inventoryResult { get; set; }
	}
}
