/*
 * Pairs a computer id with its list of update inventory entries.
 */
using System;
using System.Collections.Generic;

namespace Quadania.Common.DataContract
{
	public class ReportUpdateInventoryData
	{
		public Guid computerId { get; set; }
		public List<InventoryUpdateData> inventoryResult { get; set; }
	}
}
