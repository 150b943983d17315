using System;
using Quadania.Client.Data;
using Quadania.Common;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager.Interfaces
{
    /// <summary>
    /// Declares a handler that returns a platform path built from a distribution point, drive
    /// letter and path, and starts work for an application.
    /// </summary>
    public interface IFileShareHandler
    {
        string PlatformPath(DistributionPointData distributionPoint, string driveLetter, string path);

        void Start(DistributionPointData distributionPoint, ApplicationData application, Guid computerId, ImageInfo imageInfo);
    }
}
