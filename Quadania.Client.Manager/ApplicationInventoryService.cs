using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// Provides all application names that exist on the system.
    /// </summary>
    public class ApplicationInventoryService : BackgroundWorker, IApplicationInventoryService
    {
        #region Private members

        private bool _shouldStop;
        private Thread _worker;
        private List<string> _directoriesToSearch;
        private Dictionary<string, object> _filenamesToFind;
        private string _filenameMask;
        private List<ApplicationInformation> _applications;

        private readonly ILocalRepository _localRepository;
        private readonly ILocalDbRepository _localDbRepository;
        private readonly ILogger _logger;

        private readonly int _inventoryDelay = 10;

        #endregion

        #region C'tors and init

        public ApplicationInventoryService(ILocalRepository localRepository, ILocalDbRepository localDbRepository, ILogger logger)
        {
            _localRepository = localRepository;
            _localDbRepository = localDbRepository;
            _logger = logger;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Initializes directories to search in. By default starts from the Program Files directory(ies).
        /// </summary>
        private void Init()
        {
            List<string> directoriesToSearch = LoadDirectoryNames();

            // Replace environment variables with their actual value
            string currentPath = "";
            foreach (string dir in directoriesToSearch)
            {
                // Each %...% token is expanded; a failing expansion yields an empty string for
                // that token instead of aborting the list.
                currentPath = Regex.Replace(dir, @"\%\w+\S+\%", ExpandVariable);
                try
                {
                    if (Directory.Exists(currentPath))
                    {
                        _directoriesToSearch.Add(currentPath);
                    }
                    // Logged even when the directory does not exist and was not added.
                    _logger.Info("Added searchdirectory: {0}", currentPath);
                }
                catch (Exception ex)
                {
                    _logger.Warn("Unable to add directory: " + ex.Message);
                }
            }


            _filenameMask = "*.exe";
        }

        #endregion

        #region IApplicationInventoryService

        public void Start(Dictionary<string, object> filenamesToFind)
        {
            _shouldStop = false;
            _directoriesToSearch = new List<string>();
            // A null argument becomes an empty case-insensitive map, which Search and CheckFiles
            // treat as "match every exe".
            _filenamesToFind = filenamesToFind ?? new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            // Start replaces the search list and results, so a second Start discards an earlier
            // run's findings.
            _applications = new List<ApplicationInformation>(10000);  // preserve enough memory for 10,000 exe files to save costly resizes

            Init();

            // _shouldStop was just reset above, so this only skips the thread if Init or a
            // concurrent Stop sets it.
            if (!_shouldStop)
            {
                _worker = new Thread(Work);
                _worker.Start();
            }
        }

        public void Stop()
        {
            _shouldStop = true;
        }
        private void Work()
        {
            _logger.Info("ApplicationInventory thread starting");
            try
            {
                DateTime latestEndDate = _localDbRepository.GetLatestInventoryEnd();
                // An inventory that ended less than 12 hours ago is not repeated; a missing end
                // date always runs.
                if (latestEndDate != Globals.EmptyDate)
                {
                    if (latestEndDate > DateTime.Now.AddHours(-12))
                    {
                        _logger.Info("Previous ApplicationInventory ended: {0} Skipping it now.", latestEndDate.ToString("yyyy-MM-dd HH:mm"));
                        return;
                    }
                }
                _localDbRepository.SetApplicationInventoryStart();

                bool allFilesFound = false;
                // With no filename filter CheckFiles is skipped, so a full disk scan always runs.
                if (_filenamesToFind.Count > 0)
                {
                    // Check if we have all files cached
                    allFilesFound = CheckFiles();
                }

                if (allFilesFound)
                {
                    _logger.Info("All files are verified, skip disk scan");
                }
                else
                {
                    foreach (string dir in _directoriesToSearch)
                    {
                        if (_shouldStop)
                        {
                            break;
                        }
                        try
                        {
                            Search(new DirectoryInfo(dir));
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error during disk scan: {0}", ex.Message);
                        }
                    }
                    _logger.Info("Disk scan finished.");

                    // Stopping here returns before SetApplicationInventoryEnd, so the run does not
                    // count as finished and ApplicationUsageService keeps waiting.
                    if (_shouldStop)
                    {
                        return;
                    }

                    GetFileInformation();
                    _logger.Info("Collect file information finished.");
                    if (_shouldStop)
                    {
                        return;
                    }
                    UpdateInventory();
                    _logger.Info("Update inventory finished.");
                }
                _localDbRepository.SetApplicationInventoryEnd();
            }
            catch (Exception ex)
            {
                _logger.Error("ApplicationInventoryService error: {0}", ex.Message);
            }

            // Marks the worker as done even after an error, so a later Start is needed to run
            // again.
            _shouldStop = true;
        }

        /// <summary>
        /// Replace environment variables with their actual value
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        private string ExpandVariable(Match m)
        {
            string expandedDirectory = "";

            try
            {
                expandedDirectory = Environment.ExpandEnvironmentVariables(m.ToString());
            }
            catch
            {
                //ignored
            }
            return expandedDirectory;
        }

        /// <summary>
        /// Returns a list of directories to search in
        /// </summary>
        /// <returns></returns>
        private List<string> LoadDirectoryNames()
        {
            List<string> directories = new List<string>();

            string customDirString = _localRepository.GetSetting("MeteringDirectories", true);
            if (string.IsNullOrEmpty(customDirString))
            {
                _logger.Info("No directories specified. Defaulting to program directories");
                // Without a MeteringDirectories setting, Program Files is searched, plus the x86
                // folder only in a 64-bit process.
                directories.Add(@"%programfiles%");
                if (IntPtr.Size > 4)
                {
                    directories.Add(@"%programfiles(x86)%");
                }
            }
            else
            {
                string[] nameTokens = customDirString.Split(',');
                foreach (string dirName in nameTokens)
                {
                    // Custom entries are lower-cased and end in a backslash; empty tokens become
                    // "\" and are still added.
                    string fixedName = dirName.Trim().ToLower();
                    if (!fixedName.EndsWith("\\"))
                    {
                        fixedName = fixedName + "\\";
                    }
                    directories.Add(fixedName);
                }
            }

            return directories;
        }

        /// <summary>
        /// Checks if all applications are already in the cached database
        /// </summary>
        /// <returns></returns>
        private bool CheckFiles()
        {
            bool allFilesFound = true;

            foreach (string fname in _filenamesToFind.Keys)
            {
                ApplicationInformation info = _localDbRepository.GetApplicationByName(fname);
                // Verify that the file is in the cache
                if (info == null)
                {
                    allFilesFound = false;
                    break;
                }
                // Verify that the file still exists
                try
                {
                    if (!File.Exists(info.FullPath))
                    {
                        allFilesFound = false;
                        break;
                    }
                }
                catch
                {
                    allFilesFound = false;
                    break;
                }
            }
            return allFilesFound;
        }

        /// <summary>
        /// Searches the directories recursively for applications.
        /// </summary>
        /// <param name="dir"></param>
        private void Search(DirectoryInfo dir)
        {
            _logger.Debug("Entering: {0}", dir.FullName);

            if (_shouldStop)
            {
                return;
            }

            try
            {
                foreach (FileInfo file in dir.GetFiles(_filenameMask))
                {
                    // The lookup uses the lower-cased name, so the filter dictionary must hold
                    // lower-case keys unless it compares case-insensitively.
                    if (_filenamesToFind.Count <= 0 || _filenamesToFind.ContainsKey(file.Name.ToLower()))
                    {
                        var info = new ApplicationInformation
                        {
                            FullPath = file.FullName,
                            Filename = file.Name,
                            Size = file.Length > Int32.MaxValue ? Int32.MaxValue : (Int32)file.Length
                        };
                        _applications.Add(info);
                        _logger.Debug("Found: {0}", info.FullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("GetFiles Error: {0}", ex.Message);
            }

            try
            {
                DirectoryInfo[] subdirs = dir.GetDirectories();
                foreach (DirectoryInfo subdir in subdirs)
                {
                    // A 10 ms pause per subdirectory throttles the scan; a tree of 10,000 folders
                    // adds about 100 seconds.
                    Thread.Sleep(_inventoryDelay);  // Give other stuff a chance to execute
                    try
                    {
                        Search(subdir);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("GetDirectories Error: {0}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("GetDirectories Error (Outer): {0}", ex.Message);
            }
        }

        /// <summary>
        /// Query Windows for file information that the handler would like, i.e. CompanyName, Language etc.
        /// </summary>
        private void GetFileInformation()
        {
            foreach (ApplicationInformation appInfo in _applications)
            {
                Thread.Sleep(_inventoryDelay);
                try
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(appInfo.FullPath);

                    appInfo.CompanyName = info.CompanyName ?? "";
                    appInfo.ProductName = info.ProductName ?? "";
                    appInfo.FileDescription = info.FileDescription ?? "";
                    appInfo.FileVersion = info.FileVersion ?? "";
                    appInfo.Language = info.Language ?? "";
                    // Id is set only when version info was read; on failure the entry keeps its
                    // default Id and empty fields.
                    appInfo.Id = appInfo.GetGlobalHashCode();
                }
                catch
                {
                    _logger.Error("Error getting FileVersionInfo for application: {0}", appInfo.FullPath);
                }
            }
        }

        /// <summary>
        /// Updates the database with new applications and sets the inventoried flag of already collected applications.
        /// Applications that have existed in the past, but are no longer present, are marked as deleted
        /// </summary>
        private void UpdateInventory()
        {
            // Convert application list to dictionary lookup using the GetHashCode() method defined in the ApplicationInformation class
            List<ApplicationInformation> currentApplications = _applications;

            var currentAppDictionary = new Dictionary<Int32, ApplicationInformation>(_applications.Count);
            foreach (ApplicationInformation app in currentApplications)
            {
                // A duplicate hash (the same file found through overlapping search directories, or
                // a hash collision) keeps the first entry, as the saved list below does.
                if (!currentAppDictionary.ContainsKey(app.GetHashCode()))
                {
                    currentAppDictionary.Add(app.GetHashCode(), app);
                }
            }

            var newApps = new List<ApplicationInformation>(_applications.Count);
            var updateApps = new List<ApplicationInformation>();

            List<ApplicationInformation> savedApps = _localDbRepository.GetAllApplications();
            var savedAppDictionary = new Dictionary<Int32, ApplicationInformation>(savedApps.Count);
            foreach (ApplicationInformation app in savedApps)
            {
                try
                {
                    savedAppDictionary.Add(app.GetHashCode(), app);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to add application [{0}] to savedfile dictionary. Message: {1}", app.FullPath, Util.GetExceptionMessage(ex));
                }
            }

            // Mark deletedfilenames (files no longer found on the drive)
            foreach (ApplicationInformation savedApp in savedApps)
            {
                // Only inventoried saved entries missing from this scan are marked deleted.
                if (savedApp.IsInventoried && !currentAppDictionary.ContainsKey(savedApp.GetHashCode()))
                {
                    _localDbRepository.MarkApplicationAsDeleted(savedApp);
                }
            }

            //Now saving applications already on the server, as that information will suffice for recognizing upgrades
            foreach (ApplicationInformation ap in currentAppDictionary.Values)
            {
                if (ap.IsInventoried && savedAppDictionary.ContainsKey(ap.GetHashCode()))
                {
                    // The application already exists
                    continue;
                }
                // A known but uninventoried scan entry is flagged and updated rather than
                // inserted.
                if (!ap.IsInventoried && savedAppDictionary.ContainsKey(ap.GetHashCode()))
                {
                    // The application is known, but not yet inventoried
                    ap.IsInventoried = true;
                    updateApps.Add(ap);
                }
                else
                {
                    // New program
                    newApps.Add(ap);
                }
            }

            // Save all new files
            _localDbRepository.SaveApplications(newApps);

            // Update all known files
            _localDbRepository.UpdateApplications(updateApps);
        }

        #endregion
    }
}
