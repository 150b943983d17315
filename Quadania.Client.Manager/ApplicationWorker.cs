/*
 * Installs or uninstalls one application on a BackgroundWorker thread. OnDoWork checks the
 * required properties and looks for the application's .wim image in a set order: local cache, USB,
 * SMB/HTTP, then OneDrive. Each candidate image is checked against the server by CRC, mounted with
 * wimgapi, and used to run the command through the command interpreter or the MSI API. The finally
 * block unmounts the image, deletes temporary files and disconnects network drives. One ImageInfo
 * instance is passed through all the image handlers and collects the path, drive letter and mount
 * path. During MSI runs, OnExternalUI turns installer messages into progress values kept in the
 * local repository.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Client.Services;
using Quadania.Common;
using Quadania.Common.DataContract;
using Environment = System.Environment;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// Callers set Application, ComputerId and optionally Sid, Username, ProcessId and
    /// DoNotCleanMountDir before starting the worker, then read Result (also put in e.Result) when
    /// it completes.
    /// </summary>
    public class ApplicationWorker : BackgroundWorker, IApplicationWorker
    {
        private readonly IServerRepository _serverRepository;
        private readonly ILocalRepository _localRepository;
        private readonly IOfflineHandler _offlineHandler;
        private readonly IFileShareHandler _fileShareHandler;
        private readonly IDownloader _downloader;

        /// <summary>
        /// Progress state built from MSI progress messages in OnExternalUI: max and value form a
        /// progress bar, and the tick is added on each ActionData message. StartMSIInstallation
        /// resets max and value to 0 when it ends, but not the tick.
        /// </summary>
        private int _InstallProgressBarMax;
        private int _InstallProgressBarValue;
        private int _ActionDataTickMove;
        // Held while msi.dll may call it: a delegate passed to native code alone can be collected.
        private MsiInstallUIHandler _externalUiHandler;
        private readonly ILogger _logger;

        /// <summary>
        /// SetLastError lets MountImage and UnmountImage read the Win32 error with
        /// Marshal.GetLastWin32Error right after the call.
        /// </summary>
        [DllImport("wimgapi.dll", SetLastError = true)]
        public static extern bool WIMMountImage([MarshalAs(UnmanagedType.LPWStr)] string lpszMountPath, [MarshalAs(UnmanagedType.LPWStr)] string lpszWimFileName, int dwImageIndex, [MarshalAs(UnmanagedType.LPWStr)] string lpszTempPath);

        [DllImport("wimgapi.dll", SetLastError = true)]
        public static extern bool WIMUnmountImage([MarshalAs(UnmanagedType.LPWStr)] string lpszMountPath, [MarshalAs(UnmanagedType.LPWStr)] string lpszWimFileName, int dwImageIndex, int bCommitChanges);

        /// <summary>
        /// Local repository key for a drive letter that is disconnected and removed during cleanup
        /// in OnDoWork.
        /// </summary>
        private const string DRIVE_LETTER = "DriveLetter";

        /// <summary>
        /// Must be non-null with a non-empty PackageId, or OnDoWork throws before doing any work.
        /// </summary>
        public ApplicationData Application { get; set; }
        public Guid ComputerId { get; set; }
        /// <summary>
        /// When true, GetMountDir creates a GUID-named mount folder and skips deleting old ones,
        /// and OnDoWork leaves the mount folder in place after unmounting.
        /// </summary>
        public bool DoNotCleanMountDir { get; set; }
        /// <summary>
        /// Polled by OnDoWork before mounting and again before running the command; setting it does
        /// not stop a command that is already running.
        /// </summary>
        public bool AbortInstallation { get; set; }
        /// <summary>
        /// Passed unchanged to SystemService.RunApplication for non-MSI commands.
        /// </summary>
        public int? ProcessId { get; set; }
        public string Sid { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Created fresh at the start of each OnDoWork run and always copied to e.Result in its
        /// finally block.
        /// </summary>
        public ApplicationResult Result { get; set; }
        /// <summary>
        /// Mirrors BackgroundWorker.IsBusy, so it is true from the start of the run until the
        /// worker completes.
        /// </summary>
        public bool IsRunning => IsBusy;
        public ISystemService SystemService { get; }

        public ApplicationWorker(
            IServerRepository serverRepository,
            ILocalRepository localRepository,
            ISystemService systemService,
            IFileShareHandler fileShareHandler,
            IOfflineHandler offlineHandler,
            ILogger logger,
            IDownloader downloader)
        {
            _serverRepository = serverRepository;
            _localRepository = localRepository;
            // Enables CancelAsync on the base class; the shown work loop checks AbortInstallation,
            // not CancellationPending.
            WorkerSupportsCancellation = true;
            AbortInstallation = false;
            SystemService = systemService;
            _offlineHandler = offlineHandler;
            _fileShareHandler = fileShareHandler;

            _logger = logger;
            _downloader = downloader;
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            _logger.Debug($"Executing method: {MethodBase.GetCurrentMethod().Name}");
            // These checks come before the try block, so a failure throws without creating a
            // Result or running cleanup; BackgroundWorker reports the exception as the completion
            // error.
            if (Application == null)
            {
                throw new ArgumentException($"OnDoWork() Application is null");
            }
            if (ComputerId == Guid.Empty)
            {
                throw new ArgumentException($"OnDoWork() ComputerId is not set");
            }
            if (Application.PackageId == Guid.Empty)
            {
                throw new ArgumentException($"OnDoWork() Application.PackageId is not set");
            }

            // Built before the try block so every exit path, including early returns, can hand it
            // back through e.Result in finally.
            Result = new ApplicationResult
            {
                ApplicationId = Application.Id,
                ApplicationName = Application.Name,
                Action = Application.Action,
                RebootMode = (RebootMode)Application.Reboot,
                InstallInUserContext = Application.InstallInUserContext,
                Sid = Sid,
                Username = Username
            };

            // Set when the image came from a USB drive; cleanup never deletes such a file, because
            // it is the drive's own copy.
            var gotFromUsb = false;
            // One ImageInfo is passed to each image source in turn; each source fills Path (and
            // maybe DriveLetter), and a failed validation sets Path back to null so the next
            // source is tried.
            var imageInfo = new ImageInfo();
            try
            {
                string action = Application.Action == ApplicationAction.Install ? "install" : "uninstall";
                _logger.Info($"OnDoWork() Starting {action} of application '{Application.Name}' {(string.IsNullOrEmpty(Username) ? "" : "for user " + Username)}");

                // An image is needed for every install, and for an uninstall only when
                // NeedsSourceForUninstall is set.
                if (Application.Action == ApplicationAction.Install || (Application.Action == ApplicationAction.Uninstall && Application.NeedsSourceForUninstall))
                {
                    _logger.Debug("OnDoWork() Application image is needed");
                    imageInfo.NeedsImage = true;

                    if (Application.KeepSourceAtClient)
                    {
                        // If the settings is selected to store a local copy of the application image, se if it
                        // exists before we get from Usb or DistributionPoint
                        imageInfo.Path = Path.Combine(Settings.GetDownloadPath(), $"{Application.PackageId}.wim");
                        if (!File.Exists(imageInfo.Path))
                        {
                            // Image file does not exist, clear
                            imageInfo.Path = null;
                        }
                        if (imageInfo.Path != null)
                        {
                            // Image file exists, try to validate it
                            if (!ValidateApplicationImage(imageInfo, "existing local file"))
                            {
                                imageInfo.Path = null;
                            }
                        }
                    }

                    if (imageInfo.Path == null)
                    {
                        // No local cache or cache not validated, look for the image on the distribution points
                        List<DistributionPointData> distributionPointsUsb = _offlineHandler.ListAvailableUSBDistibutionPoints();
                        List<DistributionPointData> distributionPoints = _serverRepository.ListAvailableDistibutionPoints(ComputerId);
                        // Gives up only when both lists are null or empty. Result.Message is not
                        // set on this path.
                        if ((distributionPoints == null || distributionPoints.Count == 0) && (distributionPointsUsb == null || distributionPointsUsb.Count == 0))
                        {
                            _logger.Warn("OnDoWork() No distribution points was given by the server.");
                            e.Result = Result;
                            e.Cancel = true;
                            return;
                        }
                        // An empty list keeps the HTTP/SMB and OneDrive loops below from failing
                        // on null when only USB points were found.
                        if (distributionPoints == null)
                        {
                            distributionPoints = new List<DistributionPointData>();
                        }

                        _logger.Debug(distributionPointsUsb != null
                            ? $"Number of USB drives found: {distributionPointsUsb.Count}"
                            : "No USB drives found (null)");

                        // USB drives are tried first; the first drive that yields a validated
                        // image stops the loop.
                        if (distributionPointsUsb?.Count > 0)
                        {
                            _logger.Debug("Looping through USB drives");
                            foreach (var dp in distributionPointsUsb)
                            {
                                GetImageFromUSB(dp, imageInfo);
                                if (!string.IsNullOrEmpty(imageInfo.Path))
                                {
                                    // Image from USB distribution point is downloaded and validated
                                    _logger.Info($"OnDoWork() Got image path: '{imageInfo.Path}' from distributionPoint: '{dp.Name}' (USB)");
                                    gotFromUsb = true;
                                    break;
                                }
                            }
                        }
                    
                        if (string.IsNullOrEmpty(imageInfo.Path))
                        {
                            _logger.Debug("Checking endpoints (nothing on USB)");
                            // no image found on usb
                            // loop distributionpoints, and try to find one that has the image
                            foreach (var dp in distributionPoints)
                            {
                                // A point with a Share is treated as SMB and any other as HTTP.
                                // This label is used only in the log; GetImage itself tries the
                                // share first and then the URL.
                                string type = string.IsNullOrEmpty(dp.Share) ? "HTTP" : "SMB";
                                _logger.Debug($"OnDoWork() Trying to get image from distributionPoint: '{dp.Name}' Type: {type} Address: {(type == "SMB" ? dp.Share : dp.URL)} Default: {dp.Standard}");
                                GetImage(dp, imageInfo);
                                if (!string.IsNullOrEmpty(imageInfo.Path))
                                {
                                    // Image from distribution point is downloaded and validated
                                    _logger.Info($"OnDoWork() Got image path: '{imageInfo.Path}' from distributionPoint: '{dp.Name}'");
                                    gotFromUsb = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            _logger.Debug($"GetImageFromUSB returned imageInfo.Path: {imageInfo.Path}");
                        }

                        if (string.IsNullOrEmpty(imageInfo.Path))
                        {
                            _logger.Debug("Checking OneDrive endpoints (nothing on HTTP/SMB.))");
                            // no image found on http or smb try to get it from onedrive
                            // loop distributionpoints, and try to find one that has the image
                            foreach (var dp in distributionPoints.Where(dp => !string.IsNullOrWhiteSpace(dp.AzureAccessToken)))
                            {
                                // A token older than 3600 seconds is replaced before use; for
                                // example, a token made 61 minutes ago is fetched again from the
                                // server, while one made 59 minutes ago is reused.
                                if (dp.AzureAccessTokenGeneratedAt.AddSeconds(3600) < DateTime.Now)
                                {
                                    _logger.Debug($"DistributionPoint access token timed out for DP id {dp.Id} - requesting a new one.");
                                    dp.AzureAccessToken = _serverRepository.GetAccessTokenForOnedriveDistributionPoint(dp.Id);
                                }
                                _logger.Debug($"OnDoWork() Trying to get image from distributionPoint: '{dp.Name}' Type: OneDrive");
                                GetImageFromOneDrive(dp, imageInfo);
                                if (!string.IsNullOrEmpty(imageInfo.Path))
                                {
                                    // Image from distribution point is downloaded and validated
                                    _logger.Info($"OnDoWork() Got image path: '{imageInfo.Path}' from OneDrive on distributionPoint: '{dp.Name}'");
                                    gotFromUsb = false;
                                    break;
                                }
                            }
                        }

                    }

                }
                else
                {
                    // This is uninstall, we dont need an image to execute uninstallation
                    imageInfo.NeedsImage = false;
                }

                if (imageInfo.NeedsImage)
                {
                    // Reached when no source produced a validated path; the run is marked as
                    // canceled with a message in Result.
                    if (imageInfo == null || string.IsNullOrWhiteSpace(imageInfo.Path))
                    {
                        _logger.Warn($"OnDoWork() Unable to get application image");
                        Result.Message = "OnDoWork() Unable to get application image";
                        e.Result = Result;
                        e.Cancel = true;
                        return;
                    }
                }

                // First abort point: at this stage nothing is mounted yet, so only file and drive
                // cleanup in finally has work to do.
                if (AbortInstallation)
                {
                    _logger.Info("OnDoWork() Installation has been canceled");
                    Result.Message = "OnDoWork() Installation has been canceled";
                    e.Result = Result;
                    e.Cancel = true;
                    return;
                }

                if (imageInfo.NeedsImage)
                {
                    _logger.Debug(
                        "OnDoWork() Trying to kill wimserv.exe if running");
                    // Stops any leftover wimserv process (only on older Windows versions, see
                    // KillWim) before a new mount; the two-second pause gives it time to exit.
                    KillWim(); // kill any wimservice that is running in this context
                    Thread.Sleep(2000);
                    _logger.Debug(
                        "OnDoWork() Trying to get mount dir");
                    // A null result means the folder could not be created; throwing sends control
                    // to the finally block for file and drive cleanup.
                    imageInfo.MountPath = GetMountDir();
                    if (string.IsNullOrEmpty(imageInfo.MountPath))
                    {
                        throw new Exception("OnDoWork() ApplicationWorker failed to get mount directory");
                    }

                    _logger.Debug(
                        "OnDoWork() Trying to mount image");
                    imageInfo.MountedImage = MountImage(imageInfo.MountPath, imageInfo.Path);
                    if (!imageInfo.MountedImage)
                    {
                        // Before throwing, the image file is deleted when it is not from USB and
                        // either no drive letter was set or KeepSourceAtClient is on, so a bad
                        // download or cache file is not reused next time.
                        if (string.IsNullOrWhiteSpace(imageInfo.DriveLetter) || Application.KeepSourceAtClient)
                        {
                            if (gotFromUsb == false)
                            {
                                _logger.Info($"OnDoWork() Failed to mount downloaded image. Removing local image file {imageInfo.Path}.");
                                File.Delete(imageInfo.Path);
                            }
                        }
                        throw new Exception($"OnDoWork() ApplicationWorker failed to mount image '{imageInfo.Path}' at '{imageInfo.MountPath}'");
                    }
                    _logger.Info($"OnDoWork() Mounted image '{imageInfo.Path}' at '{imageInfo.MountPath}'");
                    Thread.Sleep(1000);
                }

                // Second abort point, after mounting; the finally block unmounts the image because
                // MountPath and Path are both set.
                if (AbortInstallation)
                {
                    _logger.Info("OnDoWork() Installation has been canceled");
                    Result.Message = "OnDoWork() Installation has been canceled";
                    e.Result = Result;
                    e.Cancel = true;
                    return;
                }

                _logger.Info($"OnDoWork() Executing {action} for application {Application.Name}{(string.IsNullOrEmpty(Username) ? "" : " for user " + Username)}");
                // For uninstalls without an image, MountPath stays null and is passed to the
                // command as the working directory.
                ExecuteInstallation(Application, imageInfo);
            }
            finally
            {
                // Moves the current directory back to the program folder before the image is
                // unmounted and its folder deleted.
                string assemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                _logger.Debug($"OnDoWork() CleanUp: SetCurrentDirectory: {assemblyPath}");
                Directory.SetCurrentDirectory(assemblyPath);

                // Unmounts only when both a mount folder and an image path exist. After a failed
                // mount this also runs, and the failure is only logged as a warning.
                if (!string.IsNullOrWhiteSpace(imageInfo.MountPath) && !string.IsNullOrWhiteSpace(imageInfo.Path))
                {
                    if (!UnmountImage(imageInfo.MountPath, imageInfo.Path))
                    {
                        _logger.Warn("OnDoWork() Problem unmounting image.");
                    }
                    else
                    {
                        try
                        {
                            // Directory.Delete without the recursive flag removes only an empty
                            // folder; any error, such as leftover files, is ignored and
                            // GetMountDir clears the folder on a later run.
                            if (!DoNotCleanMountDir)
                            {
                                Directory.Delete(imageInfo.MountPath);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                if (imageInfo.NeedsImage)
                {
                    // We only dont need to clean up an image that have been pulled for install and
                    // the setting "KeepSourceAtClient" is set
                    if (Application.Action != ApplicationAction.Install || Application.KeepSourceAtClient == false)
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(imageInfo.DriveLetter) || Application.KeepSourceAtClient)
                            {
                                if (gotFromUsb == false)
                                {
                                    _logger.Info($"OnDoWork() Remove local imagefile in path: {imageInfo.Path}");
                                    File.Delete(imageInfo.Path);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex.Message);
                        }
                    }
                }
                // Disconnects the drive letter used for this run and also any different letter
                // stored under DriveLetter (compared ignoring case), then removes the stored
                // setting.
                if (!string.IsNullOrWhiteSpace(imageInfo.DriveLetter))
                {
                    _logger.Debug("OnDoWork() Trying to unmount used drives");
                    NetworkDriver.DisconnectNetworkDrive(imageInfo.DriveLetter);
                    string driveLetter = _localRepository.GetSetting(DRIVE_LETTER);
                    if (driveLetter != null && !string.Equals(driveLetter, imageInfo.DriveLetter, StringComparison.OrdinalIgnoreCase))
                    {
                        NetworkDriver.DisconnectNetworkDrive(driveLetter);
                    }
                    _localRepository.DeleteSetting(DRIVE_LETTER);
                }

                // Runs on every exit from the try block, so callers always get the Result, even
                // after a cancel or an exception.
                e.Result = Result;
            }
        }

        /// <summary>
        /// Reports the start to the server, runs the command from the mounted image folder, and
        /// stores the exit code in Result. It is called only with Application, so the parameter and
        /// the property are the same object.
        /// </summary>
        private void ExecuteInstallation(ApplicationData application, ImageInfo imageInfo)
        {
            // With an enforced reboot the start is sent as an application report with code 0, and
            // otherwise as an info log. Server errors are swallowed so that reporting cannot stop
            // the installation.
            try
            {
                if ((RebootMode)application.Reboot == RebootMode.Enforced)
                {
                    _serverRepository.ApplicationReport(ComputerId, application.Id, application.Action, 0);
                }
                else
                {
                    string action = application.Action == ApplicationAction.Uninstall ? "uninstallation" : "installation";
                    string message = $"Starting {action} of application{(string.IsNullOrEmpty(Username) ? "" : " for user " + Username)}";
                    _serverRepository.Log(LogLevel.Info, message, ComputerId, application.Id, null);
                }
            }
            catch
            {
            }

            // The expanded %comspec% path is quoted so that a path with spaces is passed as a
            // single executable name.
            var comSpecInvocation = string.Format("\"{0}\"", Environment.ExpandEnvironmentVariables("%comspec%"));
            // Command and parameters are wrapped in one quoted /C argument; for example, Command
            // setup.exe with Parameters /quiet gives /C "setup.exe /quiet".
            var parameters = "/C \"" + Application.Command + " " + Application.Parameters + "\"";
            _logger.Debug($"ExecuteInstallation() COMSPEC: {comSpecInvocation}");
            _logger.Info($"ExecuteInstallation() Executing {parameters} in path {imageInfo.MountPath} with userinteration set to {Application.UserInteraction.ToString()}{(string.IsNullOrEmpty(Username) ? "" : " for user " + Username)}");

            // If the application installation file is an MSI - use the dedicated API directly
            int exitCode;
            // An .msi command (extension compared ignoring case) skips the command interpreter and
            // goes through StartMSIInstallation, which gets the separate parameters and the
            // user-context flag.
            if (string.Equals(Path.GetExtension(Application.Command), ".msi", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = StartMSIInstallation(Application.Command, imageInfo.MountPath, Application.Parameters, application.InstallInUserContext);
            }
            else
            {
                // 3 * 60 * 60 * 1000 evaluates to 10,800,000, which is three hours when read as
                // milliseconds.
                exitCode = SystemService.RunApplication(comSpecInvocation, parameters, imageInfo.MountPath, Application.UserInteraction, true, 3 * 60 * 60 * 1000, ProcessId);
            }
            // For MSI runs this is the installer result code, or 99998 when StartMSIInstallation
            // caught an exception.
            Result.ExitCode = exitCode;
            _logger.Debug("ExecuteInstallation() Application command exited with code: " + exitCode);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// The client computes a CRC32 of the image file and sends it to the server, and the
        /// server's answer decides validity. The file size is only written to the warning log. Both
        /// outcomes are also logged to the server under this computer and application.
        /// </summary>
        private bool ValidateApplicationImage(ImageInfo imageInfo, string distributionPointDescription)
        {
            FileInfo fileInfo = new FileInfo(imageInfo.Path);
            long size = fileInfo.Length;
            string checksum = Quadania.Common.Crc32.GetFileCRC(imageInfo.Path);
            bool imageVerified = _serverRepository.ValidateApplicationImage(Application.Id, ComputerId, checksum);
            if (imageVerified)
            {
                _logger.Info($"ValidateApplicationPackage() Application image from distribution point: {distributionPointDescription} is valid.");
                _serverRepository.Log(LogLevel.Info, $"Server validated application image from distribution point: {distributionPointDescription}", ComputerId, Application.Id, null);
                return imageVerified;

            }
            _logger.Warn($"ValidateApplicationPackage() Application image from distribution point: {distributionPointDescription} is not valid. Size: {size}   Checksum: {checksum}");
            _serverRepository.Log(LogLevel.Warn, $"Server could not validate application image from distribution point: {distributionPointDescription}", ComputerId, Application.Id, null);
            return imageVerified;
        }

        /// <summary>
        /// Tries the share first, then the URL, on the same distribution point. Path is left
        /// non-null only when the server validated the image.
        /// </summary>
        private void GetImage(DistributionPointData distributionPoint, ImageInfo imageInfo)
        {
            if (!string.IsNullOrWhiteSpace(distributionPoint.Share))
            {
                _logger.Debug($"GetImage() Trying to mount imagefile from share: '{distributionPoint.Share}' as user: '{distributionPoint.Username}'");
                // Now either a UNC path or a physical path
                _fileShareHandler.Start(distributionPoint, Application, ComputerId, imageInfo);
                // A path from the share is validated in place; on success DriveLetter stays set,
                // and OnDoWork's cleanup uses it to decide not to delete the file.
                if (!string.IsNullOrEmpty(imageInfo.Path))
                {
                    _logger.Info($"GetImage() Mapped fileshare {distributionPoint.Share} to driveletter {imageInfo.DriveLetter}.");
                    if (ValidateApplicationImage(imageInfo, distributionPoint.Name + " (" + distributionPoint.Share + ")"))
                    {
                        return;
                    }
                }
            }
            // If we got to here, no file on network share
            // Clear image path, so we can continue
            imageInfo.Path = null;

            // Reached when there is no share, the share gave no path, or validation failed; Path
            // was cleared above so a stale share path is not used.
            if (!string.IsNullOrWhiteSpace(distributionPoint.URL))
            {
                // Not a file share - try URL
                imageInfo.URL = distributionPoint.URL;
                // The URL is stored on ImageInfo for the downloader, which also receives this
                // worker. A downloaded file that fails validation is left on disk; only Path is
                // cleared.
                _downloader.Start(Application, ComputerId, imageInfo, this);
                if (!string.IsNullOrEmpty(imageInfo.Path))
                {
                    _logger.Info($"GetImage() Downloaded application image from {distributionPoint.URL}.");
                    if (ValidateApplicationImage(imageInfo, distributionPoint.Name + " (" + distributionPoint.URL + ")"))
                    {
                        return;
                    }
                    imageInfo.Path = null;
                }
            }
        }

        /// <summary>
        /// Downloads with the point's access token, which OnDoWork renews when it is over an hour
        /// old, then validates. A rejected download clears Path so the next OneDrive point is
        /// tried.
        /// </summary>
        private void GetImageFromOneDrive(DistributionPointData distributionPoint, ImageInfo imageInfo)
        {
            if (!string.IsNullOrWhiteSpace(distributionPoint.AzureAccessToken))
            {
                _logger.Debug($"GetImageFromOneDrive() Trying to download imagefile from onedrive.");
                _downloader.Start(Application, ComputerId, distributionPoint.AzureAccessToken, imageInfo, this);
                if (!string.IsNullOrEmpty(imageInfo.Path))
                {
                    _logger.Info($"GetImageFromOneDrive() Downloaded application from OneDrive.");

                    if (ValidateApplicationImage(imageInfo, distributionPoint.Name + " (OneDrive)"))
                    {
                        return;
                    }
                    imageInfo.Path = null;
                }
            }
        }
        /// <summary>
        /// For USB points, Share holds the drive location handed to the offline handler; a point
        /// without it is skipped and Path is left unchanged.
        /// </summary>
        private void GetImageFromUSB(DistributionPointData distributionPoint, ImageInfo imageInfo)
        {
            if (!string.IsNullOrWhiteSpace(distributionPoint.Share))
            {
                _logger.Debug($"GetImageFromUSB() Trying to mount imagefile from drive: '{distributionPoint.Share}'");
                _offlineHandler.Start(distributionPoint, Application, ComputerId, imageInfo);
                if (!string.IsNullOrEmpty(imageInfo.Path))
                {
                    _logger.Info($"GetImageFromUSB() Downloaded application image from USB.");
                    if (ValidateApplicationImage(imageInfo, distributionPoint.Name))
                    {
                        return;
                    }
                    imageInfo.Path = null;
                }
            }
        }

        /// <summary>
        /// Get directory name for mounting image to
        /// </summary>
        /// <returns></returns>
        private string GetMountDir()
        {
            // Builds <program folder>\mount\<current user name>\<N or GUID>, creating each level
            // when it is missing.
            _logger.Debug($"Executing method: {MethodBase.GetCurrentMethod().Name}()");
            string mountPath;
            try
            {
                // use app/mount/username as starting directory
                mountPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "mount");
                if (!Directory.Exists(mountPath))
                {
                    _logger.Debug($"GetMountDir() Directory '{mountPath}' does not exist, try to create it.");
                    Directory.CreateDirectory(mountPath);
                    _logger.Debug($"GetMountDir() Directory '{mountPath}' created.");
                }
                else
                {
                    _logger.Debug($"GetMountDir() Directory '{mountPath}' already exist.");
                }
                // Separate subfolders per user name keep runs under different accounts from
                // clearing each other's mount folders.
                mountPath = Path.Combine(mountPath, Environment.UserName);
                if (!Directory.Exists(mountPath))
                {
                    _logger.Debug($"GetMountDir() Directory '{mountPath}' does not exist, try to create it.");
                    Directory.CreateDirectory(mountPath);
                    _logger.Debug($"GetMountDir() Directory '{mountPath}' created.");
                }
                else
                {
                    _logger.Debug($"GetMountDir() Directory '{mountPath}' already exist.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("" + Util.GetExceptionMessage(ex));
                // Failure to create the base folders is logged and rethrown, unlike the later
                // create step, which returns null.
                throw;
            }

            // Clears every subfolder recursively, since old mounts are expected to be gone by now;
            // a failure only logs a warning, and the numbering loop below then steps past the
            // folders that remain.
            if (!DoNotCleanMountDir)
            {
                // Run thru directories and delete them
                try
                {
                    _logger.Debug("GetMountDir() Trying to clean up mount dir");
                    string[] directories = Directory.GetDirectories(mountPath);
                    if (directories != null && directories.Length > 0)
                    {
                        foreach (string storedMountdir in directories)
                        {
                            _logger.Debug($"GetMountDir() Delete dir: '{storedMountdir}'");
                            Directory.Delete(storedMountdir, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("GetMountDir() Failed to clean up mount directory: {0}", Util.GetExceptionMessage(ex));
                }
            }
            else
            {
                _logger.Info($"GetMountDir() Not deleting directories in mount dir");
            }

            if (!string.IsNullOrEmpty(mountPath))
            {
                // GUID or numbered?
                string path;
                if (DoNotCleanMountDir)
                {
                    // GUID (do not clean up mount dirs)
                    path = Path.Combine(mountPath, Guid.NewGuid().ToString());
                    _logger.Debug($"GetMountDir() path: {path}");
                }
                else
                {
                    // numbered (clean periodically the mount dir)
                    var tryCounter = 1;
                    path = Path.Combine(mountPath, tryCounter.ToString());
                    _logger.Debug($"GetMountDir() path: {path}");
                    while (Directory.Exists(path))
                    {
                        tryCounter++;
                        path = Path.Combine(mountPath, tryCounter.ToString());
                        _logger.Debug($"GetMountDir() path: {path}");
                        // The counter is checked after it is raised, so numbers 1 to 1000 can be
                        // used and reaching 1001 throws.
                        if (tryCounter > 1000)
                        {
                            throw new Exception("GetMountDir() Unable to create directory, max tries exceeded.");
                        }
                    }
                }
                mountPath = path;
                try
                {
                    _logger.Info($"GetMountDir() Trying to create directory: {mountPath}");
                    Directory.CreateDirectory(mountPath);
                }
                catch (Exception ex)
                {
                    // log and return null
                    _logger.Error($"GetMountDir() {Util.GetExceptionMessage(ex)}");
                    // OnDoWork treats a null result as failure and throws its own exception.
                    return null;
                }
            }
            _logger.Debug($"GetMountDir() mountPath: {mountPath}");
            return mountPath;
        }

        /// <summary>
        /// Mounts image index 1 of the .wim with no temporary folder. Exceptions from the native
        /// call are logged and turned into false, so OnDoWork takes the same failure path as for an
        /// error code.
        /// </summary>
        private bool MountImage(string mountPath, string imagePath)
        {
            bool result;
            int error;
            try
            {
                result = WIMMountImage(mountPath, imagePath, 1, null);
                // Read right after the call, before any other call such as logging can change the
                // last Win32 error.
                error = Marshal.GetLastWin32Error();
            }
            catch (Exception ex)
            {
                _logger.Error($"MountImage() Unable to mount image {imagePath} to {mountPath} Exception: {ex.Message}");
                return false;
            }

            if (!result)
            {
                _logger.Error($"MountImage() Unable to mount image {imagePath} to {mountPath} Error: {error}");
            }

            return result;
        }

        /// <summary>
        /// Passes 0 as the commit flag, so changes made under the mount folder are not written back
        /// to the .wim file. A false result only leads to a warning in OnDoWork.
        /// </summary>
        private bool UnmountImage(string mountPath, string imagePath)
        {
            bool result;
            int error;
            try
            {
                result = WIMUnmountImage(mountPath, imagePath, 1, 0);
                error = Marshal.GetLastWin32Error();
            }
            catch (Exception ex)
            {
                _logger.Warn($"UnmountImage() Unable to unmount image {imagePath} to {mountPath} Exception: {ex.Message}");
                return false;
            }

            if (!result)
            {
                _logger.Warn($"UnmountImage()  Unable to unmount image {imagePath} to {mountPath} Error: {error}");
            }

            return result;
        }

        private void KillWim()
        {
            try
            {
                // Runs only when the OS major version is 5 or lower; newer systems do nothing
                // here. Any error while listing or killing processes is logged and not thrown.
                if (Environment.OSVersion.Version.Major <= 5)
                {
                    _logger.Debug("KillWim() Looking for wimserv.exe");
                    foreach (Process proc in Process.GetProcesses())
                    {
                        // Matches any process whose name begins with wimserv, ignoring case.
                        if (proc.ProcessName.StartsWith(@"wimserv", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.Debug($"KillWim() Trying to kill wimserv PID: {proc.Id}");
                            proc.Kill();
                            proc.Close();
                        }
                    }
                }
                else
                {
                    _logger.Debug("KillWim() Not running on XP, do nothing.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"KillWim() error: {Util.GetExceptionMessage(ex)}");
            }
            _logger.Debug(
                "KillWim() Done.");
        }

        #region MSI
        /// <summary>
        /// Saves the current internal UI level, turns off installer UI apart from source
        /// resolution, installs OnExternalUI as the message handler, and runs MsiInstallProduct.
        /// The finally block restores both earlier settings, so the installer state is put back
        /// after success, failure or exception.
        /// </summary>
        private int StartMSIInstallation(string msiFile, string workingDir, string commandLine, bool allUsers)
        {
            var result = MsiError.Success;
            IntPtr windowHandle = IntPtr.Zero;
            // Set UI handler
            var uiLevelReceived = MsiInterop.MsiSetInternalUI(MsiInstallUILevel.None | MsiInstallUILevel.SourceResOnly, ref windowHandle);
            // Receives the handler that was active before, so finally can put it back; it stays
            // null if the call to set ours is never reached.
            MsiInstallUIHandler externalUi = null;
            try
            {
                // Empty values clear any progress left from an earlier run before new messages
                // arrive.
                _localRepository.Save("InstallProgressBarMax", "");
                _localRepository.Save("InstallProgressBarValue", "");
                _localRepository.Save("InstallAppName", "");
                _localRepository.Save("InstallAction", "");
                externalUi = MsiInterop.MsiSetExternalUI(_externalUiHandler = new MsiInstallUIHandler(OnExternalUI), MsiInstallLogMode.ExternalUI, IntPtr.Zero);
                // Installer properties always suppress reboot and set ARPSYSTEMCOMPONENT=0.
                // ALLUSERS is 1 for installInUserContext true and 0 otherwise, and the caller's
                // parameters are appended at the end.
                result = MsiInterop.MsiInstallProduct(Path.Combine(workingDir, msiFile), $"REBOOT=ReallySuppress ALLUSERS={(allUsers ? "1" : "0")} ARPSYSTEMCOMPONENT=0 {commandLine}");

                //FEJL CODE eksempel 1603 = Fatal error during installation
                if (result != MsiError.Success)
                {
                    _logger.Error("Error returned when running MSI: " + result.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception running MSI: {Quadania.Common.Util.GetExceptionMessage(ex)}");
                // Any exception returns the fixed value 99998 in place of an installer code; the
                // finally block still runs first.
                return 99998; //Somefink strange
            }
            finally
            {
                // The handler before ours is set again, or none when there was none.
                MsiInterop.MsiSetExternalUI(externalUi, MsiInstallLogMode.None, IntPtr.Zero);
                MsiInterop.MsiSetInternalUI(uiLevelReceived, ref windowHandle);
                // The progress counters and repository keys are cleared again so no stale progress
                // remains once the install ends.
                _InstallProgressBarMax = 0;
                _InstallProgressBarValue = 0;
                _localRepository.Save("InstallProgressBarMax", "");
                _localRepository.Save("InstallProgressBarValue", "");
                _localRepository.Save("InstallAppName", "");
                _localRepository.Save("InstallAction", "");
            }
            return (int)result;
        }

        /// <summary>
        /// Handles each installer message, stores progress in the local repository, and returns 1
        /// for most handled types. FilesInUse, ResolveSource, OutOfDiskSpace, unknown types and any
        /// exception in this method all end with 0.
        /// </summary>
        int OnExternalUI(IntPtr context, uint messageType, string message)
        {
            // The message type is in the top byte of messageType, so masking with 0xFF000000 drops
            // the flag bits below it.
            var msiMessage = (MsiInstallMessage)(messageType & 0xFF000000);
            try
            {
                switch (msiMessage)
                {
                    case MsiInstallMessage.ActionData:
                        // Each ActionData message moves the bar by the tick most recently set by a
                        // type 1 progress message, or by 0 if none has arrived.
                        _InstallProgressBarValue += _ActionDataTickMove;
                        _localRepository.Save("InstallProgressBarValue", _InstallProgressBarValue.ToString());
                        return 1;

                    case MsiInstallMessage.ActionStart:
                        // Keeps the text after the last period; for example, "Action X:
                        // InstallFiles. Copying new files" is saved as "Copying new files".
                        // Without a period, LastIndexOf gives -1 and the whole message is kept.
                        _localRepository.Save("InstallAction", message.Substring(message.LastIndexOf(".") + 1).Trim());
                        return 1;

                    case MsiInstallMessage.CommonData:
                        string[] parts = ParseCommonData(message);
                        if (parts != null)
                        {
                            if (parts[0] != null)
                            {
                                // Only common data of subtype 1 is used; its argument (parts[1])
                                // is saved as the application name.
                                if (parts[0][0] == '1')
                                {
                                    _localRepository.Save("InstallAppName", parts[1]);
                                }
                            }
                        }
                        return 1;

                    case MsiInstallMessage.Error:
                        _logger.Error("MSI installer error: " + message);
                        return 1;

                    case MsiInstallMessage.Fatal:
                        _logger.Error("MSI installer fatal exit: " + message);
                        return 1;

                    // Returning 0 here does not answer the files-in-use message itself.
                    case MsiInstallMessage.FilesInUse:
                        return 0;

                    case MsiInstallMessage.Info:
                    case MsiInstallMessage.Initialize:
                        return 1;

                    // Breaks out of the switch, so this type reaches the final return 0.
                    case MsiInstallMessage.OutOfDiskSpace:
                        break;

                    case MsiInstallMessage.Progress:
                        string[] progressSplit = ParseProgressString(message);
                        if (progressSplit != null)
                        {
                            if (progressSplit[0] != null)
                            {
                                // First field is message subtype
                                switch (progressSplit[0][0])
                                {
                                    case '0':
                                        // Subtype 0 starts a new bar: field 2 becomes the maximum
                                        // and the value goes back to 0. For example, "1: 0 2: 5000
                                        // ..." gives max 5000.
                                        _InstallProgressBarMax = Convert.ToInt32(progressSplit[1]);
                                        _InstallProgressBarValue = 0;
                                        _localRepository.Save("InstallProgressBarMax", _InstallProgressBarMax.ToString());
                                        _localRepository.Save("InstallProgressBarValue", _InstallProgressBarValue.ToString());
                                        break;
                                    case '1':
                                        // Subtype 1 sets the ActionData tick to field 2 only when
                                        // field 3 starts with 1; otherwise the old tick is kept.
                                        if (progressSplit[2][0] == '1')
                                            // MSI operation = FORWARD, set tick to move
                                            _ActionDataTickMove = Convert.ToInt32(progressSplit[1]);
                                        break;
                                    case '2':
                                        // Subtype 2 adds field 2 to the current value; for
                                        // example, value 1200 plus "2: 300" gives 1500.
                                        _InstallProgressBarValue += Convert.ToInt32(progressSplit[1]);
                                        _localRepository.Save("InstallProgressBarValue", _InstallProgressBarValue.ToString());
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        return 1;

                    case MsiInstallMessage.ResolveSource:
                        // User mode with embedded installation - cancel installation
                        return 0;

                    case MsiInstallMessage.ShowDialog:
                    case MsiInstallMessage.Terminate:
                    case MsiInstallMessage.User:
                    case MsiInstallMessage.Warning:
                        return 1;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"_OnExternalUI() {Quadania.Common.Util.GetExceptionMessage(ex)}");
            }
            // Reached by message types that break out of the switch and after any exception, such
            // as a failed number conversion.
            return 0;
        }

        /// <summary>
        /// Returns three slots: for "message type:" text, slot 0 is the type and slot 1 the
        /// argument; for numbered text, the slots are the values after field labels 1 to 3. It
        /// returns null when numbered text has fewer than two words.
        /// </summary>
        private string[] ParseCommonData(string message)
        {
            // Create string[]
            string[] result = new string[3];
            string trimmedMessage = message.Trim();
            if (trimmedMessage.StartsWith("message type:", StringComparison.OrdinalIgnoreCase))
            {
                // message type: 0, message text, argument: mess2
                // message type: 1, message name, argument: Acrobat Reader
                // message type: 2, message version, argument: 11.0.12
                // message type: 3, message version, argument: ORATEST/64BIT
                int found = trimmedMessage.IndexOf(",");
                if (found > 0)
                {
                    // "message type:" is 13 characters long, so for "message type: 1, message
                    // name, argument: App" the text between index 13 and the comma is " 1",
                    // trimmed to "1".
                    string typeString = trimmedMessage.Substring(13, trimmedMessage.IndexOf(',') - 13).Trim();
                    result[0] = typeString;
                }
                found = trimmedMessage.IndexOf("argument:", StringComparison.OrdinalIgnoreCase);
                if (found > 0)
                {
                    // Skips the 9 characters of "argument:" and trims the rest; in the example
                    // above this gives "App".
                    string argument = trimmedMessage.Substring(trimmedMessage.IndexOf("argument:", StringComparison.OrdinalIgnoreCase) + 9, trimmedMessage.Length - (found + 9)).Trim();
                    result[1] = argument;
                }
            }
            else
            {
                // First field is message subtype
                string[] fields = message.Replace(":", "").Trim().Split(" ".ToCharArray());
                if (fields.Length < 2)
                {
                    return null;
                }
                // Colons are removed and the text is split on spaces, so odd positions hold the
                // values: "1: 1 2: App 3: 0" becomes [1,1,2,App,3,0] and the result is [1,App,0].
                // The loop stops early when the text is shorter.
                for (int i = 0; i < 3; i++)
                {
                    // Check if there are enough items in the stream
                    if (i * 2 + 1 > fields.Length - 1) break;
                    result[i] = fields[i * 2 + 1];
                }
            }
            return result;
        }

        /// <summary>
        /// Pulls the numbers that follow each "d: " label in a progress message into a four-slot
        /// array; slots with no match stay null.
        /// </summary>
        private string[] ParseProgressString(string message)
        {
            string[] result = new string[4];
            // Each match is a single digit, a colon, one whitespace character, digits and one more
            // whitespace character, so a last field with no trailing space is not matched.
            Regex progressPattern = new Regex(@"\d:\s\d+\s");
            int i = 0;
            foreach (Match match in progressPattern.Matches(message))
            {
                if (i > 4) return null;
                // Takes the text two characters after the colon; for "1: 0 2: 5000 3: 0 4: 1 " the
                // result is ["0","5000","0","1"].
                result[i++] = match.Value.Substring(match.Value.IndexOf(":") + 2).Trim();
            }
            return result;
        }
        #endregion
    }
}
