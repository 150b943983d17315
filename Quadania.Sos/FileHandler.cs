/*
 * Wraps local file and folder operations, drive checks, shell copies, log merging, WebDAV-style
 * HTTP downloads and WIM extraction behind IFileHandler, logging each step through the injected
 * logger. Most file and HTTP methods catch exceptions and report failure as false or an empty
 * string, so callers must check return values; ExtractDriverPackage instead logs and rethrows.
 * WriteFile and CopyFile first call CreateDirectoryIfNotExists so the target folder exists.
 * HttpCopyFolders lists a remote folder with two PROPFIND requests (HttpGetFolders, HttpGetFiles),
 * creates the local folders, then downloads each file, using IsWithinFolder to skip any target
 * that would land outside the destination. XCopy and Copy hand the work to
 * ISystemService.RunApplication and treat exit code 0 as success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Ninject.Extensions.Logging;
using Quadania.Client.Services;
using Quadania.Common;
using System.Runtime.InteropServices; 

namespace Quadania.Sos
{
    public class FileHandler : IFileHandler
    {
        #region Fields
        /// <summary>
        /// Used only by XCopy and Copy to run their command lines.
        /// </summary>
        private readonly ISystemService _systemService;
        /// <summary>
        /// Receives every status and error message; failures that other methods swallow are visible
        /// only here.
        /// </summary>
        private readonly ILogger _logger;
        #endregion

        #region Constructors
        /// <summary>
        /// Stores both dependencies as given with no null check, so a null logger fails at the
        /// first method that logs.
        /// </summary>
        public FileHandler(ISystemService systemService, ILogger logger)
        {
            _systemService = systemService;
            _logger = logger;
        }
        #endregion

        #region Public interface
        /// <summary>
        /// Returns the whole file as one string, or an empty string on any failure, so an empty
        /// file and an unreadable one look the same to the caller; the cause appears only in the
        /// error log.
        /// </summary>
        public string GetTextFileData(string path)
        {
            try
            {
                _logger.Info("Read text file. Filepath: " + path);
                return File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to read file with following exception: " + Util.GetExceptionMessage(ex));
            }

            return "";
        }

        /// <summary>
        /// Returns true once the file is written and false on any exception, which is logged.
        /// </summary>
        public bool WriteFile(string path, string contents)
        {
            var result = false;

            try
            {
                _logger.Info("Write to file. Filepath: {0}", path);
                _logger.Debug("Write following content: {0}", contents);

                // Splits on the platform newline and on the literal sequence of two line feeds and
                // two tabs, dropping empty pieces. Example on Windows: "a\r\n\r\nb" splits into
                // "a", "" and "b", and the empty piece is removed, so blank lines are not kept in
                // the output.
                var contentLines = contents.Split(new[] { Environment.NewLine, "\n\n\t\t" }, StringSplitOptions.RemoveEmptyEntries);
                // Must run before either write path, since both open the file inside that
                // directory.
                CreateDirectoryIfNotExists(path);

                // An empty array means the text was empty or held only separators; it is then
                // written unchanged.
                if (contentLines.Length == 0)
                {
                    _logger.Info("Write all contect to file.");
                    File.WriteAllText(path, contents);
                }
                else
                {
                    _logger.Info("Write content line by line.");

                    // This StreamWriter overwrites an existing file, and WriteLine ends every
                    // line, the last one included, with a newline, so this branch always leaves a
                    // trailing line break.
                    using (var sw = new StreamWriter(path))
                    {
                        foreach (var line in contentLines)
                        {
                            _logger.Debug("Line: {0}", line);
                            sw.WriteLine(line);
                        }
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to write file with following exception: {0}", Util.GetExceptionMessage(ex));
            }

            return result;
        }

        /// <summary>
        /// Checks only that the drive roots exist. S: and C: are always required, and Y: only when
        /// isUEFI is true. Every check runs, so all missing drives are logged.
        /// </summary>
        public bool HasPartions(bool isUEFI)
        {
            var result = true;
            _logger.Debug("HasPartions() Verify that partitions is accessible.");

            if (!Directory.Exists("S:\\"))
            {
                _logger.Error("Partition S: is not accessible");
                result = false;
            }

            if (!Directory.Exists("C:\\"))
            {
                _logger.Error("Partition C: is not accessible");
                result = false;
            }

            // With isUEFI false the Y: drive is not checked at all, so its absence is never
            // reported.
            if (isUEFI && !Directory.Exists("Y:\\"))
            {
                _logger.Error("Partition Y: is not accessible");
                result = false;
            }

            if (result)
                _logger.Info("All neccessary partitions are accessible. (S:, C: and Y: for systems booted in EFI)");

            if (!result)
                _logger.Error("Some or all partitions is missing. See previous lines");

            return result;
        }

        /// <summary>
        /// Creates every missing folder along the path's directory chain; a bare file name has no
        /// directory part and is left alone.
        /// </summary>
        private void CreateDirectoryIfNotExists(string path)
        {
            var directoryPath = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
            {
                _logger.Info("Create directory structure. Path: {0}", Path.GetDirectoryName(directoryPath));
                Directory.CreateDirectory(directoryPath);
            }
        }

        /// <summary>
        /// Overwrites an existing destination file (third argument true). Returns false, with the
        /// error logged, if the source is missing or any step throws.
        /// </summary>
        public bool CopyFile(string source, string destination)
        {
            _logger.Debug("CopyFile() Copy single file");

            try
            {
                CreateDirectoryIfNotExists(destination);
                _logger.Info("Copy {0} to {1}", source, destination);
                File.Copy(source, destination, true);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to copy {0} to {1} with following error. {2}", source, destination, Util.GetExceptionMessage(ex));
                return false;
            }
        }

        /// <summary>
        /// Always copies subfolders. With overWriteExistingFiles false, the first existing target
        /// file makes DirectoryCopy throw, so the copy stops there, files copied before it stay,
        /// and the method returns false.
        /// </summary>
        public bool CopyFolders(string source, string destination, bool overWriteExistingFiles)
        {
            _logger.Debug("CopyFolder() Copy folders recursive");

            try
            {
                _logger.Info("Copy {0} to {1} recursive", source, destination);      
                DirectoryCopy(source, destination, true, overWriteExistingFiles);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to copy {0} to {1} with following error. {2}", source, destination, Util.GetExceptionMessage(ex));
                return false;

            }
        }

        /// <summary>
        /// Returns true both when the file was deleted and when there was none; false only when an
        /// exception is thrown, for example by File.Delete on a read-only file.
        /// </summary>
        public bool DeleteFileIfExists(string path)
        {
            _logger.Debug("DeleteFileIfExists() Delete file " + path + " if exists");

            try
            {
                // FileExist logs a missing file at error level, so a path that is already gone
                // still leaves an error line in the log.
                if (FileExist(path))
                {
                    _logger.Debug("DeleteFileIfExists() found file " + path + " - deleting");

                    File.Delete(path);

                    _logger.Debug("DeleteFileIfExists() deleted file successful");
                }
                else
                {
                    _logger.Debug("DeleteFileIfExists() could not fing file " + path + " - skipping");
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("DeleteFileIfExists Failed to delete " + path + " with following error " + Util.GetExceptionMessage(ex));
                return false; 
            }
        }

        /// <summary>
        /// Logs the outcome at info or error level and returns the File.Exists result, which is
        /// false rather than an exception for a null, empty or invalid path.
        /// </summary>
        public bool FileExist(string path)
        {
            var result = false;
            _logger.Debug("FileExist() Verify file path");

            if (File.Exists(path))
            {
                _logger.Info("File exists! {0}", path);
                result = true;
            }
            else
            {
                _logger.Error("File missing! {0}", path);
            }

            return result;
        }

        /// <summary>
        /// Same pattern as FileExist, for directories; a missing directory is always logged at
        /// error level.
        /// </summary>
        public bool DirectoryExist(string path)
        {
            var result = false;
            _logger.Debug("DirectoryExist() Verify file path");

            if (Directory.Exists(path))
            {
                _logger.Info("Directory exists! {0}", path);
                result = true;
            }
            else
            {
                _logger.Error("Directory missing! {0}", path);
            }

            return result;
        }

        public bool XCopy(string source, string destination)
        {
            var options = "/HRYFZ";

            // A '*' at index 2 or later adds the E switch, which also copies subdirectories,
            // including empty ones. Example: "C:\src\*" has '*' at index 7, so E is added; "*.txt"
            // has it at index 0 and keeps the default switches.
            if (source.IndexOf('*') > 1)
            {
                options = "/HRYEFZ";
            }

            var arguments = string.Format("XCOPY {0} {1} {2}", source, destination, options);

            _logger.Info("Copy using command: {0}", arguments);
            var resultCode = _systemService.RunApplication(arguments, "", "", true, true, 30000000);
            _logger.Info("Copy finished with resultcode: {0}", resultCode);

            // Only an exit code of exactly 0 counts as success.
            return resultCode == 0;
        }

        /// <summary>
        /// Maps a listing URL to a regex whose name group captures each link text. Only the one URL
        /// compared here is supported and any other throws NotSupportedException; the comparison is
        /// exact and case-sensitive, so a missing trailing slash also throws.
        /// </summary>
        public string GetDirectoryListingRegexForUrl(string url)
        {
            if (url.Equals("http://www.ibiblio.org/pub/"))
            {
                return "<a href=\".*\">(?<name>.*)</a>";
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fetches that same fixed listing page, applies its regex, prints every captured name to
        /// the console and then waits for Enter. Network and parsing errors are not caught here.
        /// </summary>
        public void Main(string[] args)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://www.ibiblio.org/pub/");
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var stream = new StreamReader(response.GetResponseStream()))
                {
                    var html = stream.ReadToEnd();
                    var regex = new Regex(GetDirectoryListingRegexForUrl("http://www.ibiblio.org/pub/"));
                    var matches = regex.Matches(html);
                    if (matches.Count > 0)
                    {
                        foreach (Match match in matches)
                        {
                            if (match.Success)
                            {
                                Console.WriteLine(match.Groups["name"]);
                            }
                        }
                    }
                }
            }
            Console.ReadLine();
        }

        /// <summary>
        /// Runs a COPY command line through ISystemService with the /Y switch, so an existing
        /// destination is overwritten without a prompt, and treats exit code 0 as success.
        /// </summary>
        public bool Copy(string source, string destination)
        {
            var arguments = string.Format("COPY {0} {1} /Y", source, destination);

            _logger.Info("Copy using command: COPY {0}", arguments);
            var resultCode = _systemService.RunApplication("COPY", arguments, "", false, true, 30000000);
            _logger.Info("Copy finished with resultcode: {0}", resultCode);
            
            return resultCode == 0;
        }

        /// <summary>
        /// Appends the whole current log4net log file to soslog.txt on drive S:, or on C: when that
        /// file already exists there. Returns false if the log path cannot be found or if any read
        /// or append fails.
        /// </summary>
        public bool MergeLogfile()
        {
            string logfilePath;

            try
            {
                // Takes the first FileAppender attached to the root logger; appenders on named
                // loggers are not considered, and with none found the path ends up empty.
                var fileAppender = ((Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders
                    .OfType<FileAppender>()
                    .FirstOrDefault();

                logfilePath = fileAppender != null ? fileAppender.File : string.Empty;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get logfile path. Error: {0}", Util.GetExceptionMessage(ex));
                return false;
            }

            if (string.IsNullOrWhiteSpace(logfilePath))
            {
                _logger.Error("Logfile path is empty.");
                return false;
            }

            try
            {
                // Encoding.Default is used both to read and to append, so the text passes through
                // in the system code page.
                var message = File.ReadAllText(logfilePath, Encoding.Default);

                var failsafePath = @"s:\soslog.txt";
                // The C: copy is chosen only if it already exists; otherwise S: is used and
                // AppendAllText creates the file there. This check logs an error line each time
                // the C: file is missing.
                if (FileExist(failsafePath.Replace("s:", "c:")))
                {
                    failsafePath = failsafePath.Replace("s:", "c:");
                }

                // Each call appends the full log again, so calling it twice leaves the earlier
                // lines twice in the target.
                File.AppendAllText(failsafePath, message, Encoding.Default);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to merge logfile. Error: {0}", Util.GetExceptionMessage(ex));
                return false;
            }

            return true;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Copies every file of sourceDirName into destDirName, creating it if needed, then
        /// recurses into each subfolder when copySubDirs is true. Exceptions propagate to the
        /// caller; CopyFolders turns them into a false result.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overWriteExistingFiles)
        {
            // http://msdn.microsoft.com/en-us/library/bb762914.aspx
            // Get the subdirectories for the specified directory.
            var dir = new DirectoryInfo(sourceDirName);
            var dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                var tempPath = Path.Combine(destDirName, file.Name);
                // With overWriteExistingFiles false, CopyTo throws IOException when the target
                // exists, which aborts the rest of the copy.
                file.CopyTo(tempPath, overWriteExistingFiles);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (var subdir in dirs)
                {
                    var tempPath = Path.Combine(destDirName, subdir.Name);
                    // Recursion depth follows the depth of the source tree; copySubDirs and the
                    // overwrite flag pass down unchanged.
                    DirectoryCopy(subdir.FullName, tempPath, copySubDirs, overWriteExistingFiles);
                }
            }
        }

        /// <summary>
        /// Sends a PROPFIND with an empty body and a Basic Authorization header to address, parses
        /// the multistatus reply and returns the href text of every entry not ending in '/', which
        /// are treated as files. Network and XML errors propagate to the caller.
        /// </summary>
        private static List<string> HttpGetFiles(string address, string user, string password)
        {
            // Call PROPFIND method to the address and parse the returned XML to get the list of files.
            var responseList = new List<string>();
            const string requestParameters = ""; // In general your HTTP server should at least accept "Depth: 1" header but normally it should also ignore unknown headers, so you may not need to send additional request parameters in some cases.
            var bytes = Encoding.ASCII.GetBytes(requestParameters);

            var req = new WebClient();
            // Basic credentials are user:password, turned into bytes with Encoding.Default and
            // then Base64-encoded.
            var authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(user + ":" + password));
            req.Headers[HttpRequestHeader.Authorization] = string.Format("Basic {0}", authInfo);

            var result = req.UploadData(address, "PROPFIND", bytes);

            // The reply is decoded with Encoding.Default whatever charset the server declares.
            var res = Encoding.Default.GetString(result);

            var xml = new XmlDocument();
            xml.LoadXml(res);

            XmlNodeList xmlNodeList;
            // If the root declares the D prefix, its namespace URI is bound to NS so the XPath
            // matches the namespaced elements; otherwise the query uses unprefixed names and
            // matches only elements without a namespace.
            if (xml.DocumentElement.Attributes["xmlns:D"] != null)
            {
                var xmlns = xml.DocumentElement.Attributes["xmlns:D"].Value;
                var ns = new XmlNamespaceManager(xml.NameTable);
                ns.AddNamespace("NS", xmlns);
                xmlNodeList = xml.SelectNodes("/NS:multistatus/NS:response/NS:href", ns);
            }
            else
            {
                xmlNodeList = xml.SelectNodes("/multistatus/response/href");
            }

            foreach (XmlNode href in xmlNodeList)
            {
                // Trim is used only for the test; the added href keeps its original whitespace.
                if (!href.InnerText.Trim().EndsWith("/"))
                {
                    responseList.Add(href.InnerText);
                }
            }

            return responseList;
        }

        /// <summary>
        /// Same request and parsing as HttpGetFiles, but keeps the hrefs that end in '/', which are
        /// treated as folders.
        /// </summary>
        private static List<string> HttpGetFolders(string address, string user, string password)
        {
            // Call PROPFIND method to the address and parse the returned XML to get the list of files.
            var responseList = new List<string>();
            const string requestParameters = ""; // In general your HTTP server should at least accept "Depth: 1" header but normally it should also ignore unknown headers, so you may not need to send additional request parameters in some cases.
            var bytes = Encoding.ASCII.GetBytes(requestParameters);

            var req = new WebClient();
            var authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(user + ":" + password));
            req.Headers[HttpRequestHeader.Authorization] = string.Format("Basic {0}", authInfo);

            var result = req.UploadData(address, "PROPFIND", bytes);

            var res = Encoding.Default.GetString(result);

            var xml = new XmlDocument();
            xml.LoadXml(res);

            XmlNodeList xmlNodeList;
            if (xml.DocumentElement.Attributes["xmlns:D"] != null)
            {
                var xmlns = xml.DocumentElement.Attributes["xmlns:D"].Value;
                var ns = new XmlNamespaceManager(xml.NameTable);
                ns.AddNamespace("NS", xmlns);
                xmlNodeList = xml.SelectNodes("/NS:multistatus/NS:response/NS:href", ns);
            }
            else
            {
                xmlNodeList = xml.SelectNodes("/multistatus/response/href");
            }

            foreach (XmlNode href in xmlNodeList)
            {
                // Drops the entry equal to address, the listed folder itself. The comparison is
                // exact, so an href for that folder written in another form is kept.
                if (href.InnerText.Trim().EndsWith("/") && href.InnerText != address)
                {
                    responseList.Add(href.InnerText);
                }
            }

            return responseList;
        }

        /// <summary>
        /// Returns true when path, after Path.GetFullPath resolves '.', '..' and relative parts, is
        /// folder itself or lies under it, compared case-insensitively. Example with folder C:\out:
        /// C:\out\a becomes "C:\out\a\", which starts with "C:\out\", so true; C:\outer\x does not,
        /// so false; C:\out\..\x resolves to C:\x, so false.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            // A null or empty folder means the current directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator keeps a sibling such as C:\outer from matching C:\out.
            if (!basePath.EndsWith(separator))
            {
                basePath += separator;
            }

            var fullPath = Path.GetFullPath(path);
            // Appending the separator to fullPath lets the folder itself match its own base.
            return (fullPath + separator).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Downloads one file into destFolder, named after the last URL segment, and creates the
        /// folder first. Example: an address ending in /d/a.zip is saved as a.zip in destFolder.
        /// Any failure returns false without logging.
        /// </summary>
        public bool HttpCopyFile(string fileaddress, string destFolder, string user, string password)
        {
            try
            {
                // Make sure we have a dest folder
                if (!Directory.Exists(destFolder))
                {
                    Directory.CreateDirectory(destFolder);
                }

                // add authentication header
                var webclient = new WebClient();
                var authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(user + ":" + password));
                webclient.Headers[HttpRequestHeader.Authorization] = string.Format("Basic {0}", authInfo);
                webclient.DownloadFile(fileaddress, Path.Combine(destFolder, Path.GetFileName(fileaddress)));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors a remote folder into destFolder: lists subfolders and files, creates the local
        /// folders first so downloads have a directory, then downloads each file with its own
        /// client and the same Basic header. Any exception stops the loop, is logged at info level
        /// and returns false; files already downloaded stay.
        /// </summary>
        public bool HttpCopyFolders(string address, string destFolder, string user, string password)
        {
            try
            {
                var folders = HttpGetFolders(address, user, password);
                var files = HttpGetFiles(address, user, password);

                _logger.Info("Files " + string.Join("\r\n", files) + " ");

                //create local folders; the listed folder itself is left out of folders
                Directory.CreateDirectory(destFolder);
                foreach (var folder in folders)
                {
                    // Decodes percent escapes and removes every occurrence of address, leaving a
                    // relative part. Example: with an href equal to address plus sub%20a/, this
                    // yields "sub a/", which becomes sub a\ and is combined into destFolder\sub
                    // a\.
                    var tempFolder = HttpUtility.UrlDecode(folder).Replace(address, "");
                    tempFolder = tempFolder.Replace('/', '\\');
                    // TrimStart drops leading backslashes so that Path.Combine does not treat the
                    // remainder as rooted and discard destFolder.
                    var tempLocalFolder = Path.Combine(destFolder, tempFolder.TrimStart('\\'));
                    // Skips any entry whose decoded name resolves outside destFolder, for example
                    // through '..' segments, before anything is created.
                    if (!IsWithinFolder(destFolder, tempLocalFolder))
                    {
                        _logger.Warn("Skipping folder " + folder + " outside of " + destFolder);
                        continue;
                    }

                    if (!Directory.Exists(tempLocalFolder))
                    {
                        Directory.CreateDirectory(tempLocalFolder);
                    }
                }

                foreach (var file in files)
                {
                    // Same mapping as for folders; the original undecoded href is still what gets
                    // downloaded.
                    var tempFile = HttpUtility.UrlDecode(file).Replace(address, "");
                    tempFile = tempFile.Replace('/', '\\');

                    var tempLocalFile = Path.Combine(destFolder, tempFile.TrimStart('\\'));
                    if (!IsWithinFolder(destFolder, tempLocalFile))
                    {
                        _logger.Warn("Skipping file " + file + " outside of " + destFolder);
                        continue;
                    }

                    _logger.Info("Downloading file" + file + " to " + tempLocalFile);

                    // add authentication header
                    var webclient = new WebClient();
                    var authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(user + ":" + password));
                    webclient.Headers[HttpRequestHeader.Authorization] = string.Format("Basic {0}", authInfo);
                    webclient.DownloadFile(file, tempLocalFile);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Info("HttpCopyFolders Failed: " + Util.GetExceptionMessage(ex));
                return false;
            }
        }

        /// <summary>
        /// Extracts the driver package.
        /// </summary>
        /// <param name="hardwareDrivers">The hardware drivers.</param>
        public bool ExtractDriverPackage(string hardwareDrivers)
        {
            try
            {
                _logger.Info("Extracting Driver package " + hardwareDrivers);
                // Mounts image 1 of the WIM file into a new folder beside it, copies the mounted
                // content into the WIM's own folder with overwrite, unmounts without committing
                // and deletes the mount folder. The mount result is returned; any exception is
                // logged as a warning and rethrown.
                var hardwareDriversFolder = Path.GetDirectoryName(hardwareDrivers);

                // A new GUID gives a fresh, empty mount point on each call.
                var tempFolder = Directory.CreateDirectory(Path.Combine(hardwareDriversFolder, Guid.NewGuid().ToString())).FullName;

                var success = WIMMountImage(tempFolder, hardwareDrivers, 1, null);
                CopyFolders(tempFolder, hardwareDriversFolder, true);
                // A last argument of 0 unmounts without saving changes to the WIM file.
                WIMUnmountImage(tempFolder, hardwareDrivers, 1, 0);
                // Directory.Delete without recursion needs the folder to be empty, which holds
                // only after the unmount.
                Directory.Delete(tempFolder);
                return success;
            }
            catch (Exception ex)
            {
                _logger.Warn(string.Format("extracting Driver failed: {0}", ex));
                throw;
            }
        }

        /// <summary>
        /// P/Invoke into the Windows imaging library; SetLastError lets a caller read the failure
        /// code with Marshal.GetLastWin32Error after a false return.
        /// </summary>
        [DllImport("wimgapi.dll", SetLastError = true)]
        public static extern bool WIMMountImage([MarshalAs(UnmanagedType.LPWStr)] string lpszMountPath, [MarshalAs(UnmanagedType.LPWStr)] string lpszWimFileName, int dwImageIndex, [MarshalAs(UnmanagedType.LPWStr)] string lpszTempPath);

        /// <summary>
        /// A nonzero bCommitChanges writes changes back into the image; ExtractDriverPackage passes
        /// 0.
        /// </summary>
        [DllImport("wimgapi.dll", SetLastError = true)]
        public static extern bool WIMUnmountImage([MarshalAs(UnmanagedType.LPWStr)] string lpszMountPath, [MarshalAs(UnmanagedType.LPWStr)] string lpszWimFileName, int dwImageIndex, int bCommitChanges);

        #endregion
    }
}
