using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Client.Services;
using Quadania.Common;
using WMI.Win32;
using System.Management;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// Logs application starts and stops. In order to know when an application has stopped, we record the PIDs for started applications and wait until it stops.
    /// </summary>
    public class ApplicationUsageService : BackgroundWorker,IApplicationUsageService
    {
        #region Private members

        private bool _shouldStop;
        private Thread _worker;

        private Dictionary<string, object> _filenames;
        private ProcessWatcher _watcher;

        private readonly ILocalDbRepository _localDbRepository;
        private readonly ILogger _logger;

        #endregion

        #region C'tor and init

        public ApplicationUsageService(ILocalDbRepository localDbRepository, ILogger logger)
        {
            _shouldStop = false; 
            _localDbRepository = localDbRepository;
            _logger = logger;
        }
        #endregion

        #region IApplicationUsageService

        public void Start(Dictionary<string, object> filenames)
        {
            _filenames = filenames ?? new Dictionary<string, object>();
            _shouldStop = false;
            if (!_shouldStop)
            {
                _worker = new Thread(Work);
                _worker.Start();
            }
        }

        public void Stop()
        {
            _watcher?.Stop();
            // Closes every open usage record so none stays without an end time after shutdown.
            _localDbRepository.SetAllApplicationUsageEnd(DateTime.Now);
            _shouldStop = true;
        }

        private void Work()
        {
            _logger.Info("ApplicationUsage thread starting");
            bool inventoryFinished = false;
            // Usage logging waits, polling every 15 seconds, until an inventory has ended; read
            // failures keep it waiting. A Stop ends the wait and no process watching starts.
            while (!inventoryFinished)
            {
                try
                {
                    inventoryFinished = _localDbRepository.HasApplicationInventoryEnded();
                }
                catch
                {
                    _logger.Error("Failed to read inventory status from database");
                    inventoryFinished = false;
                }
                if (_shouldStop)
                {
                    return;
                }
                if (inventoryFinished)
                {
                    break;
                }
                _logger.Debug("Waiting for inventory to finish");
                Thread.Sleep(15000);
            }

            _watcher = new ProcessWatcher();
            _watcher.ProcessCreated += ProcWatcher_ProcessCreated;
            _watcher.ProcessDeleted += ProcWatcher_ProcessDeleted;
            _watcher.Start();
        }

        private void ProcWatcher_ProcessCreated(Win32_Process proc)
        {
            ApplicationUsage appUsage = CreateApplicationUsageObject(proc, true);
            // Processes owned by SYSTEM are not recorded; an owner lookup failure leaves the user
            // empty and the process is logged.
            if (appUsage.Username == "SYSTEM")
            {
                // Don't log system processes
                return;
            }
            if (appUsage.FullPath == null)
            {
                return;
            }

            // An empty filter logs every process; otherwise the lower-cased name must be a key.
            if (_filenames.Count > 0 && !_filenames.ContainsKey(appUsage.Filename.ToLower()))
            {
                return;
            }
            _logger.Debug("procWatcher_ProcessCreated: " + proc.Name);

            ApplicationInformation appInfo = GetFileInformation(appUsage.FullPath);
            appInfo.Filename = appUsage.Filename;
            appInfo.FullPath = appUsage.FullPath;
            appInfo.IsInventoried = false;

            // A new application record is saved only when no stored entry has this Id; new entries
            // are marked not inventoried.
            if (_localDbRepository.GetApplication(appInfo.Id).Filename.Length == 0)
            {
                _localDbRepository.SaveApplications(new List<ApplicationInformation> {appInfo});
            }

            appUsage.Id = appInfo.Id;
            _localDbRepository.SetApplicationUsageStart(appUsage);
        }

        private void ProcWatcher_ProcessDeleted(Win32_Process proc)
        {
            _logger.Debug("procWatcher_ProcessDeleted: " + proc.Name);
            // Ends usage by PID alone; PIDs can be reused by Windows, so only the open record for
            // that PID should match.
            _localDbRepository.SetApplicationUsageEnd((int)proc.ProcessId);
        }

        private ApplicationUsage CreateApplicationUsageObject(Win32_Process proc, bool isStarting)
        {
            var usage = new ApplicationUsage();
            GetProcessInfoByPID((int)proc.ProcessId, out string procUser, out string procUserDomain);

            _logger.Debug($"Name: {proc.Name}, Exec.path: {proc.ExecutablePath}, Pid: {proc.ProcessId}, User: {procUser}");

            usage.Filename = proc.Name;
            usage.FullPath = proc.ExecutablePath;
            usage.Pid = (int)proc.ProcessId;
            usage.Username = procUser;
            if (isStarting)
            {
                usage.Started = DateTime.Now;
                usage.Ended = Globals.EmptyDate;
            }
            else
            {
                usage.Ended = DateTime.Now;
            }

            return usage;

        }


        /// <summary>
        /// Fills user and domain from GetOwner and returns the owner SID; on no match or failure
        /// user and domain stay empty.
        /// </summary>
        private string GetProcessInfoByPID(Int32 PID, out string user, out string domain)
        {
            user = "";
            domain = "";
            string sidString = string.Empty;

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "Select * from Win32_Process Where ProcessID = '" + PID.ToString() + "'"))
                using (ManagementObjectCollection retObjectCollection = searcher.Get())
                {
                    if (retObjectCollection.Count == 0)
                        return sidString;

                    foreach (ManagementObject Process in retObjectCollection)
                    {
                        string[] sid = new string[1];
                        string[] argList = new string[] { string.Empty, string.Empty };
                        Process.InvokeMethod("GetOwner", argList);
                        string processName = (string)Process["Name"];
                        user = argList[0] ?? string.Empty;
                        domain = argList[1] ?? string.Empty;

                        Process.InvokeMethod("GetOwnerSid", sid);
                        return sid[0];
                    }
                }
            }
            catch
            {
                return sidString;
            }
            return sidString;
        }

        /// <summary>
        /// On failure returns an entry with empty version fields and a default Id.
        /// </summary>
        private ApplicationInformation GetFileInformation(string filepath)
        {
            var application = new ApplicationInformation();

            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(filepath);
                FileInfo fileInfo = new FileInfo(filepath);

                application.CompanyName = info.CompanyName ?? "";
                application.ProductName = info.ProductName ?? "";
                application.FileDescription = info.FileDescription ?? "";
                application.FileVersion = info.FileVersion ?? "";
                application.Language = info.Language ?? "";
                application.Size = fileInfo.Length > int.MaxValue ? int.MaxValue : (int)fileInfo.Length;

                application.Id = application.GetGlobalHashCode();

            }
            catch
            {
                _logger.Error("Error getting FileVersionInfo for application: {0}", filepath);
            }

            return application;
        }

        #endregion
    }
}
