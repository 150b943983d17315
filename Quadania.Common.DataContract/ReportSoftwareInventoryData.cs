/*
 * Pairs a computer id with its list of software inventory entries.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class ReportSoftwareInventoryData
	{
		public Guid computerId { get; set; }
		public List<InventorySoftwareData> inventoryResult { get; set; }
	}
}
