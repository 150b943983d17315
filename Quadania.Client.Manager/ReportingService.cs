using System;
using System.Collections.Generic;
using System.Threading;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common;
using Quadania.Common.DataContract;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// Periodically sends computer usage, application inventory and application usage from the
    /// local database to the server.
    /// </summary>
    public class ReportingService : IReportingService
    {
        private Thread _worker;

        private readonly ILocalRepository _localRepository;
        private readonly ILocalDbRepository _localDbRepository;
        private readonly IServerRepository _serverRepository;
        private readonly ILogger _logger;

        /// <summary>
        /// Plain fields shared between the worker thread and Stop without volatile or locks around
        /// the flag reads.
        /// </summary>
        private bool _shouldStop;
        private int _interval;
        private Guid _clientId;
        private bool _reportInProgress;

        public Guid ClientId
        {
            set { _clientId = value; }
        }

        private readonly object _lockThis = new object();

        public ReportingService(
            IServerRepository serverRepository,
            ILocalRepository localRepository,
            ILocalDbRepository localDbRepository,
            ILogger logger
            )
        {
            _shouldStop = false;
            _reportInProgress = false;
            _localRepository = localRepository;
            _localDbRepository = localDbRepository;
            _serverRepository = serverRepository;
            // Init reads settings before _logger is assigned, so it must not log.
            Init();
            _logger = logger;
        }

        private void Init()
        {
            // Report interval in seconds, defaulting to 120.
            _interval = _localRepository.GetSetting("MeteringReportInterval", 120);
        }

        /*! \brief Starts the Reporting thread.
         */
        public void Start()
        {
            _logger.Debug("Report Service");
            _shouldStop = false;
            if (!_shouldStop)
            {
                _worker = new Thread(Work);
                _worker.Start();
            }
        }

        /*! \brief Stops the Reporting thread.
         * 
         *  \remark This method sends a finial report before shuting down the Reporter thread.
         */
        public void Stop()
        {
            // Sends a final report unless one is already running; the lock keeps it from
            // overlapping the worker's report.
            if (!_reportInProgress)
            {
                lock (_lockThis)
                {
                    Report();
                }
            }
            _shouldStop = true;
        }

        /*! \brief The main thread function.
         */
        private void Work()
        {
            _logger.Debug("Reporter thread started.");
            var sleepTimeInMs = 1000;
            // The first report comes 10 seconds after start and the first client time write after
            // one minute.
            var nextReport = DateTime.Now.AddSeconds(10);
            var nextTimeUpdate = DateTime.Now.AddMinutes(1);
            while (_shouldStop == false)
            {
                if (DateTime.Now > nextReport)
                {
                    lock (_lockThis)
                    {
                        Report();
                    }
                    // The next report is scheduled from the end of this one, so report duration
                    // adds to the interval.
                    nextReport = DateTime.Now.AddSeconds(_interval);
                }
                if (DateTime.Now > nextTimeUpdate)
                {
                    try
                    {
                        _localDbRepository.SetClientTime();
                        // After a failed write the time is retried on every loop pass, about once
                        // a second, until it succeeds.
                        nextTimeUpdate = DateTime.Now.AddMinutes(15);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to write time to local database. Errormessage: {0}", Util.GetExceptionMessage(ex));
                    }
                }

                // The loop checks the stop flag once per second, so stopping can take up to a
                // second plus a running report.
                Thread.Sleep(sleepTimeInMs);
            }
            _logger.Debug("Reporter thread about to finish.");
        }

        /*! \brief Fetches the most resent database and send it to the server.
         * 
         *  \remark When sucessfully reported it deletes the "old" data in the database.
         */
        private void Report()
        {
            try
            {
                _logger.Debug("Report(): Begin");
                _reportInProgress = true;
                // Any exception ends the whole report, so a failed client usage report skips
                // inventory and application usage until the next cycle.
                ClientUsageReport();

                if (!_localDbRepository.IsApplicationInventoryReported())
                {
                    ApplicationInventoryReport();
                    _logger.Debug("ApplicationInventoryReport done.");
                }
                ApplicationUsageReport();
            }
            catch (Exception ex)
            {
                _logger.Error("Report(): " + ex.Message);
            }
            finally
            {
                _reportInProgress = false;
            }
        }

        private void ClientUsageReport()
        {

            var clientUsages = _localDbRepository.GetClientUsage();

            clientUsages.ForEach(clientUsage =>
            {
                _logger.Debug("ClientUsageReport()");
                _serverRepository.ReportComputerUsage(_clientId, clientUsage.Started, clientUsage.Ended);
            });
            
            // Local rows are deleted only after every usage was sent without throwing.
            _localDbRepository.DeleteEndedClientUsages();
        }

        private void ApplicationInventoryReport()
        {
            if (!_localDbRepository.ShouldApplicationInventoryBeReported())
            {
                return;
            }

            var newApplications = _localDbRepository.GetNewApplications();
            var newApplicationData = MapToApplicationData(newApplications);
            _serverRepository.ReportNewApplications(_clientId, newApplicationData);
            // New applications are marked as reported before the removed ones are processed, so a
            // later failure does not resend them.
            _localDbRepository.MarkApplicationsAsReported(newApplications);

            var removedApplications = _localDbRepository.GetRemovedApplications();
            newApplicationData.Clear();
            newApplicationData = MapToApplicationData(removedApplications);
            _serverRepository.ReportRemovedApplications(_clientId, newApplicationData);
            _localDbRepository.MarkApplicationsAsReported(removedApplications);
            _localDbRepository.DeleteRemovedApplications();
            _localDbRepository.SetApplicationInventoryReported();
        }

        private void ApplicationUsageReport()
        {
            _logger.Debug("ApplicationUsageReport");

            var applicationUsages = _localDbRepository.GetApplicationUsage();

            // Unreported new applications clear the inventory date so the next report sends the
            // inventory again.
            if (_localDbRepository.GetNewApplications(true).Count > 0)
            {
                _localDbRepository.SetApplicationInventoryReported(Globals.EmptyDate); // Reset date for forced update.
            }

            List<ApplicationUsage> applicationUsageToSend = new List<ApplicationUsage>();
            string lastFile = "";

            // Merges overlapping runs of the same file; usages must arrive sorted by file and
            // start time for this to work.
            foreach (var item in applicationUsages)
            {
                if (item.Filename != lastFile)
                {
                    applicationUsageToSend.Add(item);
                }
                else
                {
                    if (applicationUsageToSend.Count > 0)
                    {
                        ApplicationUsage lastUsage = applicationUsageToSend[applicationUsageToSend.Count - 1];
                        // Example: same file 10:00 to 10:30 then 10:20 to 10:45 merges into 10:00
                        // to 10:45; 10:40 to 11:00 after 10:30 stays separate.
                        if (item.Started >= lastUsage.Started && item.Started <= lastUsage.Ended)
                        {
                            if (item.Ended > lastUsage.Ended)
                            {
                                // This edits the item already in the send list, which is the same
                                // object as in applicationUsages.
                                lastUsage.Ended = item.Ended;
                            }
                        }
                        else
                        {
                            applicationUsageToSend.Add(item);
                        }
                    }
                    else
                    {
                        applicationUsageToSend.Add(item);
                    }
                }
                lastFile = item.Filename;
            }

            if (applicationUsageToSend.Count > 0)
            {
                List<MeteringApplicationUsageData> appUsages = new List<MeteringApplicationUsageData>();
                foreach (var item in applicationUsageToSend)
                {
                    var appUsage = new MeteringApplicationUsageData
                    {
                        ComputerId = _clientId,
                        Ended = item.Ended,
                        ApplicationId = item.Id,
                        Started = item.Started,
                        Username = item.Username
                    };
                    appUsages.Add(appUsage);
                }
                _logger.Debug("Report application usage to server");
                _serverRepository.ReportApplicationUsage(_clientId, appUsages);
                // All fetched rows are deleted, including those merged away, once the server call
                // succeeds.
                _localDbRepository.DeleteApplicationUsage(applicationUsages);
            }
        }

        private List<MeteringApplicationData> MapToApplicationData( List<ApplicationInformation> applications)
        {
            List<MeteringApplicationData> appData = new List<MeteringApplicationData>();
            foreach (var app in applications)
            {
                MeteringApplicationData item = new MeteringApplicationData
                {
                    Id = app.Id,
                    CompanyName = app.CompanyName,
                    FileDescription = app.FileDescription,
                    Filename = app.Filename,
                    FileSize = app.Size,
                    FileVersion = app.FileVersion,
                    Language = app.Language,
                    ProductName = app.ProductName,
                    Added = app.Added,
                    Deleted = app.Deleted,
                    IsInventoried = app.IsInventoried
                };
                appData.Add(item);
            }
            return appData;
        }
    }

}
