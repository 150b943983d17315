/*
 * Mounts an SMB distribution point share on a drive letter through NetworkDriver and finds image
 * files on it. Start locates an application's .wim on the share. It either points imageInfo at
 * that file directly or copies it to the local download folder when the application keeps its
 * source at the client. PlatformPath does the same lookup for a platform image path on a letter
 * the caller supplies. GetDriveLetter chooses the letter for Start and keeps it in the local
 * repository, so later calls reuse it until it is removed.
 */
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common.DataContract;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ninject.Extensions.Logging;
using Quadania.Common;

namespace Quadania.Client.Manager
{
    class FileShareHandler : IFileShareHandler
    {
        /// <summary>
        /// Key under which the mounted drive letter is stored in the local repository between
        /// calls.
        /// </summary>
        private const string DRIVE_LETTER = "DriveLetter";
        private const string ImageExtention = ".wim";

        private readonly IServerRepository _serverRepository;
        private readonly ILocalRepository _localRepository;
        private readonly ILogger _logger;


        public FileShareHandler(IServerRepository serverRepository, ILocalRepository localRepository, ILogger logger)
        {
            _serverRepository = serverRepository;
            _localRepository = localRepository;
            _logger = logger;
        }

        /// <summary>
        /// Mounts the distribution point and sets imageInfo.Path to the application image, either
        /// on the share or copied locally. When no image is found, the drive is unmounted again.
        /// </summary>
        public void Start(DistributionPointData distributionPoint, ApplicationData application, Guid computerId, ImageInfo imageInfo)
        {
            string driveLetter = GetDriveLetter();
            // Codes 0 and 85 both count as mounted. For any other code the stored letter is
            // removed, so the next call picks a fresh one.
            int result = NetworkDriver.ConnectNetworkDrive(driveLetter, distributionPoint.Share, distributionPoint.Username, distributionPoint.Password);
            //85 = Drive already exists
            if (result == 0 || result == 85)
            {
                imageInfo.DriveLetter = driveLetter;
                var remotePath = DistributionPointPathHelper.GetImageFilePath(driveLetter, application.Id, application.OrganizationId, application.SharedSourceApplicationId, application.PackageId, application.IsShared);
                _logger.Debug("Start() Remote path: {0}", remotePath);
                _logger.Debug("Start() Keep source at client: {0}", application.KeepSourceAtClient.ToString());
                // With KeepSourceAtClient the share file is copied over any local file of the same
                // name. A failed copy is only logged, and a missing share file leaves
                // imageInfo.Path with whatever value the caller passed in.
                if (application.KeepSourceAtClient)
                {
                    var localPath = System.IO.Path.Combine(Settings.GetDownloadPath(), application.PackageId.ToString()) + ImageExtention;
                    _logger.Debug("Start() Local path: {0}", localPath);
                    if (File.Exists(remotePath))
                    {
                        _logger.Debug("Start() Copy {0} to {1}", remotePath, localPath);
                        var message = string.Format("Starting copying application");
                        _serverRepository.Log(LogLevel.Info, message, computerId, application.Id);
                        try
                        {
                            File.Copy(remotePath, localPath, true);
                        }
                        catch
                        {
                            _logger.Error("Start() Failed to copy file.");
                        }
                        _logger.Debug("Start() End copying file");
                        message = string.Format("Ended copying application");
                        _serverRepository.Log(LogLevel.Info, message, computerId, application.Id);
                        Thread.Sleep(1000);

                        // This check proves only that a file exists at localPath, so an older
                        // local copy also passes after a failed copy.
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
                    if (File.Exists(remotePath))
                    {
                        _logger.Debug("Start() File found in path: {0}", remotePath);
                        imageInfo.Path = remotePath;
                    }
                    else
                    {
                        _logger.Error("Start() File: {0} does not exist", remotePath);
                        imageInfo.Path = null;
                    }
                }
                // Set to PackageId whether or not an image was found.
                imageInfo.Id = application.PackageId;

                // With no image path the drive is unmounted again, although imageInfo.DriveLetter
                // still holds the letter.
                if (String.IsNullOrEmpty(imageInfo.Path))
                {
                    if (result == 0 || result == 85)
                    {
                        var message = String.Format("Application image file is missing on SMB distributionpoint {0}", distributionPoint.Name);
                        _logger.Info(message);
                        _serverRepository.Log(LogLevel.Warn, message, computerId, application.Id);
                        var success = NetworkDriver.DisconnectNetworkDrive(driveLetter);
                        _logger.Info("Unmount driveletter {0}", success ? "successfully" : "failed");
                    }
                }

            }
            else
            {
                _logger.Warn("Start() ConnectNetworkDrive returned: {0} ", result);
                if (_localRepository.GetSetting(DRIVE_LETTER, false) != null)
                {
                    _localRepository.DeleteSetting(DRIVE_LETTER);
                }
            }

        }

        /// <summary>
        /// Mounts the share on the given letter and returns the full platform image path, or null
        /// when the mount fails or the file is missing.
        /// </summary>
        public string PlatformPath(DistributionPointData distributionPoint, string driveLetter, string path)
        {
            int result = NetworkDriver.ConnectNetworkDrive(driveLetter, distributionPoint.Share, distributionPoint.Username, distributionPoint.Password);
            //85 = Drive already exists
            if (result == 0 || result == 85)
            {
                _logger.Info("PlatformPath() Connected drive {0} to fileshare {1}", driveLetter, distributionPoint.Share);
                // Drops the first character of path and puts the letter and a colon in front:
                // letter Q with path X\img\p.wim gives Q:\img\p.wim. An empty path throws here.
                var platformPath = string.Format("{0}:{1}", driveLetter, path.Substring(1));
                if (!File.Exists(platformPath))
                {
                    _logger.Error("PlatformPath() Platform image could not be found in path: {0}", platformPath);
                    return null;
                }
                return platformPath;
            }
            return null;
        }

        /// <summary>
        /// Returns the stored letter unless a drive with that letter exists and is not ready. In
        /// that case the setting is deleted and the method calls itself to choose a free letter.
        /// </summary>
        private string GetDriveLetter()
        {
            _logger.Debug("GetDriveLetter()");
            string driveLetter = _localRepository.GetSetting(DRIVE_LETTER, false);
            _logger.Debug("GetDriveLetter()DriveLetter from registry: '{0}'", driveLetter);
            if (driveLetter == null)
            {
                // Free letters are searched from Z downward: with Z and Y in use the result is X.
                // With all 26 letters in use, SingleOrDefault yields null, which is then saved and
                // returned.
                var letters = from c in Enumerable.Range(0, 26) select ((Char)('A' + c)).ToString();
                letters = letters.Reverse();
                var used = DriveInfo.GetDrives().Select(x => x.Name.Substring(0, 1).ToUpper()).AsEnumerable();
                driveLetter = letters.Except(used).Take(1).SingleOrDefault();
                _logger.Debug("GetDriveLetter()Next free driveLetter '{0}'", driveLetter);
            }
            else
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // DriveInfo names look like C:\, so the first character is the letter, and the
                    // comparison ignores case.
                    if (drive.Name.Substring(0, 1).Equals(driveLetter, StringComparison.OrdinalIgnoreCase) && !drive.IsReady)
                    {
                        _localRepository.DeleteSetting(DRIVE_LETTER);
                        return GetDriveLetter();
                    }
                }
            }
            // The letter is saved on every call, including when a stored one is reused.
            _localRepository.SaveSetting(DRIVE_LETTER, driveLetter);
            _logger.Debug("GetDriveLetter() returns: '{0}'", driveLetter);
            return driveLetter;
        }

    }
}
