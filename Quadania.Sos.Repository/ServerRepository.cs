/*
 * Implements IServerRepository by calling named operations on an ISosService over WCF and turning
 * their string replies into data objects. Most public methods go through InvokeMethod, which asks
 * GetEndpoints for the configured endpoints in preference order, opens a channel through
 * CreateChannel, invokes the operation by name via reflection and returns the first reply that
 * arrives without an exception. The fields _lastBindingType and _lastEndpoint carry the last
 * working binding and URI between calls so the next call tries them first. Replies starting with
 * "ERROR: " or containing "<NewDataSet />" count as no result, and most others are scanned element
 * by element with XmlReader.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Ninject;
using Ninject.Extensions.Logging;
using Quadania.Client.Data;
using Quadania.Common;
using Quadania.Common.DataContract;
using Quadania.Server.ServiceContract;

namespace Quadania.Sos.Repository
{
    public class ServerRepository:  IServerRepository
    {
        /// <summary>
        /// Filled once by the constructor from the Endpoints setting; GetEndpoints builds a new
        /// reordered list from it on each call rather than changing it.
        /// </summary>
        private List<EndpointInformation> _endpoints;

        /// <summary>
        /// Binding type of the endpoint that last answered; "tcp" makes GetEndpoints sort ascending
        /// by SortField and any other value sorts descending, so the next call starts with the same
        /// kind of transport.
        /// </summary>
        private string _lastBindingType;
        /// <summary>
        /// URI of the endpoint that last answered, moved to the front of the order by GetEndpoints;
        /// cleared whenever a call fails on any endpoint, and neither set nor cleared while
        /// ReadOnly is true.
        /// </summary>
        private string _lastEndpoint;

        /// <summary>
        /// Also assigned from the constructor argument, which the constructor needs because it logs
        /// before property injection can run.
        /// </summary>
        [Inject]
        public ILogger Logger { get; set; }


        public ServerRepository(ILogger logger)
        {
            Logger = logger;
            ReadOnly = false;


            string endpoints = ConfigurationManager.AppSettings["Endpoints"];

            if (string.IsNullOrEmpty(endpoints))
            {
                Logger.Error("Endpoints is empty or missing.");
                return;
            }

            _endpoints = new List<EndpointInformation>();
            // Empty entries are kept: "a,,b" yields a middle endpoint with an empty URI, which
            // EndpointInformation classifies as http.
            foreach (var endpoint in endpoints.Split(new []{','}))
            {
                _endpoints.Add(new EndpointInformation("Sos", endpoint.Trim()));
            }

            if (_endpoints == null || _endpoints.Count == 0)
            {
                throw new Exception("No endpoint addresses found");
            }
            // Starting with "tcp" makes the first GetEndpoints call try net.tcp endpoints first,
            // then https, then http.
            _lastBindingType = "tcp";

            string lastEndpoint = string.Empty;
            if (!string.IsNullOrWhiteSpace(lastEndpoint))
            {
                _lastEndpoint = lastEndpoint;
                if (_lastEndpoint.ToLower().StartsWith("http"))
                {
                    _lastBindingType = "http";
                }
            }
        }

        /// <summary>
        /// When true, the remembered endpoint is neither recorded, cleared nor promoted to the
        /// front; the binding type is still updated.
        /// </summary>
        public bool ReadOnly { get; set; }
        #region IServerRepository Members
        /// <summary>
        /// Uses the configuration order of the Endpoints setting, not the preference order computed
        /// by GetEndpoints.
        /// </summary>
        public string GetFirstEndpoint()
        {
            return _endpoints.First().URI;
        }

        #region ComputerData

        
        /// <summary>
        /// Returns null when the server reports an error, returns an empty dataset or the reply has
        /// no non-blank computername; if several rows come back, the last computername and
        /// computerid read win.
        /// </summary>
        public ComputerData GetComputerInformation(Guid uuid, string macAddress)
        {
            ComputerData result = null;
            Logger.Info("Get computer information from UUID: {0} and MAC Address: {1}", uuid, macAddress);
            string xml = (string)InvokeMethod("sos_ComputerName_Select_300", uuid.ToString(), macAddress);
      

            // A reply starting with "ERROR: " and a reply containing the empty-dataset marker
            // "<NewDataSet />" both mean no result; every parsing method below applies the same
            // two checks before reading XML.
            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                return null;
            }

            // Elements are matched at any depth by lowercased name; ReadInnerXml consumes the
            // whole element, so the next Read continues after its end tag.
            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));

            string name = string.Empty;
            string id = string.Empty;

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "computername":
                            name = xmlReader.ReadInnerXml();
                            break;
                        case "computerid":
                            id = xmlReader.ReadInnerXml();
                            break;
                    }
                }
            }

            // Guid.Parse throws FormatException when a name is present but computerid is missing
            // or not a GUID, so that case surfaces as an exception rather than null.
            if (!string.IsNullOrWhiteSpace(name))
            { 
                result = new ComputerData
                {
                    MACAddress = macAddress,
                    Uuid = uuid,
                    Name = name,
                    Id = Guid.Parse(id)
                };
            }

            return result;
        }
        #endregion

        #region Group data
        /// <summary>
        /// Makes two server calls: the passphrase is exchanged for an organization id, which then
        /// selects the groups. Returns null if either call reports an error or the group dataset is
        /// empty; otherwise each group carries the organization id and the list is sorted by name.
        /// </summary>
        public List<GroupData> GetGroups(string passphrase )
        {
            List<GroupData> result = null;
            string xml;

            string organizationId = (string)InvokeMethod("GetOrganizationId", passphrase);

            // A null or empty reply is treated like an error reply and ends the lookup before the
            // second call is made.
            if (string.IsNullOrEmpty(organizationId) || organizationId.StartsWith("ERROR: ", StringComparison.Ordinal))
            {
                return null;
            }
            xml = (string)InvokeMethod("GetGroupsByOrganization", organizationId);

            // Parsed before the group reply is checked, so a non-GUID organization id throws
            // FormatException even when the group call reported an error.
            var orgGuid = Guid.Parse(organizationId);

            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                return null;
            }

            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));

            string name = string.Empty;
            string id = string.Empty;

            result = new List<GroupData>();

            int counter = 0;
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "groupname":
                            name = xmlReader.ReadInnerXml();
                            break;
                        case "groupid":
                            id = xmlReader.ReadInnerXml();
                            break;
                    }
                   // A group is emitted as soon as both a name and an id have been seen, in either
                   // order, and both are then reset; a row lacking one of them lets its value pair
                   // with the next row's.
                   if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(id))
                    {
                        // ReSharper disable once PossibleInvalidOperationException
                        var guid = Guid.Parse(id);

                        // Duplicates by id are dropped, keeping the first name seen: rows (B, g1),
                        // (A, g2), (C, g1) give [A/g2, B/g1] after the name sort.
                        if (result.FindAll(g => g.Id == guid).Count == 0)
                        {
                            counter++;
                            result.Add(new GroupData { Id = guid, Name = name, OrganizationId = orgGuid });
                        }

                        name = id = string.Empty;
                    }
                }
            }
            // ReSharper disable once ReplaceWithSingleCallToOrderBy
            return result.OrderBy(g=> g.Name).ToList();
        }
        #endregion

        #region Computers
        /// <summary>
        /// The remote operation receives groupId before organizationId, the reverse of this
        /// method's parameter order. Returns null on error or empty dataset; entries carry only Id
        /// and Name, are not deduplicated and keep the server's order.
        /// </summary>
        public List<ComputerData> GetComputers(Guid organizationId, Guid groupId )
        {
            List<ComputerData> result = null;

            string xml = (string)InvokeMethod("GetComputersByOrganization", groupId.ToString(), organizationId.ToString());
        

            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                return null;
            }

            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));

            string name = string.Empty;
            string id = string.Empty;

            result = new List<ComputerData>();

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "computername":
                            name = xmlReader.ReadInnerXml();
                            break;
                        case "computerid":
                            id = xmlReader.ReadInnerXml();
                            break;
                    }
                    // Same pairing as GetGroups: each name and id pair becomes one entry once both
                    // are seen, then both are reset.
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(id))
                    {
                        // ReSharper disable once PossibleInvalidOperationException
                        var guid = Guid.Parse(id);
                     
                        result.Add(new ComputerData{Id = guid, Name = name});

                        name = string.Empty;
                        id = string.Empty;
                    }
                }
            }
            return result;
        }
        #endregion

        #region Computer Settings
        /// <summary>
        /// Copies the assignment and status read by GetStatusAndAssignment into the given computer;
        /// on false the computer is left unchanged.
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

        #endregion

        #region DistributionPoint

        #region Distributionpoint
        /// <summary>
        /// Selects the file share from the computer id plus the client's IP address and subnet
        /// mask. Any reply that is neither an error nor an empty dataset yields a non-null object,
        /// even if none of the three elements is present, in which case its fields stay unset;
        /// repeated elements overwrite earlier ones.
        /// </summary>
        public DistributionPointData GetDistributionPoint(ComputerData computer, IpConfiguration ipConfiguration)
        {
            DistributionPointData result = null;
            string xml = (string)InvokeMethod("sos_Fileserver_Select_330", computer.Id.ToString(), ipConfiguration.IpAddress, ipConfiguration.SubnetMask);

            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                return null;
            }

            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));
            result = new DistributionPointData();

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "fileservershare":
                            result.Share = xmlReader.ReadInnerXml();
                            break;
                       case "fileserverusername":
                            result.Username = xmlReader.ReadInnerXml();
                            break;
                        case "fileserverpassword":
                            result.Password = xmlReader.ReadInnerXml();
                            break;
                    }
 
                }
            }

            return result;
        }
        #endregion

        #region Platform

        /// <summary>
        /// Builds the platform from two calls. An error or empty dataset on the first returns null;
        /// the same on the second is only logged as a warning, and the object from the first call
        /// is returned with its platform type fields unset.
        /// </summary>
        public PlatformTypeData GetPlatform(ComputerData computer)
        {
            PlatformTypeData result = null;
            string xml;
                xml = (string)InvokeMethod("sos_Platform_Select_200", computer.Id.ToString());
            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                return null;
            }

            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));
            result = new PlatformTypeData();

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "command":
                            result.Command = xmlReader.ReadInnerXml();
                            break;
                        case "parameters":
                            result.Parameters = xmlReader.ReadInnerXml();
                            break;
                        case "path":
                            result.Path = xmlReader.ReadInnerXml();
                            break;
                    }
                }
            }

            // The second call fills fields of the same object, so values from the first reply are
            // kept.
            xml = (string)InvokeMethod("sos_PlatformType_Select_200", computer.Id.ToString());

            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                Logger.Warn("Platform type returned error. Errormessage: {0}", xml);
                return result;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                Logger.Warn("Platform type returned empty dataset. String {0}", xml);
                return result;
            }

            xmlReader = XmlReader.Create(new StringReader(xml));

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "platformtype":
                            // int.Parse throws FormatException on a blank or non-numeric value,
                            // and the exception leaves GetPlatform.
                            result.PlatformType = int.Parse(xmlReader.ReadInnerXml());
                            break;
                        case "configtype":
                            result.ConfigType = int.Parse(xmlReader.ReadInnerXml());
                            break;
                        case "cmdlines":
                            result.CmdLines = xmlReader.ReadInnerXml();
                            break;
                        case "cmdlinesdestination":
                            result.CmdLinesDestination = xmlReader.ReadInnerXml();
                            break;
                        case "unattendeddestination":
                            result.UnattendedDestination = xmlReader.ReadInnerXml();
                            break;
                        case "textmodesource":
                            result.TextmodeSource = xmlReader.ReadInnerXml();
                            break;
                        case "textmodedestination":
                            result.TextmodeDestination = xmlReader.ReadInnerXml();
                            break;
                    }
                }
            }
            return result;
        }

   
        /// <summary>
        /// Returns the settings reply as raw XML without parsing. Only an "ERROR: " prefix maps to
        /// null; an empty-dataset reply, null or whitespace is returned unchanged for the caller to
        /// handle.
        /// </summary>
        public string GetPlatformSettings( ComputerData computer)
        {
            string xmlSettings  = (string) InvokeMethod("sos_Settings_Select_200", computer.Id.ToString() );
            if (!string.IsNullOrWhiteSpace(xmlSettings) && xmlSettings.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }
            return xmlSettings;
        }
   

        #endregion

        #region Diskpart
        /// <summary>
        /// Returns the text of the diskpart element, with isUefi passed to the server as a boolean
        /// argument. Null on error, empty dataset or when no such element exists; if several exist
        /// the last one wins.
        /// </summary>
        public string GetDiskpart(ComputerData computer, bool isUefi)
        {
            string result = null;

            string xml = (string)InvokeMethod("sos_DiskConfig_Select_200", computer.Id.ToString(), isUefi);
            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                return null;
            }


            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "diskpart":
                            result = xmlReader.ReadInnerXml();
                            break;
                    }
                }
            }

            return result;
        }
        #endregion

        #region Status and Assignment
        /// <summary>
        /// Both outputs start at -1 and keep that value whenever false is returned. Success needs a
        /// non-blank computerassignment; status is then parsed too, so a blank or non-numeric
        /// computerstatus next to a valid assignment throws FormatException instead of returning
        /// false.
        /// </summary>
        private bool GetStatusAndAssignment(Guid computerId, out int assignment, out int status)
        {
            bool result = false;
            assignment = -1;
            status = -1;
            string xml;
            xml = (string)InvokeMethod("sos_ComputerAssignment_Select_200", computerId.ToString());

            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return false;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                return false;
            }

            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));

            string assignmentString = string.Empty;
            string statusString = string.Empty;

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "computerassignment":
                            assignmentString = xmlReader.ReadInnerXml();
                            break;
                        case "computerstatus":
                            statusString = xmlReader.ReadInnerXml();
                            break;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(assignmentString))
            {
                assignment = int.Parse(assignmentString);
                status = int.Parse(statusString);
                result = true;
            }

            return result;
        }
        #endregion

        #region Boot store
        /// <summary>
        /// Same shape as GetDiskpart but reads the bcdcommand element from a different operation.
        /// </summary>
        public string GetBootStoreCommand(ComputerData computer, bool isUefi)
        {
            string result = null;

            string xml = (string)InvokeMethod("sos_BootStore_Select_200", computer.Id.ToString(), isUefi);

            if (xml.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }

            if (xml.IndexOf("<NewDataSet />") >= 0)
            {
                return null;
            }

            XmlReader xmlReader = XmlReader.Create(new StringReader(xml));

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var elementName = xmlReader.Name.ToLower();

                    switch (elementName)
                    {
                        case "bcdcommand":
                            result = xmlReader.ReadInnerXml();
                            break;
                    }
                }
            }

            return result;
        }
        #endregion
 
        #endregion
        #endregion

        #region Online drivers
        
        /// <summary>
        /// Like GetPlatformSettings, returns the reply as raw XML and maps only an "ERROR: " prefix
        /// to null.
        /// </summary>
        public string GetOnlineDrivers(ComputerData computer)
        {
            string xmlSosOnlineDrivers = (string)InvokeMethod("sos_OnlineDrivers_Select_200", computer.Id.ToString());
            if (!string.IsNullOrWhiteSpace(xmlSosOnlineDrivers) && xmlSosOnlineDrivers.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }
            return xmlSosOnlineDrivers;
        }

        /// <summary>
        /// Same rule as GetOnlineDrivers for the offline driver operation.
        /// </summary>
        public string GetOfflineDrivers(ComputerData computer)
        {
            string xmlSosOfflineDrivers = (string)InvokeMethod("sos_OfflineDrivers_Select_200", computer.Id.ToString());
            if (!string.IsNullOrWhiteSpace(xmlSosOfflineDrivers) && xmlSosOfflineDrivers.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }
            return xmlSosOfflineDrivers;
        }
        #endregion

        #region Set data on server
        /// <summary>
        /// Reports success for any reply that does not start with "ERROR: ", including null or
        /// empty; the exception InvokeMethod throws when no endpoint answers is not caught here.
        /// </summary>
        public bool SetComputerName(ComputerData computer)
        {
            string result;

            result = (string)InvokeMethod("sos_ComputerName_Update_200", computer.Id.ToString(), computer.Name);
            if (!string.IsNullOrWhiteSpace(result) && result.StartsWith("ERROR: ", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same success rule as SetComputerName; the status is sent as an int.
        /// </summary>
        public bool SetStatus(ComputerData computer, int status)
        {
            string result = (string)InvokeMethod("sos_ComputerStatus_Update_200", computer.Id.ToString(), status);
            if (!string.IsNullOrWhiteSpace(result) && result.StartsWith("ERROR: ", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The reply is not inspected, while an exception from InvokeMethod still reaches the
        /// caller.
        /// </summary>
        public void LogToDB(ComputerData computer, int severity, string message)
        {
            InvokeMethod("sos_LogToDB_200", computer.Id.ToString(), severity, message);
        }

        /// <summary>
        /// Unlike the other setters, success requires the reply to be exactly "OK"; any other
        /// reply, including null, returns false.
        /// </summary>
        public bool SetComputerToId(ComputerData computer)
        {
            string response = (string)InvokeMethod("sos_UUIDAndMacAddress_Update_200", computer.Id.ToString(), computer.MACAddress, computer.Uuid.ToString());

            return (response == "OK");
        }

        /// <summary>
        /// Passes the id as a Guid rather than a string. Every exception, including the one
        /// InvokeMethod throws when no endpoint answers, is logged and turned into null.
        /// </summary>
        public string GetPreCommand(ComputerData computer)
        {
            string preCommand;
            try
            {
                Logger.Info("Get pre command for computer with id: {0}", computer.Id);

                preCommand = (string) InvokeMethod("GetPreCommand", computer.Id);
            }
            catch (Exception ex)
            {
                var errorMessage = Util.GetExceptionMessage(ex);
                Logger.Error("Failed to get pre command. Error {0}", errorMessage);
                return null;
            }

            // The length check keeps Substring from throwing on replies shorter than the prefix;
            // such short replies are returned as they are.
            if (preCommand != null && preCommand.Length >= "ERROR: ".Length)
            {
                if (preCommand.Substring(0, "ERROR: ".Length) == "ERROR: ")
            {
                return null;
            }
            }

            return preCommand;
        }

        /// <summary>
        /// Mirrors GetPreCommand for the post command, with the same exception and prefix handling.
        /// </summary>
        public string GetPostCommand(ComputerData computer)
        {
            string postCommand;
            try
            {
                Logger.Info("Get post command for computer with id: {0}", computer.Id);
                postCommand = (string)InvokeMethod("GetPostCommand", computer.Id);
            }
            catch (Exception ex)
            {
                var errorMessage = Util.GetExceptionMessage(ex);
                Logger.Error("Failed to get post command. Error {0}", errorMessage);
                return null;
            }

            if (postCommand != null && postCommand.Length >= "ERROR: ".Length)
            {
                if (postCommand.Substring(0, "ERROR: ".Length) == "ERROR: ")
                {
                    return null;
                }
            }
            return postCommand;
        }
        #endregion

        /// <summary>
        /// Returns a new list in the order InvokeMethod tries endpoints. SortField is 5 for tcp, 9
        /// for https and 10 for http, so after a tcp success the order is tcp, https, http, and
        /// after an http or https success it is http, https, tcp; endpoints with equal SortField
        /// are shuffled by a fresh random GUID key on every call.
        /// </summary>
        private List<EndpointInformation> GetEndpoints()
        {
            var ordered = _endpoints.Select(e => e);
            if (_lastBindingType == "tcp")
            {
                ordered = ordered.OrderBy(x => x.SortField).ThenBy(x => Guid.NewGuid());
            }
            else
            {
                ordered = ordered.OrderByDescending(x => x.SortField).ThenBy(x => Guid.NewGuid());
            }

            var result = ordered.ToList();

            string lastEndpoint = _lastEndpoint;
            EndpointInformation lastEp = null;

            // Promotes the remembered endpoint to the front. With [A, B, C] and C remembered,
            // index is 2: inserting gives [C, A, B, C] and removing index 3 gives [C, A, B]. If
            // the URI is no longer listed, IndexOf(null) is -1 and nothing moves; index 0 needs no
            // move.
            if (!ReadOnly && !string.IsNullOrWhiteSpace(lastEndpoint))
            {
                try
                {
                    lastEp = result.Where(e => e.URI == lastEndpoint).FirstOrDefault();
                    var index = result.IndexOf(lastEp);
                    if (index > 0)
                    {
                        result.Insert(0, lastEp);
                        result.RemoveAt(index + 1);
                    }
                }
                catch
                {
                    // A failure during promotion forgets the remembered endpoint so later calls
                    // skip this step.
                    _lastEndpoint = string.Empty;
                }
            }

            return result;
        }


        /// <summary>
        /// Tries endpoints in GetEndpoints order until an operation call returns without throwing
        /// and returns that reply as object; callers cast it, mostly to string. A throwing call is
        /// logged at debug level, its channel aborted and, unless ReadOnly, the remembered endpoint
        /// cleared before the next endpoint is tried.
        /// </summary>
        private object InvokeMethod(string methodName, params object[] args)
        {
            object result = null;
            List<string> errors = new List<string>();

            foreach (EndpointInformation ei in GetEndpoints())
            {
                Logger.Debug("InvokeMethod() Calling method: {0} on endpoint: {1}", methodName, ei.URI);
                ISosService channel = CreateChannel(ei.BindingType, new EndpointAddress(ei.URI));

                try
                {
                    result = ReflectInvokeMethod(channel, methodName, args);
                }
                catch (Exception ex)
                {
                    var error = Util.GetExceptionMessage(ex);
                    Logger.Debug("InvokeMethod() Error calling method {0} on endpoint: {1}. {2}", methodName, ei.URI, error);
                    if (channel != null)
                    {
                        ((ICommunicationObject)channel).Abort();
                        channel = null;
                    }

                    if (!ReadOnly)
                    {
                        _lastEndpoint = String.Empty;
                    }
                    continue;
                }


                // Close runs outside the try, so an exception while closing does not move on to
                // the next endpoint and propagates to the caller.
                if (channel != null)
                {
                    ((ICommunicationObject)channel).Close();
                    channel = null;
                }

                // Updated even when ReadOnly is true, so the next call's sort direction still
                // follows the endpoint that just answered.
                _lastBindingType = ei.BindingType;
                if (!ReadOnly)
                {
                    _lastEndpoint = ei.URI;
                }

                Logger.Debug("InvokeMethod() Last working binding type: {0}", _lastBindingType);
                return result;
            }

            if (errors.Count > 0)
            {
                string message = "InvokeMethod: ";
                foreach (string error in errors)
                {
                    message = message + " " + error + " \n";
                }
                throw new Exception(message);
            }
            // Reached when every endpoint threw; callers other than GetPreCommand and
            // GetPostCommand let this exception propagate.
            throw new Exception("Unable to handle the request.");
        }

        /// <summary>
        /// Maps the binding type string to a WCF binding: "http" uses WSHttpBinding without
        /// security, "https" uses transport security with no client credential, and any other
        /// value, including "tcp", uses NetTcpBinding without security. Each binding caps received
        /// messages at 500000 bytes; a larger reply throws during the call and counts as a failed
        /// endpoint.
        /// </summary>
        private ISosService CreateChannel(string bindingType, EndpointAddress address)
        {

            Binding binding = null;
            if (bindingType == "http")
            {
                binding = new WSHttpBinding(SecurityMode.None);
                ((WSHttpBinding)binding).Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                ((WSHttpBinding)binding).MaxReceivedMessageSize = 500000;
            }
            else if (bindingType == "https")
            {
                binding = new WSHttpBinding(SecurityMode.Transport);
                ((WSHttpBinding)binding).Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                ((WSHttpBinding)binding).MaxReceivedMessageSize = 500000;
            }
            else
            {
                binding = new NetTcpBinding(SecurityMode.None);
                ((NetTcpBinding)binding).MaxReceivedMessageSize = 500000;
            }
            return ChannelFactory<ISosService>.CreateChannel(binding, address);

        }

        /// <summary>
        /// Finds a public method by name on the channel proxy's runtime type and calls it, so the
        /// argument count and types must match an ISosService operation or reflection throws
        /// MissingMethodException. Exceptions thrown by the call itself arrive wrapped in
        /// TargetInvocationException, which InvokeMethod handles like any other failure.
        /// </summary>
        private static object ReflectInvokeMethod(object objectInstance, string methodName, object[] parameters)
        {
            return objectInstance.GetType()
                .InvokeMember(methodName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.FlattenHierarchy |
                    System.Reflection.BindingFlags.InvokeMethod, null,
                    objectInstance, parameters);
        }

        public HardwareDriverData GetHardwareDrivers(Guid id)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Classifies a configured URI once at construction into a binding type and a sort rank read by
    /// GetEndpoints.
    /// </summary>
    public class EndpointInformation
    {
        private string _name;

        private string _uri;
        private string _bindingType;
        private int _sortField;

        public EndpointInformation(string name, string uri)
        {
            _name = name;
            _uri = uri;

            string bindingType = "http";
            int sortField = 10;

            

            if (uri != null)
            {
                if (uri.ToLower().StartsWith("net"))
                {
                    bindingType = "tcp";
                    sortField = 5;
                }
            else if (uri.ToLower().StartsWith("https"))
                {
                    bindingType = "https";
                    sortField = 9;
                }
            }

            _bindingType = bindingType;
            _sortField = sortField;
        }

        public string Name
        {
            get { return _name; }
        }

        public string URI
        {
            get { return _uri; }
        }

        public string BindingType
        {
            get { return _bindingType; }
        }

        public int SortField
        {
            get { return _sortField; }
        }
    }
}
