/*
 * Implements IServerRepository as a client for a set of REST endpoints that the local repository
 * supplies. Each public method builds a RestRequest, either a GET with named parameters or a POST
 * with parameters taken from a data object, and passes it to InvokeAuthenticatedMethod or
 * InvokeMethod together with a server method name. InvokeAuthenticatedMethod first stamps
 * ComputerId and UuId onto the request through SetAuthenticationHeader. InvokeMethod tries the
 * endpoints from GetEndpoints in turn and returns the first successful result; if every endpoint
 * fails, it throws one combined exception. The stored LastEndpoint property, used only while
 * ReadOnly is false, moves the last endpoint that worked to the front for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quadania.Client.Data;
using Quadania.Common;
using Ninject.Extensions.Logging;
using Quadania.Common.DataContract;

namespace Quadania.Client.Repository
{
	public class RestServerRepository : IServerRepository
	{
		/// <summary>
		/// Source of the endpoint list, of the ComputerId and UUID settings read for every
		/// authenticated call, and of the LastEndpoint property that this class both reads and
		/// writes.
		/// </summary>
		private readonly ILocalRepository _localRepository;
		/// <summary>
		/// Read once in the constructor. GetEndpoints reorders a fresh copy on each call, so this
		/// class never changes the order of this list.
		/// </summary>
		private readonly List<EndpointInformation> _endpoints;
		private readonly ILogger _logger;


		/// <summary>
		/// Fails fast when there is nowhere to send requests, so every instance that exists started
		/// with at least one endpoint.
		/// </summary>
		public RestServerRepository(ILocalRepository localRepository, ILogger logger)
		{
			_localRepository = localRepository;
			_endpoints = _localRepository.GetEndpoints();

			// A null or empty endpoint list throws here, before the logger is stored, so no
			// half-built instance is returned.
			if (_endpoints == null || _endpoints.Count == 0)
				throw new Exception("No endpoint addresses found");

			_logger = logger;
		}


		/// <summary>
		/// When true, LastEndpoint is neither used to reorder endpoints nor saved or cleared after
		/// a call. Endpoints are still tried in SortField order with random tie-breaking. The
		/// setting takes effect on the next call because GetEndpoints and InvokeMethod read it each
		/// time.
		/// </summary>
		public bool ReadOnly { get; set; }


		/// <summary>
		/// Runs before every authenticated call and overwrites ComputerId and UuId on the passed
		/// request, so a reused request always carries the current stored identity.
		/// </summary>
		private void SetAuthenticationHeader(IRestRequest request)
		{
			// If the ComputerId setting is missing or empty, request.ComputerId is left as it
			// already was on the request.
			var computerIdAsString = _localRepository.GetSetting("ComputerId", false);
			if (!string.IsNullOrEmpty(computerIdAsString))
			{
				// new Guid throws FormatException when the stored text is not a GUID. That
				// exception escapes before any endpoint is tried, because this method runs ahead
				// of InvokeMethod.
				request.ComputerId = new Guid(computerIdAsString);
				_logger.Debug("ComputerId: {0}", request.ComputerId);
			}

            // The tuple carries a success flag in Item1, the UUID in Item2 and, on failure, the
            // exception in Item3.
            var uuid = ManagementObjectHelper.GetUUID();

            // On failure the error is logged and the stored UUID setting is used instead, if one
            // exists.
            if (!uuid.Item1) //The help methods has failed somewhere
            {
                _logger.Error("GetUUID() {0}", Util.GetExceptionMessage(uuid.Item3));
                var uuidAsString = _localRepository.GetSetting("UUID", false);
                if (!string.IsNullOrEmpty(uuidAsString))
                {
                    uuid.Item2 = new Guid(uuidAsString);
                    _logger.Debug("UuId: {0}", uuid.Item2);
                }
            }

            // Always assigned. If the helper failed and no UUID setting is stored, this is
            // whatever Item2 the helper returned.
            request.UuId = uuid.Item2;
        }

        /// <summary>
        /// Calls InvokeMethod directly, so SetAuthenticationHeader is skipped and no stored
        /// ComputerId or UUID setting is needed. The identity values travel as query parameters,
        /// and the request carries the fixed header values set below.
        /// </summary>
        public Guid GetComputerId(Guid organizationId, Guid uuid, string macAddress, string computerName)
		{
		    var request = new RestRequest(RestMethod.Get);
		    request.AddParameter("computerName", computerName);
		    request.AddParameter("organizationId", organizationId);
		    request.AddParameter("uuid", uuid);
		    request.AddParameter("macAddress", macAddress);
            // Fixed values sent in place of the ones SetAuthenticationHeader would read from
            // settings.
            request.UuId = new Guid("C6037368-405D-43AE-8E68-E22BC622DAC0");
		    request.ComputerId = new Guid("9CD5F66B-5943-40DE-836F-D79C221D8616");

		    return InvokeMethod<Guid>("GetComputerId", request);
		}

		/// <summary>
		/// Authenticated GET that returns a session object for the given computer and user name.
		/// </summary>
		public UltraVncSession GetUltraVncSession(Guid computerId, string username)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);
            request.AddParameter("username", username);

            return InvokeAuthenticatedMethod<UltraVncSession>("GetUltraVncSession", request);
        }

        /// <summary>
        /// Every readable member of clientStatusData becomes a POST parameter. The server's reply
        /// is deserialized as WorkData.
        /// </summary>
        public WorkData GetWork(ClientStatusData clientStatusData)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(clientStatusData);

            return InvokeAuthenticatedMethod<WorkData>("GetWork", request);
        }

        /// <summary>
        /// The server method name is GetSettings2, not GetSettings. The two names differ on purpose
        /// of routing only by the string passed here.
        /// </summary>
        public ClientSettingsData GetSettings(Guid computerId, string computerName, string clientVersion)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);
            request.AddParameter("computerName", computerName);
            request.AddParameter("clientVersion", clientVersion);
            return InvokeAuthenticatedMethod<ClientSettingsData>("GetSettings2", request);
        }

		/// <summary>
		/// Like the other void methods, this asks for an object result and discards it. Failures on
		/// every endpoint still propagate as the combined exception from InvokeMethod.
		/// </summary>
		public void SetStatus(Guid computerId, int status)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new SetStatusData{computerId = computerId, status = status});

            InvokeAuthenticatedMethod<object>("SetStatus", request);
		}

		/// <summary>
		/// Shorthand for the full overload, with Guid.Empty as applicationId and no user name.
		/// </summary>
		public void Log(int level, string message, Guid computerId)
		{
			Log(level, message, computerId, Guid.Empty, null);
		}

		/// <summary>
		/// The only method here that swallows failures. Any exception, including the combined one
		/// from InvokeMethod, is reduced to a local error log, so a failed remote log never reaches
		/// the caller.
		/// </summary>
		public void Log(int level, string message, Guid computerId, Guid applicationId, string username = null)
		{
		    try
			{
                var request = new RestRequest(RestMethod.Post);
                request.AddParametersFromObject(new LogData
                {
                    level = level,
                    message = message,
                    computerId = computerId,
                    applicationId = applicationId,
                    username = username
                });

                InvokeAuthenticatedMethod<object>("Log", request);
			}
            catch (Exception e)
            {
                // Only e.Message is logged here. InvokeMethod has already written each endpoint's
                // error at debug level.
                _logger.Error("Unable to send log to server: {0}", e.Message);
            }
		}


		/// <summary>
		/// Returns the server's boolean reply. An unreachable server throws rather than returning
		/// false.
		/// </summary>
		public bool ApplicationReport(Guid computerId, Guid applicationId, int action, int exitCode)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ApplicationReportData
            {
                ComputerId = computerId,
                ApplicationId = applicationId,
                Action = action,
                ExitCode = exitCode
            });

            return InvokeAuthenticatedMethod<bool>("ApplicationReport", request);
        }

        /// <summary>
        /// Uses InvokeMethod rather than InvokeAuthenticatedMethod, so the request carries no
        /// ComputerId or UuId header values. The computer is identified only by the ComputerId
        /// inside the posted data.
        /// </summary>
        public bool ApplicationReportUser(Guid computerId, Guid applicationId, int action, int exitCode, string sid, string username)
        {
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ApplicationReportDataUser
            {
                ComputerId = computerId,
                ApplicationId = applicationId,
                Action = action,
                ExitCode = exitCode,
                Sid = sid,
                Username = username
            });

            return InvokeMethod<bool>("ApplicationReportUser", request);
        }

        /// <summary>
        /// Returns plain inventory queries. GetInventoryQueriesWithNamespace asks for the variant
        /// that also carries a namespace per query.
        /// </summary>
        public List<InventoryQueryData> GetInventoryQueries(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<List<InventoryQueryData>>("GetInventoryQueries", request);
        }

		public List<InventoryQueryWithNamespaceData> GetInventoryQueriesWithNamespace(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<List<InventoryQueryWithNamespaceData>>("GetInventoryQueriesWithNamespace", request);
        }

		public bool ReportHardwareInventory(Guid computerId, List<InventoryHardwareData> inventoryResult)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportHardwareInventoryData
            {
                computerId = computerId,
                inventoryResult =inventoryResult
            });

            return InvokeAuthenticatedMethod<bool>("ReportHardwareInventory", request);
        }

		/// <summary>
		/// Sends the same payload type as ReportInitialReliabilityMetricsInventory. Only the server
		/// method name tells the two apart.
		/// </summary>
		public bool ReportReliabilityMetricsInventory(Guid computerId, List<InventoryReliabilityMetricData> inventoryResult)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportReliabilityMetricsInventoryData()
            {
                ComputerId = computerId,
                InventoryResult = inventoryResult
            });

            return InvokeAuthenticatedMethod<bool>("ReportReliabilityMetricsInventory", request);
        }

		public bool ReportInitialReliabilityMetricsInventory(Guid computerId, List<InventoryReliabilityMetricData> inventoryResult)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportReliabilityMetricsInventoryData()
            {
                ComputerId = computerId,
                InventoryResult = inventoryResult
            });

            return InvokeAuthenticatedMethod<bool>("ReportInitialReliabilityMetricsInventory", request);
        }

		/// <summary>
		/// Same payload as ReportInitialReliabilityDetailsInventory, told apart only by the server
		/// method name.
		/// </summary>
		public bool ReportReliabilityDetailsInventory(Guid computerId, List<InventoryReliabilityDetailData> inventoryResult)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportReliabilityDetailsInventoryData
            {
                ComputerId = computerId,
                InventoryResult = inventoryResult
            });

            return InvokeAuthenticatedMethod<bool>("ReportReliabilityDetailsInventory", request);
        }

		public bool ReportInitialReliabilityDetailsInventory(Guid computerId, List<InventoryReliabilityDetailData> inventoryResult)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportReliabilityDetailsInventoryData
            {
                ComputerId = computerId,
                InventoryResult = inventoryResult
            });

            return InvokeAuthenticatedMethod<bool>("ReportInitialReliabilityDetailsInventory", request);
        }

		public bool ReportSoftwareInventory(Guid computerId, List<InventorySoftwareData> inventoryResult)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportSoftwareInventoryData
            {
                computerId = computerId,
                inventoryResult = inventoryResult
            });

            return InvokeAuthenticatedMethod<bool>("ReportSoftwareInventory", request);
        }

		public bool ReportUpdateInventory(Guid computerId, List<InventoryUpdateData> inventoryResult)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportUpdateInventoryData
            {
                computerId = computerId,
                inventoryResult = inventoryResult
            });

            return InvokeAuthenticatedMethod<bool>("ReportUpdateInventory", request);
        }

		/// <summary>
		/// Reuses ReportUpdateInventoryData. The server method name alone separates missing updates
		/// from installed ones.
		/// </summary>
		public bool ReportUpdateMissing(Guid computerId, List<InventoryUpdateData> inventoryResult)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportUpdateInventoryData
            {
                computerId = computerId,
                inventoryResult = inventoryResult
            });

            return InvokeAuthenticatedMethod<bool>("ReportUpdateMissing", request);
        }

		public void InstantTaskReport(Guid computerId, Guid taskId, bool success, string message)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new InstantTaskReportData
            {
                computerId = computerId,
                taskId = taskId,
                success = success,
                message = message
            });

            InvokeAuthenticatedMethod<object>("InstantTaskReport", request);
		}

		public List<DistributionPointData> ListAvailableDistibutionPoints(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<List<DistributionPointData>>("ListAvailableDistibutionPoints", request);
        }

		/// <summary>
		/// The server method is named GetDistributionPointOneDriveAccessToken. The token string is
		/// returned as the server sent it.
		/// </summary>
		public string GetAccessTokenForOnedriveDistributionPoint(Guid distributionPointId)
		{
		    var request = new RestRequest(RestMethod.Get);
		    request.AddParameter("distributionPointId", distributionPointId);
		    
			return InvokeAuthenticatedMethod<string>("GetDistributionPointOneDriveAccessToken", request);
		}

		/// <summary>
		/// onlyUrgent is sent as a query parameter, so any filtering happens on the server.
		/// </summary>
		public List<MessageData> GetMessages(Guid computerId, bool onlyUrgent)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);
            request.AddParameter("onlyUrgent", onlyUrgent);

            return InvokeAuthenticatedMethod<List<MessageData>>("GetMessages", request);
        }

		public PlatformData GetPlatform(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<PlatformData>("GetPlatform", request);
        }

        public string GetComputerSettings(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<string>("GetComputerSettings", request);
        }

		public void ResetComputerApplications(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ResetComputerApplicationsData
            {
                computerId = computerId
            });

            InvokeAuthenticatedMethod<object>("ResetComputerApplications", request);
        }

		/// <summary>
		/// Keyed by organization rather than computer, yet still authenticated with this computer's
		/// ComputerId and UuId.
		/// </summary>
		public bool EmailNotificationEnabled(Guid organizationId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("organizationId", organizationId);

            return InvokeAuthenticatedMethod<bool>("EmailNotificationEnabled", request);
        }

        /// <summary>
        /// sid defaults to an empty string and is always sent, so the server receives the parameter
        /// even when no user is meant.
        /// </summary>
        public List<ClientApplicationData> ListComputerApplications(Guid computerId, string sid = "")
		{
            var request = new RestRequest(RestMethod.Get);

            request.AddParameter("computerId", computerId);
            request.AddParameter("sid", sid);

            return InvokeAuthenticatedMethod<List<ClientApplicationData>>("ListComputerApplications", request);
        }

		/// <summary>
		/// The same payload type is used by SetSelectedApplications. Only the server method name
		/// differs.
		/// </summary>
		public void SetReinstallApplications(Guid computerId, List<Guid> applicationIds)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ComputerApplicationsData
            {
                computerId = computerId,
                applicationIds = applicationIds
            });

            InvokeAuthenticatedMethod<Object>("SetReinstallApplications", request);
		}

		public void SetUninstallApplication(Guid computerId, Guid applicationId)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new SetUninstallApplicationData
            {
                computerId = computerId,
                applicationId = applicationId
            });

            InvokeAuthenticatedMethod<object>("SetUninstallApplication", request);
		}

		/// <summary>
		/// The assignment travels as a single byte. SetComputerAssignment posts the same type back.
		/// </summary>
		public byte GetComputerAssignment(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<byte>("GetComputerAssignment", request);
        }

		public void SetComputerAssignment(Guid computerId, byte assignment)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new SetComputerAssignmentData
            {
                computerId = computerId,
                assignment = assignment
            });

            InvokeAuthenticatedMethod<object>("SetComputerAssignment", request);
		}

		public void SetNotificationAddress(Guid computerId, string emailAddress)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new SetNotificationAddressData
            {
                computerId = computerId,
                emailAddress = emailAddress
            });

            InvokeAuthenticatedMethod<object>("SetNotificationAddress", request);
		}

		public NotificationData GetNotification(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<NotificationData>("GetNotification", request);
        }

        public List<ClientApplicationData> ListClientSelectableApplications(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<List<ClientApplicationData>>("ListClientSelectableApplications", request);
        }

		public void SetSelectedApplications(Guid computerId, List<Guid> applicationIds)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ComputerApplicationsData
            {
                computerId = computerId,
                applicationIds = applicationIds
            });

            InvokeAuthenticatedMethod<Object>("SetSelectedApplications", request);
		}

		/// <summary>
		/// Posts the computer id and the toSOS flag as given. Any meaning of the flag is left to
		/// the server.
		/// </summary>
		public void CreateRestartTask(Guid computerId, bool toSOS)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new CreateRestartTaskData
            {
                computerId = computerId,
                toSOS = toSOS
            });

            InvokeAuthenticatedMethod<object>("CreateRestartTask", request);
		}

		/// <summary>
		/// Both times are posted as they are passed in, with no check that shutdownTime follows
		/// startTime.
		/// </summary>
		public void ReportComputerUsage(Guid computerId, DateTime startTime, DateTime shutdownTime)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportComputerUsageData
            {
                computerId = computerId,
                startTime = startTime,
                shutdownTime = shutdownTime
            });

            InvokeAuthenticatedMethod<object>("ReportComputerUsage", request);
		}

		/// <summary>
		/// ReportNewApplications and ReportRemovedApplications post the same list element type,
		/// wrapped in different payload classes.
		/// </summary>
		public void ReportNewApplications(Guid computerId, List<MeteringApplicationData> applications)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportNewApplicationsData
            {
                computerId = computerId,
                applications = applications
            });

            InvokeAuthenticatedMethod<object>("ReportNewApplications", request);
		}

		public void ReportRemovedApplications(Guid computerId, List<MeteringApplicationData> applications)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportRemovedApplicationsData
            {
                computerId = computerId,
                applications = applications
            });

            InvokeAuthenticatedMethod<object>("ReportRemovedApplications", request);
		}

		public void ReportApplicationUsage(Guid computerId, List<MeteringApplicationUsageData> applicationUsage)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ReportApplicationUsageData
            {
                computerId = computerId,
                applicationUsage = applicationUsage
            });

            InvokeAuthenticatedMethod<object>("ReportApplicationUsage", request);
        }

        public UltraVncSettings GetUltraVncSettings(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<UltraVncSettings>("GetUltraVncSettings", request);
        }

        public void SetUltraVncEnabled(Guid computerId, bool isEnabled)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new SetUltraVncEnabledData
            {
                ComputerId = computerId,
                IsEnabled = isEnabled
            });

            InvokeAuthenticatedMethod<object>("SetUltraVncEnabled", request);
		}

		/// <summary>
		/// Only the teamViewerId value is posted as extra information for the computer.
		/// </summary>
		public void SetExtraInformation(Guid computerId, string teamViewerId)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new SetExtraInformationData
            {
                computerId = computerId,
                teamViewerId = teamViewerId
            });

            InvokeAuthenticatedMethod<object>("SetExtraInformation", request);
        }

        public void ResetComputerApplicationError(Guid computerId, Guid applicationId)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ResetComputerApplicationErrorData
            {
                computerId = computerId,
                applicationId = applicationId
            });

            InvokeAuthenticatedMethod<object>("ResetComputerApplicationError", request);
		}

		public List<ClientApplicationData> ListClientRequestableApplications(Guid computerId)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);

            return InvokeAuthenticatedMethod<List<ClientApplicationData>>("ListClientRequestableApplications", request);
        }

        /// <summary>
        /// Returns the Guid the server assigns to the new request, for example to match against
        /// ListClientRequests later.
        /// </summary>
        public Guid AddClientRequest(Guid computerId, List<Guid> applicationIds, string userName)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new AddClientRequestData
            {
                computerId = computerId,
                applicationIds = applicationIds,
                userName = userName
            });

            return InvokeAuthenticatedMethod<Guid>("AddClientRequest", request);
        }

		public List<RequestData> ListClientRequests(Guid computerId, string userName)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);
            request.AddParameter("userName", userName);

            return InvokeAuthenticatedMethod<List<RequestData>>("ListClientRequests", request);
        }

		/// <summary>
		/// Posts the checksum together with both ids and returns the server's verdict. A failure on
		/// every endpoint throws rather than returning false.
		/// </summary>
		public bool ValidateApplicationImage(Guid applicationId, Guid computerId, string checksum)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ValidateApplicationImage
            {
                ApplicationId = applicationId,
                ComputerId = computerId,
                Checksum = checksum
            });

            return InvokeAuthenticatedMethod<bool>("ValidateApplicationImage", request);
        }

        /// <summary>
        /// Posts the approval decision for one application within a request and returns the
        /// server's boolean reply.
        /// </summary>
        public bool ProcessRequest(Guid requestId, Guid applicationId, bool approved, string userName)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new ProcessRequestData
            {
                requestId = requestId,
                applicationId = applicationId,
                approved = approved,
                userName = userName
            });

            return InvokeAuthenticatedMethod<bool>("ProcessRequest", request);
        }

        /// <summary>
        /// Sends an authenticated GET with no parameters. If every endpoint fails, the combined
        /// exception is thrown instead of false being returned, so callers must catch it to treat
        /// the server as offline.
        /// </summary>
        public bool IsOnline()
		{
		    var request = new RestRequest(RestMethod.Get);

            return InvokeAuthenticatedMethod<bool>("IsOnline", request);
		}

        public void SetInstallationTime(Guid computerId, Guid applicationId, DateTime installTime)
		{
            var request = new RestRequest(RestMethod.Post);
            request.AddParametersFromObject(new SetInstallationTimeData
            {
                ApplicationId = applicationId,
                ComputerId = computerId,
                Installtime = installTime
            });

            InvokeAuthenticatedMethod<object>("SetInstallationTime", request);
        }

        /// <summary>
        /// Takes the computer id as text and parses it before anything is sent. new Guid throws
        /// ArgumentNullException or FormatException on null or malformed input, and no endpoint is
        /// contacted.
        /// </summary>
        public ClientWOLSettingsData GetWolSettings(string computerIdToWake)
		{
            var request = new RestRequest(RestMethod.Get);

            // An anonymous object is enough here because AddParametersFromObject reads its
            // computerId member like a named data class. The server method is
            // GetClientWolSettings.
            request.AddParametersFromObject(new {computerId = new Guid(computerIdToWake)});

            return InvokeAuthenticatedMethod<ClientWOLSettingsData>("GetClientWolSettings", request);
        }

        /// <summary>
        /// Builds the try order for a single InvokeMethod call. Endpoints are sorted by SortField,
        /// highest first, and ties are broken randomly. The saved LastEndpoint, unless ReadOnly is
        /// set, is then moved to the front.
        /// </summary>
        private List<EndpointInformation> GetEndpoints()
        {
            // The fresh Guid per element shuffles endpoints that share a SortField. For SortFields
            // 2, 1 and 1, the 2 always comes first, and the two 1s swap order from call to call.
            var endpoints = _endpoints.OrderByDescending(x => x.SortField).ThenBy(_ => Guid.NewGuid()).ToList();

            var lastEndpoint = _localRepository.GetProperty("LastEndpoint");
            EndpointInformation match = null;
            // A blank LastEndpoint, as saved after a failure, leaves the sorted and shuffled order
            // unchanged.
            if (!ReadOnly && !string.IsNullOrWhiteSpace(lastEndpoint))
            {
                try
                {
                    // With no URI match, match is null and IndexOf returns -1. With a match
                    // already at index 0, the order is kept. In both cases the list is unchanged.
                    match = endpoints.Where(e => e.URI == lastEndpoint).FirstOrDefault();
                    int index = endpoints.IndexOf(match);
                    // Moves the match to the front by inserting a second copy and removing the old
                    // one, which has shifted up by one. For [A,B,C] with C saved, index 2 gives
                    // [C,A,B,C], and RemoveAt(3) leaves [C,A,B].
                    if (index > 0)
                    {
                        endpoints.Insert(0, match);
                        endpoints.RemoveAt(index + 1);
                    }
                }
                catch
                {
                    // If the reorder throws, the saved value is cleared, so the next call falls
                    // back to plain SortField order.
                    _localRepository.Save("LastEndpoint", "");
                }
            }

            return endpoints;
        }

        /// <summary>
        /// Joins the base URI and the method name with exactly one slash. "base" plus "GetWork"
        /// gives "base/GetWork", and "base/" plus "GetWork" gives the same result without a double
        /// slash.
        /// </summary>
        private string GetMethodEndpoint(string uri, string methodName)
        {
            return uri.EndsWith("/") ? (uri + methodName) : (uri + "/" + methodName);
        }

        /// <summary>
        /// The header is set once, before the endpoint loop, so every endpoint attempt sends the
        /// same ComputerId and UuId.
        /// </summary>
        private T InvokeAuthenticatedMethod<T>(string methodName, IRestRequest request)
        {
            SetAuthenticationHeader(request);

            return InvokeMethod<T>(methodName, request);
        }

        /// <summary>
        /// Tries each endpoint in the order from GetEndpoints and stops at the first one whose
        /// Execute does not throw. Per-endpoint error messages are collected, so a total failure
        /// reports every endpoint's reason in one exception.
        /// </summary>
        private T InvokeMethod<T>(string methodName, IRestRequest request)
        {
            var exceptionMessages = new List<string>();
            foreach (var endpoint in GetEndpoints())
            {
                _logger.Debug("InvokeMethod() Calling method: {0} on endpoint: {1}", methodName, endpoint.URI);
                try
                {
                    // A new client is built for each attempt, targeting that endpoint's method
                    // URL. The same request object is executed against each endpoint in turn.
                    IRestClient restClient = new RestClient(GetMethodEndpoint(endpoint.URI, methodName));
                    var result = restClient.Execute<T>(request);
                    // Recording the endpoint that just worked makes GetEndpoints try it first on
                    // the next call, unless ReadOnly is set.
                    if (!ReadOnly)
                    {
                        _localRepository.Save("LastEndpoint", endpoint.URI);
                    }
                    return result;
                }
                catch (Exception e)
                {
                    // The message is tagged with the endpoint URI, so the combined exception shows
                    // which endpoint failed and why.
                    var exceptionMessage = Util.GetExceptionMessage(e);
                    _logger.Debug("InvokeMethod() Error calling method {0} on endpoint: {1}. {2} {3}", methodName, endpoint.URI, exceptionMessage, e.StackTrace);
                    exceptionMessages.Add(endpoint.URI + " - " + exceptionMessage);
                    // Clearing the saved endpoint on any failure means that, unless a later
                    // endpoint in this loop succeeds and saves itself, the next call starts from
                    // the plain sorted order.
                    if (!ReadOnly)
                    {
                        _localRepository.Save("LastEndpoint", "");
                    }
                }
            }

            // For two failed endpoints X and Y, the exception text is "InvokeMethod: " followed by
            // " X - reason \n" and " Y - reason \n".
            if (exceptionMessages.Count > 0)
            {
                string exceptions = "InvokeMethod: ";
                foreach (var exceptionMessage in exceptionMessages)
                {
                    exceptions += " " + exceptionMessage + " \n";
                }

                throw new Exception(exceptions);
            }

            // Reached only when GetEndpoints yields no endpoints, because each endpoint that is
            // tried either returns or adds a message.
            throw new Exception("Unable to handle the request.");
        }

		/// <summary>
		/// sid is sent alongside computerId and applicationId, and the server's status for that
		/// user comes back as UserApplicationStatus.
		/// </summary>
		public UserApplicationStatus GetApplicationStatusForUser(Guid computerId, Guid applicationId, string sid)
		{
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("computerId", computerId);
            request.AddParameter("applicationId", applicationId);
            request.AddParameter("sid", sid);

            return InvokeAuthenticatedMethod<UserApplicationStatus>("GetApplicationStatusForUser", request);
        }

	    /// <summary>
	    /// Returns the postpone choices as the list of integers the server sends.
	    /// </summary>
	    public List<int> GetApplicationPostponeOptions(Guid applicationId)
	    {
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("applicationId", applicationId);

            return InvokeAuthenticatedMethod<List<int>>("GetApplicationPostponeOptions", request);
        }

	    /// <summary>
	    /// Returns the application's countdown value as the integer the server sends.
	    /// </summary>
	    public int GetApplicationCountDownValue(Guid applicationId)
	    {
            var request = new RestRequest(RestMethod.Get);
            request.AddParameter("applicationId", applicationId);

            return InvokeAuthenticatedMethod<int>("GetApplicationCountDownValue", request);
        }
    }
}
