using Quadania.Client.Data;
using Quadania.Common.DataContract;
using System;
using System.Collections.Generic;

namespace Quadania.Client.Manager.Interfaces
{
    /// <summary>
    /// Declares a handler that lists available USB distribution points and starts work for an
    /// application from one given distribution point.
    /// </summary>
    public interface IOfflineHandler
    {
        List<DistributionPointData> ListAvailableUSBDistibutionPoints();

        void Start(DistributionPointData distributionPoint, ApplicationData application, Guid computerId, ImageInfo imageInfo);
    }
}
