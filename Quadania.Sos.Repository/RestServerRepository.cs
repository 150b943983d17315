/*
 * Wraps a set of configured REST endpoints in a repository that looks up computers, groups,
 * platforms and deployment commands, and writes back status, names and log entries. The
 * constructor reads the endpoint list from app settings. Every public call builds a RestRequest
 * and passes it to InvokeMethod. InvokeMethod tries the endpoints one after another until one
 * succeeds, or throws with every error it collected. Most public methods catch that exception and
 * return null or false, so a failed call and an empty answer look the same to callers. LogToDB
 * lets the exception propagate.
 */
using Ninject;
using Ninject.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Quadania.Client.Data;
using Quadania.Common;
using Quadania.Common.DataContract;

namespace Quadania.Sos.Repository
{
    public class RestServerRepository : IServerRepository
    {

        /// <summary>
        /// Endpoints in configuration order. GetFirstEndpoint reads this order directly, while
        /// GetEndpoints builds a reordered copy for each call.
        /// </summary>
        private List<EndpointInformation> _endpoints;
        /// <summary>
        /// URI that GetEndpoints would move to the front. InvokeMethod clears it after a failed
        /// attempt unless ReadOnly is set.
        /// </summary>
        private string _lastEndpoint;

		[Inject]
		public ILogger Logger { get; set; }
        /// <summary>
        /// When true, GetEndpoints skips promoting _lastEndpoint and InvokeMethod leaves it
        /// untouched on failure.
        /// </summary>
        public bool ReadOnly { get; set; }
        
        /// <summary>
        /// Reads a comma-separated "Endpoints" app setting, with each entry trimmed. Property
        /// injection sets Logger only after construction, so this constructor takes the logger.
        /// </summary>
        public RestServerRepository(ILogger logger)
        {
            Logger = logger;
            ReadOnly = false;

            // Entries are split on commas only, so "a, b" gives "a" and "b" after trimming, and a
            // trailing comma gives an entry with an empty URI.
            string endpointConfig = ConfigurationManager.AppSettings["Endpoints"];
            
            if (String.IsNullOrEmpty(endpointConfig))
            {
                // Returning here leaves _endpoints null, so no endpoint list exists for later
                // calls.
                Logger.Error("Endpoints is empty or missing.");
                return;
            }
            _endpoints = new List<EndpointInformation>();
            foreach (var endpoint in endpointConfig.Split(','))
            {
                _endpoints.Add(new EndpointInformation("Sos", endpoint.Trim()));
            }

            if (_endpoints == null || _endpoints.Count == 0)
            {
                throw new Exception("No endpoint addresses found");
            }
            var tmpLastEndpoint = string.Empty;
            if (!String.IsNullOrWhiteSpace(tmpLastEndpoint))
            {
                _lastEndpoint = tmpLastEndpoint;
            }
        }

        /// <summary>
        /// Returns the first endpoint as configured, not the shuffled order that InvokeMethod uses.
        /// </summary>
        public string GetFirstEndpoint()
        {
            return _endpoints.First().URI;
        }

        #region Hämtning av Server,Organisation, Group

        /// <summary>
        /// Sends the server the UUID and MAC address and returns a ComputerData built from both.
        /// The UUID and MAC come from the caller, while Name, Id and OrganizationId come from the
        /// server. A thrown call and a null reply both give null.
        /// </summary>
        public ComputerData GetComputerInformation(Guid uuid, string macAddress)
        {
            Logger.Info(String.Format("Get computer information from UUID: {0} and MAC Address: {1}", uuid, macAddress));
            var request = new RestRequest(RestMethod.GET);
            request.AddParameter("uuid", uuid);
            request.AddParameter("macAddress", macAddress);
            ComputerDataTiny res;
            try
            {
                res = InvokeMethod<ComputerDataTiny>("sos_ComputerName_Select_300", request);
            }
            catch
            {
                return null;
            }
            if (res == null) 
            {
                return null;
            }
            return new ComputerData
            {
                MACAddress = macAddress,
                Uuid = uuid,
                Name = res.Name,
                Id = res.Id,
                OrganizationId = res.OrganizationId
            };
        }

        /// <summary>
        /// On a thrown call this returns Guid.Empty, not null. GetGroups treats both values as "no
        /// organization".
        /// </summary>
        private Guid? GetOrganizationId(string passphrase)
        {
            var request = new RestRequest(RestMethod.GET);

            request.AddParameter("passphrase", passphrase);
            try
            {
                var result = InvokeMethod<Guid?>("GetOrganizationId", request);
                Logger.Info("Result: " + (result.HasValue ? result.ToString() : "null"));
                return result;
                
            }
            catch
            {
                return Guid.Empty;
            }
        }

        private List<GroupDataTiny> GetGroupDataTinyList(Guid organizationId)
        {
            var request = new RestRequest(RestMethod.GET);

            request.AddParameter("organizationId", organizationId);
            try
            {
                return InvokeMethod<List<GroupDataTiny>>("GetGroupsByOrganization", request);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the passphrase to an organization, fetches its groups, and removes duplicates
        /// by Id, keeping the first entry. The result is sorted by Name. For example, tiny entries
        /// {1,"B"}, {2,"A"}, {1,"C"} give [{2,"A"}, {1,"B"}]. Returns null when there is no
        /// organization or the group list is null or empty.
        /// </summary>
        public List<GroupData> GetGroups(string passphrase)
        {
            var organizationId = GetOrganizationId(passphrase);
            if (organizationId == null || organizationId.Equals(Guid.Empty))
            {
                return null;
            }

            // organizationId is already known to be non-null and non-empty here, so the fallback
            // to Guid.Empty never applies.
            var groups = GetGroupDataTinyList(organizationId ?? Guid.Empty);
            if (groups == null || groups.Count == 0)
            {
                return null;
            }

            var distinct = new List<GroupData>();
            foreach (var groupDataTiny in groups)
            {
                // This is a linear search of the growing list, so deduplication costs grows with
                // the square of the group count.
                var dupe = distinct.FirstOrDefault(g => g.Id == groupDataTiny.Id);
                if (dupe == null)
                {
                    distinct.Add(new GroupData
                    {
                        Id = groupDataTiny.Id,
                        Name = groupDataTiny.Name,
                        OrganizationId = organizationId ?? Guid.Empty
                    });
                }
            }
                return distinct.OrderBy(g=>g.Name).ToList();
        }

        /// <summary>
        /// Returns null on a failed call or an empty reply. It can still return an empty list if
        /// every entry is filtered out below.
        /// </summary>
        public List<ComputerData> GetComputers(Guid organizationId, Guid groupId)
        {
            var request = new RestRequest(RestMethod.GET);
            request.AddParameter("organizationId", organizationId);
            request.AddParameter("groupId", groupId);
            List<ComputerDataTiny> computers;
            try
            {
                computers = InvokeMethod<List<ComputerDataTiny>>("GetComputersByOrganization", request);
            }
            catch
            {
                return null;
            }


            if (computers == null || computers.Count <= 0)
            {
                return null;
            }


            var result = new List<ComputerData>();
            foreach (var computerDataTiny in computers)
            {
                // Skips entries whose Id is Guid.Empty or whose name is null or empty. Only Id and
                // Name are copied, so the other ComputerData fields keep their defaults.
                if (!computerDataTiny.Id.Equals(Guid.Empty) && !string.IsNullOrEmpty(computerDataTiny.Name))
                {
                    result.Add(new ComputerData
                    {
                        Id = computerDataTiny.Id,
                        Name = computerDataTiny.Name
                    });
                }
            }

            return result;
        }
        #endregion

        #region Nya ladda ner metoder

        /// <summary>
        /// Both out values are -1 whenever this returns false, because they are set before the
        /// request is made.
        /// </summary>
        private bool GetStatusAndAssignment(Guid computerId, out int assignment, out int status)
        {
            assignment = -1;
            status = -1;
            var request = new RestRequest(RestMethod.GET);

            request.AddParameter("computerId", computerId.ToString());
            ComputerConfigurationDataTiny res;
            try
            {
                res = InvokeMethod<ComputerConfigurationDataTiny>("sos_ComputerAssignment_Select_200", request);
            }
            catch
            {
                return false;
            }

            // A null response gives no orders, the same as a failed call.
            if (res == null)
            {
                return false;
            }

            assignment = res.Assignment;
            status = res.Status;
            return true;
        }

        /// <summary>
        /// On failure the computer is left unchanged, so its Assignment and Status keep their
        /// previous values.
        /// </summary>
        public bool GetSettings(ComputerData computer)
        {

            int assignment;
            int status;

            if (!GetStatusAndAssignment(computer.Id, out assignment, out status))
            {
                return false;
            }


            computer.Assignment = assignment; 
            computer.Status = status;
            return true;
        }


        /// <summary>
        /// Sends the computer's Id together with its IP address and subnet mask, and copies share,
        /// credentials and URL from the reply. A thrown call or null reply gives null.
        /// </summary>
        public DistributionPointData GetDistributionPoint(ComputerData computer, IpConfiguration ipConfiguration)
        {
            var request = new RestRequest(RestMethod.GET);

            request.AddParameter("computerId", computer.Id.ToString());
            request.AddParameter("ipAddress", ipConfiguration.IpAddress);
            request.AddParameter("subnetMask", ipConfiguration.SubnetMask);



            DistributionPointDataTiny res;
            try
            {
                res = InvokeMethod<DistributionPointDataTiny>("sos_Fileserver_Select_330", request);
            }
            catch
            {
                return null;
            }
            if (res == null)
            {
                return null;
            }

            return new DistributionPointData
            {
                Share = res.Share,
                Username = res.Username,
                Password = res.Password,
                URL = res.URL
            };
        }



        /// <summary>
        /// Unlike the sibling helpers, this one logs the exception message before returning null.
        /// GetPlatform then logs a second, more general warning.
        /// </summary>
        private PlatformTypeDataTiny GetPlatformTypeTiny(string computerId)
        {
            var request = new RestRequest(RestMethod.GET);

            request.AddParameter("computerId", computerId);
            try
            {
                return InvokeMethod<PlatformTypeDataTiny>("sos_PlatformType_Select_200", request);
            }
            catch(Exception ex)
            {
				Logger.Warn("Platform type returned error. Errormessage: " + ex.Message);
                return null;
            }

        }

        private PlatformDataTiny GetPlatformDataTiny(string computerId)
        {
            var request = new RestRequest(RestMethod.GET);

            request.AddParameter("computerId", computerId);
            try
            {
                return InvokeMethod<PlatformDataTiny>("sos_Platform_Select_200", request);
            }
           catch
            {
                return null;
            }

        }

        /// <summary>
        /// A missing platform gives null. A missing platform type still returns the basic setup
        /// command, path, parameters and CRC.
        /// </summary>
        public PlatformTypeData GetPlatform(ComputerData computer)
        {
            // The platform lookup must succeed before the platform-type lookup is tried. Without
            // it there is no setup command to return.
            var platformTiny = GetPlatformDataTiny(computer.Id.ToString());
            if(platformTiny == null)
            {
                return null;
            }
            var platform = new PlatformTypeData
            {

                Command = platformTiny.SetupCommand,
                Parameters = platformTiny.SetupParameters,
                Path = platformTiny.Path,
                CRC = platformTiny.CRC
            };

            var platformType = GetPlatformTypeTiny(computer.Id.ToString());
            if (platformType == null)
            {
                Logger.Warn("Platform type returned error.");
                return platform;
            }

            // The type-specific fields are only filled when the second call succeeds. Otherwise
            // they keep their defaults on the returned object.
            platform.CmdLines = platformType.CmdLines;
            platform.CmdLinesDestination = platformType.CmdLinesDestination;
            platform.PlatformType = platformType.PlatformType;
            platform.ConfigType = platformType.ConfigType;
            platform.UnattendedDestination = platformType.UnattendedDestination;
            platform.TextmodeDestination = platformType.TextmodeDestination;
            platform.TextmodeSource = platformType.TextmodeSource;

            return platform;
        }

        /// <summary>
        /// Returns only the Value half of the key-value reply. Any exception gives null.
        /// </summary>
        private string GetKeyValueStringCommand(string commandName, string computerId)
        {
            var request = new RestRequest(RestMethod.GET);

            request.AddParameter("computerId", computerId);
            try
            {
                var res = InvokeMethod<KeyValuePair<string, string>>(commandName, request);
                return res.Value;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Shared by the settings and driver getters. The reply is returned as a string, and any
        /// exception becomes null.
        /// </summary>
        private string GetStringCommand(string commandName, string computerId)
        {
            var request = new RestRequest(RestMethod.GET);

            request.AddParameter("computerId", computerId);
            try
            {
                return InvokeMethod<string>(commandName, request);
            }
            catch
            {
                return null;
            }

        }

        public string GetPlatformSettings(ComputerData computer)
        {
            return GetStringCommand("sos_Settings_Select_200", computer.Id.ToString());
        }
		
        /// <summary>
        /// Unlike the other command getters, this sends the isUefi flag along with the computer Id.
        /// It also logs the full exception text before returning null.
        /// </summary>
        public string GetDiskpart(ComputerData computer, bool isUefi)
        {
			var request = new RestRequest(RestMethod.GET);
			request.AddParametersFromObject(new{computerId = computer.Id, isUefi = isUefi});
			try
			{
                var res = InvokeMethod<KeyValuePair<string, string>>("sos_DiskConfig_Select_200", request);
                return res.Value;
            }
			catch(Exception ex)
			{
				Logger.Error("Failed to get Disk part. Error " + Util.GetExceptionMessage(ex));
				return null;
			}
        }
        /// <summary>
        /// Same request shape as GetDiskpart, but a different server method.
        /// </summary>
        public string GetBootStoreCommand(ComputerData computer, bool isUefi)
        {
            var request = new RestRequest(RestMethod.GET);
            request.AddParametersFromObject(new{computerId = computer.Id, isUefi = isUefi});
			try
			{
                var res = InvokeMethod<KeyValuePair<string, string>>("sos_BootStore_Select_200", request);
                return res.Value;
            }
			catch(Exception ex)
			{
				Logger.Error("Failed to get boot store command. Error " + Util.GetExceptionMessage(ex));
				return null;
			}
        }
        public string GetOnlineDrivers(ComputerData computer)
        {
            return GetStringCommand("sos_OnlineDrivers_Select_200", computer.Id.ToString());
        }
        public string GetOfflineDrivers(ComputerData computer)
        {
            return GetStringCommand("sos_OfflineDrivers_Select_200", computer.Id.ToString());
        }

        /// <summary>
        /// The reply is discarded. A result of true only means that InvokeMethod did not throw.
        /// </summary>
        public bool SetComputerName(ComputerData computer)
        {

            var request = new RestRequest(RestMethod.POST);

            request.AddParametersFromObject(new SetComputerNameData { computerId = computer.Id, computerName = computer.Name });
            try
            {
                InvokeMethod<object>("sos_ComputerName_Update_200", request);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// As with SetComputerName, success means no exception. The reply content is not checked.
        /// </summary>
        public bool SetStatus(ComputerData computer, int status)
        {
			var request = new RestRequest(RestMethod.POST);
			request.AddParametersFromObject(new SetStatusData{computerId = computer.Id, status = status});
			try
			{
				InvokeMethod<object>("sos_ComputerStatus_Update_200", request);
				return true;
			}
			catch
			{
				return false;
			}
        }

        /// <summary>
        /// No try/catch is used, so when every endpoint fails, the combined exception from
        /// InvokeMethod reaches the caller.
        /// </summary>
        public void LogToDB(ComputerData computer, int severity, string message)
        {
			var request = new RestRequest(RestMethod.POST);
			request.AddParametersFromObject(new LogToDBData{computerId = computer.Id, severity = severity, message = message});
			InvokeMethod<object>("sos_LogToDB_200", request);
        }

        /// <summary>
        /// Writes the computer's current MAC address and UUID to its Id on the server. The result
        /// is true unless the call threw.
        /// </summary>
        public bool SetComputerToId(ComputerData computer)
        {
			var request = new RestRequest(RestMethod.POST);
			request.AddParametersFromObject(new SetComputerToIdData{computerId =computer.Id, macAddress = computer.MACAddress, uuid = computer.Uuid});
			try
			{
				InvokeMethod<object>("sos_UUIDAndMacAddress_Update_200", request);
				return true;
			}
			catch
			{
				return false;
			}
        }
		
		/// <summary>
		/// The request is built inside the try, so a null computer is logged and returned as null
		/// rather than thrown.
		/// </summary>
		public string GetPreCommand(ComputerData computer)
		{
            string res;
            try
            {
                Logger.Info(String.Format("Get pre command for computer with id: {0}", computer.Id));
                var request = new RestRequest(RestMethod.GET);
                request.AddParameter("computerId", computer.Id);
                res = InvokeMethod<string>("GetPreCommand", request);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get pre command. Error " + Util.GetExceptionMessage(ex));
                return null;
            }
            // Length > 6 ensures Substring(0, 7) has seven characters to read. A reply such as
            // "ERROR: no command" gives null, while "ERROR" alone is returned unchanged.
            if (res != null && res.Length > 6 && res.Substring(0, 7) == "ERROR: ")
            {
                return null;
            }
            return res;
        }
		
		/// <summary>
		/// Mirrors GetPreCommand against the post-command method, including the "ERROR: " prefix
		/// filter.
		/// </summary>
		public string GetPostCommand(ComputerData computer)
		{
            string res;
            try
            {
                Logger.Info(String.Format("Get post command for computer with id: {0}", computer.Id));
                var request = new RestRequest(RestMethod.GET);
                request.AddParameter("computerId", computer.Id);
                res = InvokeMethod<string>("GetPostCommand", request);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get post command. Error " + Util.GetExceptionMessage(ex));
                return null;
            }
            if (res != null && res.Length > 6 && res.Substring(0, 7) == "ERROR: ")
            {
                return null;
            }
            return res;
        }

        /// <summary>
        /// Sends the given id as "computerId" and returns the deserialized reply. Any exception is
        /// logged and gives null.
        /// </summary>
        public HardwareDriverData GetHardwareDrivers(Guid id)
        {
            try
            {
                Logger.Info(String.Format("Get GetHardwareDrivers for hardware with id: {0}", id));
                var request = new RestRequest(RestMethod.GET);
                request.AddParameter("computerId", id);
                return InvokeMethod<HardwareDriverData>("GetHardwareDrivers", request);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get post command. Error " + Util.GetExceptionMessage(ex));
                return null;
            }            
        }

        #endregion
        #region Private Methods

        private List<EndpointInformation> GetEndpoints()
        {
            // Sorts by SortField from highest to lowest. Each element gets a fresh random Guid as
            // its secondary key, so endpoints with equal SortField come out in a new random order
            // on every call.
            var returnData = _endpoints.OrderByDescending(x => x.SortField).ThenBy(x => Guid.NewGuid()).ToList();
               
            var lastEndpoint = _lastEndpoint;

            EndpointInformation lastEndpointItem = null;

            // The last endpoint is promoted only in read-write mode. _lastEndpoint is never set to
            // a non-empty value in this class, so this branch does not run.
            if (!ReadOnly && String.IsNullOrWhiteSpace(lastEndpoint) == false)
            {
                //
                // mark the service with higher priority and move it to first place
                //
                try
                {
                    lastEndpointItem = 
                        returnData.Where(e => e.URI == lastEndpoint)
                        .FirstOrDefault();

                    // If the URI is not in the list, lastEndpointItem is null and IndexOf returns
                    // -1, so nothing moves.
                    var idxLastEndpointItem = returnData.IndexOf(lastEndpointItem);

                    if (idxLastEndpointItem > 0) // Fist one is allready prioritized
                    {
                        // Inserting first shifts the old entry one place right, hence
                        // RemoveAt(index + 1). For example, [A, B, C] with C at index 2 becomes
                        // [C, A, B, C], then [C, A, B].
                        returnData.Insert(0, lastEndpointItem);
                        returnData.RemoveAt(idxLastEndpointItem + 1);
                    }
                }
                catch
                {
                    _lastEndpoint = "";
                }
            }
            return returnData;
        }

        private string GetMethodEndpoint(string uri, string methodName)
        {
            if (uri.EndsWith("/"))
            {
                return uri + methodName;
            }
            return uri + "/" + methodName;
        }

        /// <summary>
        /// Walks the ordered endpoints and returns the first result that does not throw. Later
        /// endpoints are not contacted once one succeeds.
        /// </summary>
        private T InvokeMethod<T>(string methodName, IRestRequest request)
        {
            var errors = new List<string>();

            foreach (var endpoint in GetEndpoints())
            {
                Logger.Debug("InvokeMethod() Calling method: {0} on endpoint: {1}", methodName, endpoint.URI);
                try
                {
                    // A new client is created for each attempt, because the method name is part of
                    // the base URL.
                    IRestClient client = new RestClient(GetMethodEndpoint(endpoint.URI, methodName));
                    return client.Execute<T>(request);
                }
                catch(Exception ex)
                {
                    var exMsg = Util.GetExceptionMessage(ex);
                    Logger.Debug("InvokeMethod() Error calling method {0} on endpoint: {1}. {2}", methodName, endpoint.URI, exMsg);
                    // Each failed endpoint contributes one "URI - message" line to the exception
                    // thrown after the loop.
                    errors.Add(endpoint.URI + " - " + exMsg);

                    if (!ReadOnly)
                    {
                        _lastEndpoint = "";
                    }
                }
            }

            // The error list is non-empty here whenever at least one endpoint was tried. Every
            // attempt either returns or adds an error.
            if (errors.Count > 0)
            {
                string msg = "InvokeMethod: ";
                foreach (var error in errors)
                {
                    msg += " " + error + " \n";
                }

                throw new Exception(msg);
            }

            // Reached only when the endpoint list is empty, so no attempt was made.
            throw new Exception("Unable to handle the request.");
        }
        #endregion == Private Methods
    }
}
