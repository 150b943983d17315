/*
 * Serves applications from USB drives. ListAvailableUSBDistibutionPoints walks WMI from each USB
 * disk drive through its partitions to their logical disks, and wraps each lettered disk as a
 * DistributionPointData whose Share is the drive name. Start takes one of those points and builds
 * the image path on that drive for the application. It then either copies the image into the local
 * download folder or uses it in place, and writes the chosen path into the caller's ImageInfo.
 * Progress and a missing image are logged both locally and to the server repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager
{
    class OfflineHandler : IOfflineHandler
    {
        private readonly IServerRepository _serverRepository;
        private readonly ILogger _logger;
        /// <summary>
        /// Appended to the package id to name the local copy, as in &lt;PackageId&gt;.wim.
        /// </summary>
        private const string ImageExtention = ".wim";

        public OfflineHandler(
            IServerRepository serverRepository,
            ILogger logger)
        {
            _serverRepository = serverRepository;
            _logger = logger;
        }

        public List<DistributionPointData> ListAvailableUSBDistibutionPoints()
        {
            _logger.Debug("ListAvailableUSBDistibutionPoints()");
            List<DistributionPointData> usbList = new List<DistributionPointData>();
            
            try
            {
                ManagementObjectSearcher drives = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");

                foreach (ManagementObject drv in drives.Get())
                {
                    _logger.Debug("Drive interface type found: " + drv["InterfaceType"].ToString());
                    
                    // The comparison is exact and case-sensitive, so only an InterfaceType of
                    // "USB" is scanned further.
                    if (drv["InterfaceType"].ToString() == "USB")
                    {
                        _logger.Debug("USB interface type found");

                        foreach (ManagementObject partition in drv.GetRelated("Win32_DiskPartition"))
                        {
                            _logger.Debug("Win32_DiskPartition");

                            foreach (var disk in partition.GetRelated("Win32_LogicalDisk"))
                            {
                                _logger.Debug("Win32_LogicalDisk: " + disk["Name"].ToString());
                            
                                // Only names ending in ':', such as "E:", become distribution
                                // points; the name fills both Name and Share, and both ids are
                                // left as Guid.Empty.
                                if (disk["Name"].ToString().Trim().EndsWith(":"))
                                {
                                    DistributionPointData distibutionPoint = new DistributionPointData
                                    {
                                        Id = Guid.Empty,
                                        Name = disk["Name"].ToString(),
                                        Share = disk["Name"].ToString(),
                                        Deleted = false,
                                        Description = disk["Description"].ToString(),
                                        OrganizationId = Guid.Empty,
                                    };
                                
                                    usbList.Add(distibutionPoint);
                                }
                            }
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                // Failures are only logged; the points gathered before the error are still
                // returned, so callers may get a partial or empty list.
                _logger.Error("ListAvailableUSBDistibutionPoints() failed with ManagementException: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error("ListAvailableUSBDistibutionPoints() failed with exception: " + e.Message);
            }

            return usbList;
        }

        public void Start(DistributionPointData distributionPoint, ApplicationData application, Guid computerId, ImageInfo imageInfo)
        {
            _logger.Debug("OfflineHandler.Start()");
            string downloadPath = Settings.GetDownloadPath();
            
            // Share holds a drive name such as "E:", so its first character, "E", is the letter
            // handed to the path helper.
            string driveLetter = distributionPoint.Share[0].ToString();

            // DriveLetter is cleared on every call.
            imageInfo.DriveLetter = "";
            
            string remotePath = Common.DistributionPointPathHelper.GetImageFilePath(driveLetter, application.Id, application.OrganizationId, application.SharedSourceApplicationId, application.PackageId, application.IsShared);
            
            _logger.Debug("Start() Remote path (USB): {0}", remotePath);
            _logger.Debug("Start() Keep source at client: {0}", application.KeepSourceAtClient.ToString());
            
            if (application.KeepSourceAtClient)
            {
                string localPath = Path.Combine(downloadPath, application.PackageId.ToString()) + ImageExtention;
                _logger.Debug("Start() Local path: {0}", localPath);
                
                // If the image is absent here, imageInfo.Path keeps the value the caller passed
                // in, and the check at the end decides whether a warning is logged.
                if (File.Exists(remotePath))
                {
                    _logger.Debug("Start() Copy {0} to {1}", remotePath, localPath);

                    string logMsg = "Starting copying application from USB";
                    _serverRepository.Log(LogLevel.Info, logMsg, computerId, application.Id);

                    try
                    {
                        // Copy does not overwrite. If localPath already exists, it throws and the
                        // error is logged, and the existence check below still picks up the
                        // earlier local file.
                        File.Copy(remotePath, localPath);
                    }
                    catch
                    {
                        _logger.Error("Start() Failed to copy file.");
                    }
                    
                    _logger.Debug("Start() End copying file");

                    logMsg = "Ended copying application from USB";
                    _serverRepository.Log(LogLevel.Info, logMsg, computerId, application.Id);

                    Thread.Sleep(1000);
                    if (File.Exists(localPath))
                    {
                        _logger.Debug("Start() File found in local path: {0}", localPath);
                        imageInfo.Path = localPath;
                    }
                    else
                    {
                        _logger.Error("Start() File could not be found in local path: {0}", localPath);
                        imageInfo.Path = null;
                    }
                }
            }
            else
            {
                // Without KeepSourceAtClient, the image is used directly from the USB drive.
                if (File.Exists(remotePath))
                {
                    _logger.Debug("Start() File found in path: {0}", remotePath);
                    imageInfo.Path = remotePath;
                }
                else
                {
                    _logger.Info("Start() File: {0} does not exist on USB", remotePath);
                    imageInfo.Path = null;
                }
            }

            // Id is set to the package id whether or not an image was found.
            imageInfo.Id = application.PackageId;

            // A null or empty Path from either branch is reported to the server as a warning that
            // names the distribution point.
            if (string.IsNullOrEmpty(imageInfo.Path))
            {
                string logMsg = string.Format("Application image file is missing on USB distributionpoint {0}", distributionPoint.Name);

                _logger.Info(logMsg);
                _serverRepository.Log(LogLevel.Warn, logMsg, computerId, application.Id);
            }
        }
    }
}
