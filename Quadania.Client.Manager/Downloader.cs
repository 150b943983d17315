/*
 * Puts an application package or platform .wim image on local disk and reports it through
 * imageInfo.Path only when the file's length matches the expected size. Each Start overload checks
 * its input, reuses a local file that already has that size, and otherwise fetches the file. One
 * overload downloads the whole file from the token owner's OneDrive through Microsoft Graph. The
 * others call Download, which sends an HTTP range request and can resume a partial file. Start
 * copies its arguments into fields that Download then reads, so an instance holds the state of one
 * transfer at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using log4net;
using Microsoft.Graph;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common.DataContract;
using File = System.IO.File;

namespace Quadania.Client.Manager
{
    public class Downloader : IDownloader
    {
        /// <summary>
        /// Either a full URL to a .wim file or a base folder URL that Download extends with a path;
        /// every Start overload takes it from imageInfo.URL.
        /// </summary>
        private string _baseUrl;
        private ApplicationData _application;
        private Guid _organizationId;
        private Guid _computerId;
        /// <summary>
        /// Download checks this and _offsiteParent after each buffer it writes; a pending
        /// cancellation on either stops the transfer.
        /// </summary>
        private ApplicationWorker _parent;
        private OffsiteWorker _offsiteParent;
        private readonly IServerRepository _serverRepository;
        private readonly ILogger _logger;
        private readonly string _imageExtension = ".wim";
        /// <summary>
        /// Resolved once when the instance is created, so a later change to the download path
        /// setting reaches only new instances.
        /// </summary>
        private readonly string _localBasePath = Settings.GetDownloadPath();
        /// <summary>
        /// Target file: the application overloads build it from _localBasePath and PackageId, and
        /// the platform overload takes it from imageInfo.Path.
        /// </summary>
        private string _localPath = "";
        private readonly int _bufferSize = 8192;

        public Downloader(IServerRepository serverRepository, ILogger logger)
        {
            _serverRepository = serverRepository;
            _logger = logger;
        }

        /// <summary>
        /// Fetches the package from OneDrive with the given access token. This overload cannot
        /// resume, so a local file of the wrong size is deleted and fetched again in full.
        /// </summary>
        public void Start(ApplicationData application, Guid computerId, string azureOneDriveAccessToken, ImageInfo imageInfo, ApplicationWorker parent)
        {
            // These checks throw before any field or imageInfo is changed, so a rejected call
            // leaves the instance as it was.
            if (application.Id == Guid.Empty || computerId == Guid.Empty)
            {
                throw new ArgumentException("Error in Downloader.Start(): Application is not initialized correctly. Application.Id and computerId must be set.");
            }
            if (application.PackageSize == 0)
            {
                throw new ArgumentException("Error in Downloader.Start(): Application.PackageSize is 0.");
            }
            if (application.PackageId == Guid.Empty)
            {
                throw new ArgumentException("Error in Downloader.Start(): Application.PackageId is not set.");
            }
            _application = application;
            _organizationId = application.OrganizationId;
            _computerId = computerId;
            _parent = parent;
            // Cleared first so the caller sees no image unless one of the size checks below
            // succeeds; an early exit or a caught error leaves both null.
            imageInfo.Path = null;
            imageInfo.DriveLetter = null;
            _baseUrl = imageInfo.URL;
            // Example: download path D and PackageId P give D\P.wim, the same file name that is
            // searched for on OneDrive.
            _localPath = Path.Combine(_localBasePath, application.PackageId.ToString()) + _imageExtension;


            if (File.Exists(_localPath))
            {
                if (new FileInfo(_localPath).Length == application.PackageSize)
                {
                    imageInfo.Path = _localPath;

                    return;
                }

                _logger.Warn("File with incorrect filesize in local directory for application " + _application.Name + " with package name " + application.PackageId + _imageExtension + ". Deleteting local copy.");

                File.Delete(_localPath);
            }

            try
            {
                // Every Graph request made through this client carries the caller's token as a
                // bearer Authorization header.
                var graphClient = new GraphServiceClient(new DelegateAuthenticationProvider(requestMessage =>
                    {
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", azureOneDriveAccessToken);

                        return Task.FromResult(0);
                    }), null);


                // Searches the whole drive of the token's user for items that match the package
                // file name, for example P.wim.
                var search = graphClient.Me.Drive.Root.Search(_application.PackageId.ToString() + _imageExtension).Request().GetAsync();

                // The ten-second wait bounds only this line. Reading search.Result below still
                // blocks until the search ends, and a failed search surfaces there as an exception
                // that the catch handles.
                search.Wait(10000);

                // Several matches are treated as ambiguous and nothing is downloaded. No match
                // also downloads nothing, and in both cases the size check at the end leaves
                // imageInfo.Path null.
                if (search.Result.Count > 1)
                {
                    _logger.Warn("Multiple valid applications found on OneDrive for application " + _application.Name + " with package name " + _application.PackageId + _imageExtension + ". Skipping download.");
                }
                else if (search.Result.Count == 1)
                {
                    // Gets the content stream of the single match; File.Create then creates or
                    // truncates _localPath and the whole stream is copied into it.
                    var task = graphClient.Me.Drive.Items[search.Result.Single().Id].Content.Request().GetAsync();

                    task.Wait();

                    using (var fileStream = File.Create(_localPath))
                    {
                        task.Result.CopyTo(fileStream);
                    }
                }
            }
            catch (Exception exception)
            {
                // A partly written file stays on disk. The next call of this overload sees the
                // wrong size and deletes it, while the HTTP overload would resume from it.
                _logger.Error("Exception caught when downloading from OneDrive image for application: {0} Error: {1}", _application.Name, exception.Message);
                try
                {
                    _serverRepository.Log(LogLevel.Warn, $"Exception caught when downloading from OneDrive {_application.Name} from {_baseUrl}", computerId, _application.Id);
                }
                catch
                {
                }

                return;
            }

            // A copy whose length differs from PackageSize, such as one cut off by a broken
            // stream, is not reported.
            if (File.Exists(_localPath) && (new FileInfo(_localPath).Length) == application.PackageSize)
            {
                imageInfo.Path = _localPath;
            }
        }

        /// <summary>
        /// Downloads the package over HTTP from imageInfo.URL and resumes from a shorter local file
        /// instead of starting again.
        /// </summary>
        public void Start(ApplicationData application, Guid computerId, ImageInfo imageInfo, ApplicationWorker parent)
        {
            if (application.Id == Guid.Empty || computerId == Guid.Empty)
            {
                throw new ArgumentException("Error in Downloader.Start(): Application is not initialized correctly. Application.Id and computerId must be set.");
            }
            if (application.PackageSize == 0)
            {
                throw new ArgumentException("Error in Downloader.Start(): Application.PackageSize is 0.");
            }
            if (application.PackageId == Guid.Empty)
            {
                throw new ArgumentException("Error in Downloader.Start(): Application.PackageId is not set.");
            }
            _application = application;
            _organizationId = application.OrganizationId;
            _computerId = computerId;
            _parent = parent;
            imageInfo.Path = null;
            imageInfo.DriveLetter = null;
            _baseUrl = imageInfo.URL;
            _localPath = Path.Combine(_localBasePath, application.PackageId.ToString()) + _imageExtension;
            long startPoint = 0;

            if (File.Exists(_localPath))
            {
                var localFileSize = new FileInfo(_localPath).Length;
                if (localFileSize == application.PackageSize)
                {
                    imageInfo.Path = _localPath;
                    return;
                }

                // Example: with PackageSize 1000, a 400-byte local file resumes at byte 400, while
                // a 1200-byte file restarts at 0 and Download overwrites it.
                startPoint = localFileSize < application.PackageSize ? localFileSize : 0;
            }

            try
            {
                Download(startPoint);
            }
            catch (Exception exception)
            {
                // Errors from building the URL, sending the request or writing the file end up
                // here. The partial file is kept, so a later call can resume from it.
                _logger.Error("Exception caught when downloading image for application: {0} Error: {1}", _application.Name, exception.Message);
                try
                {
                    _serverRepository.Log(LogLevel.Warn, $"Exception caught when downloading {_application.Name} from {_baseUrl}", computerId, _application.Id);
                }
                catch
                {
                }
                return;
            }

            // Only a file that reached exactly PackageSize is reported, which excludes a file cut
            // short by cancellation.
            if (File.Exists(_localPath) && (new FileInfo(_localPath).Length) == application.PackageSize)
            {
                imageInfo.Path = _localPath;
            }
        }

        /// <summary>
        /// Fetches a platform image to imageInfo.Path over HTTP, sized by ImageSize. Here
        /// imageInfo.Path is the target and is never cleared, so it still holds that path after a
        /// failed download, and the failure is logged only locally.
        /// </summary>
        public void Start(PlatformData platformData, Guid computerId, ImageInfo imageInfo, OffsiteWorker parent)
        {
            if (platformData.Id == Guid.Empty || computerId == Guid.Empty)
            {
                throw new ArgumentException("Error in Downloader.Start(): Platform is not initialized correctly. Platform.Id and computerId must be set.");
            }
            if (platformData.ImageSize == 0)
            {
                throw new ArgumentException("Error in Downloader.Start(): Platform.ImageSize is 0.");
            }
            _organizationId = platformData.OrganizationId;
            _computerId = computerId;
            _offsiteParent = parent;
            imageInfo.DriveLetter = null;
            _baseUrl = imageInfo.URL;
            _localPath = imageInfo.Path;
            long startPoint = 0;

            if (File.Exists(_localPath))
            {
                var localFileSize = new FileInfo(_localPath).Length;

                if (localFileSize == platformData.ImageSize)
                {
                    imageInfo.Path = _localPath;
                    return;
                }

                startPoint = localFileSize < platformData.ImageSize ? localFileSize : 0;
            }

            try
            {
                Download(startPoint);
            }
            catch (Exception exception)
            {
                _logger.Error("Exception caught when downloading image for platform: {0} Error: {1}", platformData.Name, exception.Message);

                return;
            }

            if (File.Exists(_localPath) && (new FileInfo(_localPath).Length) == platformData.ImageSize)
            {
                imageInfo.Path = _localPath;
            }
        }

        /// <summary>
        /// Builds the request URL from _baseUrl, asks for the bytes from startPoint onward with the
        /// computer and organization ids as credentials, and streams the response into _localPath.
        /// </summary>
        private void Download(long startPoint)
        {
            Stream responseStream = null;
            Stream localFileStream = null;

            if (String.IsNullOrWhiteSpace(_baseUrl))
            {
                throw new Exception("Downloader _baseUrl is not set");
            }
            string downloadFile;
            // A _baseUrl that contains .wim after its first character is used as the full file
            // URL, with backslashes changed to forward slashes.
            if (_baseUrl.IndexOf(".wim", StringComparison.OrdinalIgnoreCase) > 0)
            {
                _logger.Debug("Using predefined downloadfile: {0}", _baseUrl);
                downloadFile = _baseUrl.Replace(@"\", @"/");
            }
            else
            {
                // Otherwise the base gets a trailing slash and one of three layouts. Example: base
                // B, OrganizationId O and PackageId P give B/O/P.wim for a private package. Shared
                // packages use B/shared/Id/P.wim, and packages taken from a shared one use
                // B/shared/SharedSourceApplicationId/P.wim.
                downloadFile = _baseUrl.EndsWith("/") ? _baseUrl : _baseUrl + "/";
                _logger.Debug("Downloadfile not predetermined, using: {0}", downloadFile);
                if (_application.IsShared)
                {
                    downloadFile = string.Format("{0}shared/{1}/{2}.wim", downloadFile, _application.Id, _application.PackageId);
                    _logger.Debug("Using a shared format: {0}", downloadFile);

                }
                else if (!_application.SharedSourceApplicationId.Equals(Guid.Empty))
                {
                    downloadFile = string.Format("{0}shared/{1}/{2}.wim", downloadFile, _application.SharedSourceApplicationId, _application.PackageId);
                    _logger.Debug("Using a shared format with shared source application id: {0}", downloadFile);
                }
                else
                {
                    downloadFile = string.Format("{0}{1}/{2}.wim", downloadFile, _organizationId, _application.PackageId);
                    _logger.Debug("Using standard format: {0}", downloadFile);
                }
            }
            try
            {
                _logger.Debug("Downloading image from url: {0}", downloadFile);
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(downloadFile);

                // Asks for the bytes from startPoint to the end; with 0 the whole file is still
                // requested as a range.
                httpWebRequest.AddRange(startPoint);

                
                // The computer id is sent as the user name and the organization id as the
                // password.
                var myNetworkCredential = new NetworkCredential(_computerId.ToString(), _organizationId.ToString());

                
                httpWebRequest.Credentials = myNetworkCredential;
                httpWebRequest.PreAuthenticate = true;

                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                // For a partial response this is the number of remaining bytes, not the file size,
                // and it is -1 when the server sends no length; it is only logged.
                var bytesToRead = httpWebResponse.ContentLength;
                _logger.Debug("Image size: {0}", bytesToRead);

                responseStream = httpWebResponse.GetResponseStream();

                try
                {
                    _serverRepository.Log(LogLevel.Info, "Starting download of application", _computerId, _application.Id, null);
                }
                catch
                {
                }

                // Appending is correct only when resuming and the server answered 206 Partial
                // Content. A 200 response carries the whole file, so the local file is recreated
                // instead of having a full copy appended after the partial one.
                if (startPoint == 0 || httpWebResponse.StatusCode != HttpStatusCode.PartialContent)
                {
                    localFileStream = new FileStream(_localPath, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                else
                {
                    localFileStream = new FileStream(_localPath, FileMode.Append, FileAccess.Write, FileShare.None);
                }

                int bytesRead;
                byte[] bytes = new byte[_bufferSize];

                // Each chunk is written before the cancellation checks, so a cancelled transfer
                // leaves everything received so far on disk for a later resume.
                while ((bytesRead = responseStream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    localFileStream.Write(bytes, 0, bytesRead);

                    // _parent?.CancellationPending is a nullable bool that is non-null exactly
                    // when _parent is set, so the flag is read only for an application transfer;
                    // the next check does the same for an offsite one.
                    if (_parent?.CancellationPending != null &&
                        _parent.CancellationPending)
                    {
                        _logger.Debug("Download aborted for application: " + _application.Name);
                        break;
                    }

                    if (_offsiteParent?.CancellationPending != null &&
                        _offsiteParent.CancellationPending)
                    {
                        _logger.Debug("Download aborted for offsite platform");
                        break;
                    }
                }

                try
                {
                    _serverRepository.Log(LogLevel.Info, "Ended download of application", _computerId, _application.Id, null);
                }
                catch
                {
                }
            }
            finally
            {
                // Closes both streams even when an exception escapes, which releases the file
                // handle and keeps the bytes written so far.
                if (responseStream != null)
                {
                    responseStream.Close();
                    responseStream.Dispose();
                }

                if (localFileStream != null)
                {
                    localFileStream.Close();
                    localFileStream.Dispose();
                }
            }
        }
    }
}
