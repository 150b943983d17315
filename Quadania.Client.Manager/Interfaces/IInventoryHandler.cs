using System;
using System.Collections.Generic;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager.Interfaces
{
    /// <summary>
    /// Declares the inventory queries: missing and installed updates, installed software, hardware
    /// results for namespace-qualified queries on a computer id, and reliability metrics and
    /// details from a given time onward.
    /// </summary>
    public interface IInventoryHandler
    {
        List<InventoryUpdateData> GetMissingUpdates();

        List<InventoryHardwareData> GetQueryResults(List<InventoryQueryWithNamespaceData> queries, Guid ComputerId);

        List<InventorySoftwareData> GetSoftware();

        List<InventoryReliabilityMetricData> GetReliabilityMetrics(DateTime fromTime);

        List<InventoryReliabilityDetailData> GetReliabilityDetails(DateTime fromTime);

        List<InventoryUpdateData> GetUpdates();
    }
}
