/*
 * Fetches a platform image to the local download path on a background thread. Callers set Platform
 * and ComputerId before starting the worker. OnDoWork asks the server for distribution points,
 * finds a drive letter and tries each point in turn: it copies from a mapped file share when the
 * point has no URL, and downloads over its URL otherwise. The first successful copy or complete
 * download ends the work. The drive letter is kept in the local repository under DRIVE_LETTER, so
 * later runs reuse it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager
{
    
    /*! \brief   Running in BackgroundWorker thread fetching from Offsite repositories.
     */
    public class OffsiteWorker : BackgroundWorker, IOffsiteWorker
    {
        private readonly IServerRepository _serverRepository;
        private readonly ILocalRepository _localRepository;
        private readonly IFileShareHandler _fileShareHandler;
        private readonly ILogger _logger;
        private readonly IDownloader _downloader;

        private const string DRIVE_LETTER = "DriveLetter";

        /// <summary>
        /// Both must be set before the worker runs; OnDoWork throws ArgumentException if Platform
        /// is null or ComputerId is Guid.Empty.
        /// </summary>
        public PlatformData Platform { get; set; }
        public Guid ComputerId { get; set; }

        public OffsiteWorker(IServerRepository serverRepository, 
            ILocalRepository localRepository,
            IFileShareHandler fileShareHandler,
            ILogger logger,
            IDownloader downloader)
        {
            _serverRepository = serverRepository;
            _localRepository = localRepository;

            WorkerSupportsCancellation = true;

            _fileShareHandler = fileShareHandler;
            _logger = logger;
            _downloader = downloader;
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            _logger.Debug("Executing method: {0}", MethodBase.GetCurrentMethod().Name) ;

            if (Platform == null)
            {
                throw new ArgumentException("Platform is null");
            }

            if (ComputerId == Guid.Empty)
            {
                throw new ArgumentException("ComputerId is not set");
            }

            List<DistributionPointData> distributionPoints = _serverRepository.ListAvailableDistibutionPoints(ComputerId);

            // With no points here, or with no free letter below, the work ends with an empty
            // Result and Cancel set.
            if ((distributionPoints == null) || ( distributionPoints.Count == 0))
            {
                _logger.Warn("No distribution points was given by the server.");
                e.Result = "";
                e.Cancel = true;
                return;
            }

            var driveLetter = GetDriveLetter();

            if ( String.IsNullOrEmpty(driveLetter))
            {
                _logger.Warn("No free Drive Letter could be found.");
                e.Result = "";
                e.Cancel = true;
                return;
            }

            var platformPath = Settings.GetPlatformImagePath(Platform.SetupParameters);
            var localPlatformDestinationPath = Settings.GetPlatformDownloadPath(platformPath);

            foreach (var distributionPoint in distributionPoints)
            {
                if (distributionPoint.URL == null)
                {
                    // An empty path from the share handler skips this point and moves on to the
                    // next one.
                    var fileToCopy = _fileShareHandler.PlatformPath(distributionPoint, driveLetter, platformPath);

                    if (string.IsNullOrEmpty(fileToCopy))
                    {
                        continue;
                    }

                    _logger.Info("Mapped fileshare {0} to driveletter {1}.", distributionPoint.Share, driveLetter);
                    // Saving the letter lets GetDriveLetter return it on later runs.
                    _localRepository.SaveSetting(DRIVE_LETTER, driveLetter);

                    _logger.Info("Start copying platform image for platform: {0}", Platform.Name);
                    // This overwrites any earlier image at the destination; an exception here ends
                    // the work, and BackgroundWorker reports it as the completion error.
                    File.Copy(fileToCopy, localPlatformDestinationPath, true);
                    _logger.Info("Ended copying platform image for platform: {0}", Platform.Name);
                    return;
                }
                else
                {
                    // The URL drops the first two characters of platformPath before combining it
                    // with the point's URL, and the download writes to the same local destination
                    // that a copy would.
                    ImageInfo imageInfo = new ImageInfo
                    {
                        URL = Path.Combine(distributionPoint.URL, platformPath.Substring(2)),
                        Path = localPlatformDestinationPath
                    };
                    _downloader.Start(Platform, ComputerId, imageInfo, this);
                    // A complete download ends the loop as a copy does; a partial one is resumed from the next point.
                    if (File.Exists(localPlatformDestinationPath) && new FileInfo(localPlatformDestinationPath).Length == Platform.ImageSize)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored letter, or, when none is stored, the last free letter counting down
        /// from Z. For example, with C and D in use and Z free, the result is "Z". When every
        /// letter is taken, SingleOrDefault yields null.
        /// </summary>
        private string GetDriveLetter()
        {
            string result = _localRepository.GetSetting(DRIVE_LETTER);

            if (result == null)
            {
                var letters = Enumerable.Range(0, 26).Select(i => ((char)(65 + i)).ToString()).Reverse();

                IEnumerable<string> usedLetters = DriveInfo.GetDrives().Select(x => x.Name.Substring(0, 1).ToUpper()).AsEnumerable();

                result = letters.Except(usedLetters).Take(1).SingleOrDefault();
            }
            else
            {
                // A stored letter whose drive exists but is not ready is discarded and the lookup
                // starts over; since the setting is then gone, the repeat takes the free-letter
                // branch. A stored letter with no drive at all is returned unchanged.
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.Name.Substring(0, 1).Equals(result, StringComparison.OrdinalIgnoreCase) &&
                        drive.IsReady == false)
                    {
                        _localRepository.DeleteSetting(DRIVE_LETTER);
                        return GetDriveLetter();
                    }
                }
            }

            return result;
        }

    }

}
