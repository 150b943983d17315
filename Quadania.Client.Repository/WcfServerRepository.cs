/*
 * Implements the server calls by opening a WCF channel to one configured endpoint after another
 * and invoking the requested operation on it by name through reflection. It returns the first
 * result that does not throw. GetEndpoints builds the try order: it sorts by SortField, ascending
 * while the last binding type is tcp and descending otherwise, shuffles ties, and moves the
 * endpoint stored under LastEndpoint to the front. InvokeMethod updates that state: a success
 * records its binding type and URI, a failure clears LastEndpoint, and ReadOnly suppresses every
 * LastEndpoint write. Several members throw NotImplementedException instead of calling out.
 */
using System;
using System.Collections.Generic;
using Ninject.Extensions.Logging;
using System.Linq;
using System.ServiceModel;
using System.Reflection;
using System.ServiceModel.Channels;
using Quadania.Common.DataContract;
using Quadania.Client.Data;
using Quadania.Server.ServiceContract;

namespace Quadania.Client.Repository
{
    public class WcfServerRepository : IServerRepository
    {
        /// <summary>
        /// Supplies the endpoint list once at construction and holds the LastEndpoint property that
        /// is read and written on every call.
        /// </summary>
        private ILocalRepository _localRepository;
        /// <summary>
        /// Loaded once in the constructor and never reordered in place; GetEndpoints builds a fresh
        /// ordered copy on each call.
        /// </summary>
        private List<EndpointInformation> _endpoints;
        /// <summary>
        /// Only ever compared with "tcp". That value gives ascending SortField order, and any other
        /// value, such as "http" or "https", gives descending order.
        /// </summary>
        private string _lastBindingType;
        private string _lastEndpoint;
        private ILogger _logger;

        /// <summary>
        /// Throws when the local repository holds no endpoints, so InvokeMethod has at least one
        /// endpoint to try. The starting binding type is tcp unless the stored LastEndpoint begins
        /// with http, ignoring case.
        /// </summary>
        public WcfServerRepository(ILocalRepository localRepository, ILogger logger)
        {
            this.ReadOnly = false;
            this._localRepository = localRepository;
            this._logger = logger;

            this._endpoints = this._localRepository.GetEndpoints();

            if (this._endpoints == null || this._endpoints.Count == 0)
            {
                throw new Exception("No endpoint addresses found");
            }

            this._lastBindingType = "tcp";

            string lastEndpoint = this._localRepository.GetProperty("LastEndpoint");
            if (!string.IsNullOrWhiteSpace(lastEndpoint))
            {
                this._lastEndpoint = lastEndpoint;
                // A stored value beginning with HTTPS also matches, so both http and https
                // addresses set "http" here and give descending order on the first call.
                if (this._lastEndpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    this._lastBindingType = "http";
                }
            }
        }

        /// <summary>
        /// Builds the try order for one InvokeMethod call. Example with last binding tcp, endpoints
        /// A(1), B(2), C(2) and LastEndpoint = C: sorting gives A, then B and C in random order,
        /// say A, B, C. C sits at index 2, so Insert(0, C) gives C, A, B, C, and RemoveAt(3) drops
        /// the old copy, leaving C, A, B.
        /// </summary>
        private List<EndpointInformation> GetEndpoints()
        {
            var result = this._endpoints.Select(e => e);
            if (this._lastBindingType == "tcp")
            {
                // ThenBy with a fresh Guid per element puts endpoints that share a SortField in a
                // new random order on every call.
                result = result.OrderBy(x => x.SortField).ThenBy(_ => Guid.NewGuid());
            }
            else
            {
                result = result.OrderByDescending(x => x.SortField).ThenBy(_ => Guid.NewGuid());
            }

            // ToList makes a new list, so the Insert and RemoveAt below never touch _endpoints.
            List<EndpointInformation> endpoints = result.ToList();
            // Read from storage on every call, so a value cleared or replaced by an earlier
            // InvokeMethod takes effect here.
            string lastEndpoint = this._localRepository.GetProperty("LastEndpoint");

            EndpointInformation lastWorkingEndpoint = null;
            // In ReadOnly mode the stored endpoint is not promoted and the sorted order is used as
            // is.
            if (!this.ReadOnly && !string.IsNullOrWhiteSpace(lastEndpoint))
            {
                try
                {
                    lastWorkingEndpoint = endpoints.Where(e => e.URI == lastEndpoint).FirstOrDefault();
                    // FirstOrDefault yields null when no URI matches. A null element would already
                    // have thrown in the sort, so IndexOf then returns -1, and like index 0 this
                    // leaves the order unchanged.
                    int index = endpoints.IndexOf(lastWorkingEndpoint);
                    if (index > 0)
                    {
                        endpoints.Insert(0, lastWorkingEndpoint);
                        // The insert shifts the original entry one place to the right, hence index
                        // + 1.
                        endpoints.RemoveAt(index + 1);
                    }
                }
                catch
                {
                    // Any exception while reordering clears the stored endpoint, so later calls
                    // skip the promotion.
                    _localRepository.Save("LastEndpoint", "");
                }
            }
            return endpoints;
        }

        public bool ReadOnly { get; set; }
        public Guid GetComputerId(Guid organizationId, Guid uuid, string macAddress, string computerName)
        {
            // Unboxing cast: the remote result must be a boxed Guid, and a null result throws
            // NullReferenceException.
            return (Guid)this.InvokeMethod("GetComputerId", new object[] { organizationId, uuid, macAddress, computerName });
        }

        public WorkData GetWork(ClientStatusData clientStatus)
        {
            return (WorkData)this.InvokeMethod("GetWork", new object[] { clientStatus });
        }

        public ClientSettingsData GetSettings(Guid computerId, string computerName, string clientVersion)
        {
            // The remote operation is GetSettings2, not the interface method's name.
            return (ClientSettingsData)this.InvokeMethod("GetSettings2", new object[] { computerId, computerName, clientVersion });
        }

        public void SetStatus(Guid computerId, int status)
        {
            this.InvokeMethod("SetStatus", new object[] { computerId, status });
        }

        public void Log(int level, string message, Guid computerId)
        {
            // Sends Guid.Empty as the application id and no username.
            this.Log(level, message, computerId, Guid.Empty, null);
        }

        /// <summary>
        /// When every endpoint fails, InvokeMethod's combined exception is caught here and logged
        /// locally with only its message, so this method does not pass it on to the caller.
        /// </summary>
        public void Log(int level, string message, Guid computerId, Guid applicationId, string username = null)
        {
            try
            {
                this.InvokeMethod("Log", new object[] { level, message, computerId, applicationId, username });
            }
            catch (Exception ex)
            {
                this._logger.Error("Unable to send log to server: {0}", new object[] { ex.Message });
            }
        }

        public bool ApplicationReport(Guid computerId, Guid applicationId, int action, int exitCode)
        {
            return (bool)this.InvokeMethod("ApplicationReport", new object[] { computerId, applicationId, action, exitCode });
        }

        public List<InventoryQueryData> GetInventoryQueries(Guid computerId)
        {
            return (List<InventoryQueryData>)this.InvokeMethod("GetInventoryQueries", new object[] { computerId });
        }

        public bool ReportHardwareInventory(Guid computerId, List<InventoryHardwareData> inventoryResult)
        {
            return (bool)this.InvokeMethod("ReportHardwareInventory", new object[] { computerId, inventoryResult });
        }

        public bool ReportSoftwareInventory(Guid computerId, List<InventorySoftwareData> inventoryResult)
        {
            return (bool)this.InvokeMethod("ReportSoftwareInventory", new object[] { computerId, inventoryResult });
        }

        public bool ReportUpdateInventory(Guid computerId, List<InventoryUpdateData> inventoryResult)
        {
            return (bool)this.InvokeMethod("ReportUpdateInventory", new object[] { computerId, inventoryResult });
        }

        public bool ReportUpdateMissing(Guid computerId, List<InventoryUpdateData> inventoryResult)
        {
            return (bool)this.InvokeMethod("ReportUpdateMissing", new object[] { computerId, inventoryResult });
        }

        public void InstantTaskReport(Guid computerId, Guid taskId, bool success, string message)
        {
            this.InvokeMethod("InstantTaskReport", new object[] { computerId, taskId, success, message });
        }

        public List<DistributionPointData> ListAvailableDistibutionPoints(Guid computerId)
        {
            return (List<DistributionPointData>)this.InvokeMethod("ListAvailableDistibutionPoints", new object[] { computerId });
        }

        public string GetAccessTokenForOnedriveDistributionPoint(Guid distributionPointId)
        {
            // The remote operation name differs from the interface method name.
            return (string)this.InvokeMethod("GetDistributionPointOneDriveAccessToken", new object[] { distributionPointId });
        }

        public List<MessageData> GetMessages(Guid computerId, bool onlyUrgent)
        {
            return (List<MessageData>)this.InvokeMethod("GetMessages", new object[] { computerId, onlyUrgent });
        }

        public PlatformData GetPlatform(Guid computerId)
        {
            return (PlatformData)this.InvokeMethod("GetPlatform", new object[] { computerId });
        }

        public string GetComputerSettings(Guid computerId)
        {
            return (string)this.InvokeMethod("GetComputerSettings", new object[] { computerId });
        }

        public void ResetComputerApplications(Guid computerId)
        {
            this.InvokeMethod("ResetComputerApplications", new object[] { computerId });
        }

        public bool EmailNotificationEnabled(Guid organizationId)
        {
            return (bool)this.InvokeMethod("EmailNotificationEnabled", new object[] { organizationId });
        }

        public List<ClientApplicationData> ListComputerApplications(Guid computerId, string sid = "")
        {
            return (List<ClientApplicationData>)this.InvokeMethod("ListComputerApplications", new object[] { computerId });
        }

        public void SetReinstallApplications(Guid computerId, List<Guid> applicationIds)
        {
            this.InvokeMethod("SetReinstallApplications", new object[] { computerId, applicationIds });
        }

        public void SetUninstallApplication(Guid computerId, Guid applicationId)
        {
            this.InvokeMethod("SetUninstallApplication", new object[] { computerId, applicationId });
        }

        public byte GetComputerAssignment(Guid computerId)
        {
            // Unboxing to byte needs the remote result to be a boxed byte exactly; any other boxed
            // type throws InvalidCastException.
            return (byte)this.InvokeMethod("GetComputerAssignment", new object[] { computerId });
        }

        public void SetComputerAssignment(Guid computerId, byte assignment)
        {
            this.InvokeMethod("SetComputerAssignment", new object[] { computerId, assignment });
        }

        public void SetNotificationAddress(Guid computerId, string emailAddress)
        {
            this.InvokeMethod("SetNotificationAddress", new object[] { computerId, emailAddress });
        }

        public NotificationData GetNotification(Guid computerId)
        {
            return (NotificationData)this.InvokeMethod("GetNotification", new object[] { computerId });
        }

        public List<ClientApplicationData> ListClientSelectableApplications(Guid computerId)
        {
            return (List<ClientApplicationData>)this.InvokeMethod("ListClientSelectableApplications", new object[] { computerId });
        }

        public void SetSelectedApplications(Guid computerId, List<Guid> applicationIds)
        {
            this.InvokeMethod("SetSelectedApplications", new object[] { computerId, applicationIds });
        }

        public void CreateRestartTask(Guid computerId, bool toSOS)
        {
            this.InvokeMethod("CreateRestartTask", new object[] { computerId, toSOS });
        }

        /// <summary>
        /// Sends the data back to server
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="shutdownTime"></param>
        public void ReportComputerUsage(Guid computerId, DateTime startTime, DateTime shutdownTime)
        {
            this.InvokeMethod("ReportComputerUsage", new object[] { computerId, startTime, shutdownTime });
        }

        public void ReportNewApplications(Guid computerId, List<MeteringApplicationData> applications)
        {
            this.InvokeMethod("ReportNewApplications", new object[] { computerId, applications });
        }

        public void ReportRemovedApplications(Guid computerId, List<MeteringApplicationData> applications)
        {
            this.InvokeMethod("ReportRemovedApplications", new object[] { computerId, applications });
        }

        public void ReportApplicationUsage(Guid comuterId, List<MeteringApplicationUsageData> applicationUsage)
        {
            this.InvokeMethod("ReportApplicationUsage", new object[] { comuterId, applicationUsage });
        }

        public void SetExtraInformation(Guid computerId, string teamViewerId)
        {
            this.InvokeMethod("SetExtraInformation", new object[] { computerId, teamViewerId });
        }

        public void ResetComputerApplicationError(Guid computerId, Guid applicationId)
        {
            this.InvokeMethod("ResetComputerApplicationError", new object[] { computerId, applicationId });
        }

        public List<ClientApplicationData> ListClientRequestableApplications(Guid computerId)
        {
            return (List<ClientApplicationData>)this.InvokeMethod("ListClientRequestableApplications", new object[] { computerId });
        }

        public Guid AddClientRequest(Guid computerId, List<Guid> applicationIds, string userName)
        {
            return (Guid)this.InvokeMethod("AddClientRequest", new object[] { computerId, applicationIds, userName });
        }

        public List<RequestData> ListClientRequests(Guid computerId, string userName)
        {
            return (List<RequestData>)this.InvokeMethod("ListClientRequests", new object[] { computerId, userName });
        }

        public bool ProcessRequest(Guid requestId, Guid applicationId, bool approved, string userName)
        {
            return (bool)this.InvokeMethod("ProcessRequest", new object[] { requestId, applicationId, approved, userName });
        }

        /// <summary>
        /// Tests if server is available
        /// </summary>
        /// <returns></returns>
        public bool IsOnline()
        {
            //Not supported in this version
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws on every call without contacting any endpoint.
        /// </summary>
        public void SetInstallationTime(Guid computerId, Guid applicationId, DateTime installTime)
        {
            //Not supported in this version
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws NotImplementedException with a message; no endpoint is tried.
        /// </summary>
        public bool ValidateApplicationImage(Guid applicationId, Guid computerId, string checksum)
        {
            throw new NotImplementedException("Not supported in this version");
        }

        #region SOAP Request Logic

        /// <summary>
        /// Tries the endpoints in GetEndpoints order. Each failure records "URI - message", aborts
        /// the channel, clears LastEndpoint unless ReadOnly and moves on. A success closes the
        /// channel and stores the binding type, and unless ReadOnly the URI. Example: A fails and B
        /// succeeds, so LastEndpoint becomes empty, then B's URI, and the next call starts with B.
        /// </summary>
        private object InvokeMethod(string methodName, params object[] args)
        {
            List<string> endpointErrors = new List<string>();
            var endpointAddresses = this.GetEndpoints();
            foreach (var endpointAddress in endpointAddresses)
            {
                _logger.Debug("InvokeMethod() Calling method: {0} on endpoint: {1}", methodName, endpointAddress.URI);

                IClientService channel = null;
                object result;
                try
                {
                    channel = CreateChannel(endpointAddress.BindingType, new EndpointAddress(endpointAddress.URI));
                    // InvokeMember wraps an exception thrown by the service call in
                    // TargetInvocationException. A name or argument mismatch throws from
                    // reflection and is handled here like an unreachable endpoint.
                    result = ReflectInvokeMethod(channel, methodName, args);
                }
                catch (Exception ex)
                {
                    string exMessage = Common.Util.GetExceptionMessage(ex);
                    _logger.Debug("InvokeMethod() Error calling method {0} on endpoint: {1}. {2}", methodName, endpointAddress.URI, exMessage);

                    endpointErrors.Add(endpointAddress.URI + " - " + exMessage);
                    
                    // Abort rather than Close, because a channel that has faulted cannot be closed
                    // gracefully.
                    if (channel != null)
                    {
                        (channel as IChannel).Abort();
                    }

                    if (!this.ReadOnly)
                    {
                        // Cleared at once even if a later endpoint succeeds and overwrites it, so
                        // a run where every endpoint fails leaves no preferred endpoint.
                        this._localRepository.Save("LastEndpoint", "");
                    }
                    continue;
                }

                // Close runs outside the try, so an exception from it reaches the caller instead
                // of moving on to the next endpoint.
                if (channel != null)
                {
                    (channel as IChannel).Close();
                }

                // Sets the sort direction for the next GetEndpoints call: tcp keeps ascending
                // order, while http or https switches to descending.
                this._lastBindingType = endpointAddress.BindingType;
                if (!this.ReadOnly)
                {
                    this._localRepository.Save("LastEndpoint", endpointAddress.URI);
                }
                _logger.Debug("InvokeMethod() Last working binding type: {0}", this._lastBindingType);

                return result;
            }

            // Each failed attempt added one entry, so this throws with one line per endpoint
            // tried.
            if(endpointErrors.Count > 0)
            {
                string error = "InvokeMethod: ";
                foreach (string item in endpointErrors)
                {
                    error = error + " " + item + " \n";
                }
                throw new Exception(error);
            }

            // Reached only when there were no endpoints to try.
            throw new Exception("Unable to handle the request.");
        }

        /// <summary>
        /// "http" gives WSHttpBinding without security, and "https" gives WSHttpBinding with
        /// transport security and no client credential. Any other value, including "tcp", gives
        /// NetTcpBinding without security. A new binding and channel are made for each attempt.
        /// </summary>
        private IClientService CreateChannel(string bindingType, EndpointAddress address)
        {
            Binding binding;
            if (bindingType == "http")
            {
                binding = new WSHttpBinding(SecurityMode.None);
                ((WSHttpBinding)binding).Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            }
            else if (bindingType == "https")
            {
                binding = new WSHttpBinding(SecurityMode.Transport);
                ((WSHttpBinding)binding).Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            }
            else
            {
                binding = new NetTcpBinding(SecurityMode.None);
            }

            return ChannelFactory<IClientService>.CreateChannel(binding, address);
        }

        /// <summary>
        /// Looks up methodName on the channel's runtime type and calls it with parameters in the
        /// given order. Name, count and types must match an operation; otherwise reflection throws,
        /// which InvokeMethod records as a failure of each endpoint in turn.
        /// </summary>
        private static object ReflectInvokeMethod(object objectInstance, string methodName, object[] parameters)
        {
            return objectInstance.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy, null, objectInstance, parameters);
        }

        #endregion

        /// <summary>
        /// From here to the end every member throws NotImplementedException on each call, and no
        /// endpoint is tried.
        /// </summary>
        public List<InventoryQueryWithNamespaceData> GetInventoryQueriesWithNamespace(Guid computerId)
        {
            throw new NotImplementedException();
        }

        public ClientWOLSettingsData GetWolSettings(string computerIdToWake)
        {
            throw new NotImplementedException();
        }

        public bool ApplicationReportUser(Guid computerId, Guid applicationId, int action, int exitCode, string sid, string username)
        {
            throw new NotImplementedException();
        }

        public UserApplicationStatus GetApplicationStatusForUser(Guid computerId, Guid applicationId, string sid)
        {
            throw new NotImplementedException();
        }

        public List<int> GetApplicationPostponeOptions(Guid applicationId)
        {
            throw new NotImplementedException();
        }

        public int GetApplicationCountDownValue(Guid applicationId)
        {
            throw new NotImplementedException();
        }

        public UltraVncSession GetUltraVncSession(Guid computerId, string username)
        {
            throw new NotImplementedException();
        }

        public void SetUltraVncEnabled(Guid computerId, bool isEnabled)
        {
            throw new NotImplementedException();
        }

        public UltraVncSettings GetUltraVncSettings(Guid computerId)
        {
            throw new NotImplementedException();
        }
        public bool ReportReliabilityMetricsInventory(Guid computerId, List<InventoryReliabilityMetricData> inventoryResult)
        {
            throw new NotImplementedException("Not supported in this version");
        }

        public bool ReportReliabilityDetailsInventory(Guid computerId, List<InventoryReliabilityDetailData> inventoryResult)
        {
            throw new NotImplementedException("Not supported in this version");
        }

        public bool ReportInitialReliabilityMetricsInventory(Guid computerId, List<InventoryReliabilityMetricData> reliabilityMetrics)
        {
            throw new NotImplementedException("Not supported in this version");
        }

        public bool ReportInitialReliabilityDetailsInventory(Guid computerId, List<InventoryReliabilityDetailData> reliabilityDetails)
        {
            throw new NotImplementedException("Not supported in this version");
        }
    }
}
