/*
 * Declares three Start overloads: two for application data, one of them adding an access token,
 * each with an ApplicationWorker parent; the third for platform data with an OffsiteWorker parent.
 */
using System;
using Quadania.Client.Data;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager.Interfaces
{
    public interface IDownloader
    {
        void Start(ApplicationData application,  Guid computerId, ImageInfo imageInfo, ApplicationWorker parent);

        void Start(ApplicationData application, Guid computerId, string azureOneDriveAccessToken, ImageInfo imageInfo, ApplicationWorker parent); 

        void Start(PlatformData platformData, Guid computerId, ImageInfo imageInfo, OffsiteWorker parent);
    }
}
