/*
 * Collects inventory from the local Windows machine and returns it as lists of data-contract
 * objects. Installed software comes from the registry uninstall keys; reliability metrics and
 * records, installed hotfixes and caller-supplied hardware properties come through WMI; missing
 * updates come through the Windows Update API. Each public method builds a fresh list per call and
 * shares no state beyond the injected logger and server repository. The server repository is only
 * used to report hardware queries that are skipped or fail, and the caller still receives whatever
 * was gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using Microsoft.Win32;
using Ninject.Extensions.Logging;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Common.DataContract;
using WUApiLib;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// Keeps no state between calls; each method queries the machine again and returns a new list.
    /// </summary>
    public class InventoryHandler : IInventoryHandler
    {
        #region Constants and Members

        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE whose subkeys each describe one installed product
        /// in the native registry view.
        /// </summary>
        const string UNINSTALLKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Wow6432Node counterpart where 32-bit installers register on 64-bit Windows; products
        /// found here get an (x86) suffix in GetSoftware.
        /// </summary>
        const string UNINSTALLKEY32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        private readonly IServerRepository _serverRepository;
        private readonly ILogger _logger;

        #endregion

        #region Constructor

        /// <summary>
        /// Receives its dependencies by constructor injection; the repository is used only by
        /// GetQueryResults, to report skipped or failed queries to the server.
        /// </summary>
        public InventoryHandler(IServerRepository serverRepository, ILogger logger)
        {
            _serverRepository = serverRepository;
            _logger = logger;
        }

        #endregion

        #region Software

        /// <summary>
        /// Reads both uninstall keys and sorts entries into two groups: those whose subkey name
        /// parses as a GUID, and all others. Non-GUID entries are returned first with no filtering
        /// by name. A GUID entry is appended only if no entry already in the result has the same
        /// Name, so a product listed both ways appears once, as its non-GUID entry.
        /// </summary>
        public List<InventorySoftwareData> GetSoftware()
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);

            var allData = new List<InventorySoftwareData>();
            // Used as a set of Ids already seen; the values are always null.
            var knownIds = new Dictionary<int, InventorySoftwareData>();
            var containsGuidList = new List<InventorySoftwareData>();
            var hasNoGuidList = new List<InventorySoftwareData>();
            // The native key is read before the Wow6432Node key, so when two entries have the same
            // Id, the native one is kept.
            var uninstallKeys = new[] { UNINSTALLKEY, UNINSTALLKEY32 };
            foreach (var uninstallKey in uninstallKeys)
            {
                var regKey = Registry.LocalMachine;
                // A key that does not exist yields null and is skipped, as with the Wow6432Node
                // key on 32-bit Windows.
                regKey = regKey.OpenSubKey(uninstallKey);
                if (regKey != null)
                {
                    var subKeyNames = regKey.GetSubKeyNames();
                    foreach (var subkeyName in subKeyNames)
                    {
                        var data = new InventorySoftwareData();
                        var sk1 = regKey.OpenSubKey(subkeyName);
                        var displayName = sk1.GetValue("DisplayName");
                        var parentKeyName = sk1.GetValue("ParentKeyName");
                        object productId = null;
                        object publisher = null;
                        Guid guid = Guid.Empty;
                        // Only entries with a DisplayName and without a ParentKeyName are listed;
                        // all other subkeys are ignored.
                        if (displayName != null && parentKeyName == null)
                        {
                            var displayVersion = sk1.GetValue("DisplayVersion");
                            publisher = sk1.GetValue("Publisher");
                            productId = sk1.GetValue("ProductID");
                            var urlInfoAbout = sk1.GetValue("URLInfoAbout");
                            var installSource = sk1.GetValue("InstallSource");
                            var installDate = sk1.GetValue("InstallDate");
                            data.Name = displayName.ToString();
                            // Example: Foo read from the 32-bit key becomes Foo (x86), while a
                            // name that already contains x86 is left as is.
                            if (uninstallKey == UNINSTALLKEY32 && !data.Name.Contains("x86"))
                                data.Name = string.Format("{0} (x86)", data.Name);
                            if (displayVersion != null)
                            {
                                data.Version = displayVersion.ToString();
                            }
                            if (publisher != null)
                            {
                                data.Publisher = publisher.ToString();
                            }
                            if (productId != null)
                            {
                                data.ProductId = productId.ToString();
                            }
                            if (urlInfoAbout != null)
                            {
                                data.URLInfoAbout = urlInfoAbout.ToString();
                            }
                            if (installSource != null)
                            {
                                data.InstallSource = installSource.ToString();
                            }
                            if (installDate != null)
                            {
                                DateTime dateTime;
                                // Accepts values such as 20240315 or 2024-03-15, read as UTC. If
                                // neither format matches, TryParseExact leaves dateTime as
                                // DateTime.MinValue, and that value is still stored.
                                DateTime.TryParseExact(installDate.ToString(), new[] { "yyyyMMdd", "yyyy-MM-dd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dateTime);
                                data.InstallDate = dateTime;
                            }
                            // The Id is the entry's own hash code, taken after every field is set;
                            // an entry whose Id was already seen is dropped.
                            data.Id = data.GetHashCode();
                            if (!knownIds.ContainsKey(data.Id))
                            {
                                knownIds.Add(data.Id, null);
                                // For a GUID-named subkey, the GUID replaces any ProductID value
                                // and is stored in the lowercase D format, without braces.
                                if (Guid.TryParse(subkeyName, out guid))
                                {
                                    data.ProductId = guid.ToString();
                                    containsGuidList.Add(data);
                                }
                                else
                                {
                                    hasNoGuidList.Add(data);
                                }
                            }
                        }
                    }
                }
            }
            // Non-GUID entries go in first and are never deduplicated by Name.
            allData.AddRange(hasNoGuidList);
            foreach (var sw in containsGuidList)
            {
                // The search runs over the growing result, so among GUID entries that share a
                // Name, only the first is added.
                var findIndex = allData.FindIndex(x => x.Name == sw.Name);
                if (findIndex < 0)
                    allData.Add(sw);
            }
            return allData;
        }
        #endregion

        #region Reliability
        /// <summary>
        /// Returns one data point per stability record at or after the given day; records missing
        /// the index or the time are skipped.
        /// </summary>
        public List<InventoryReliabilityMetricData> GetReliabilityMetrics(DateTime fromTime)
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);

            // WQL compares TimeGenerated against a quoted date string like '20240315', so the time
            // of day in fromTime is dropped.
            var strDate = fromTime.ToString("yyyyMMdd");
            var objSearcher = new ManagementObjectSearcher(
            "SELECT SystemStabilityIndex, TimeGenerated FROM win32_reliabilitystabilitymetrics WHERE TimeGenerated >= '" + strDate + "'");

            var allData = new List<InventoryReliabilityMetricData>();
            foreach (ManagementObject obj in objSearcher.Get())
            {
                if (obj["SystemStabilityIndex"] != null)
                {
                    // The index is parsed from its string form using the current culture.
                    var ssi = decimal.Parse(obj["SystemStabilityIndex"].ToString());
                    if (obj["TimeGenerated"] != null)
                    {
                        // TimeGenerated arrives as a WMI DMTF datetime string and is converted to
                        // a DateTime here.
                        var date = ManagementDateTimeConverter.ToDateTime(obj["TimeGenerated"].ToString());
                        var metric = new InventoryReliabilityMetricData { Value = ssi, DateTime = date };
                        allData.Add(metric);
                    }
                }
            }
            return allData;
        }

        /// <summary>
        /// Returns one text entry per reliability record at or after the given day, using the same
        /// day-level filter as GetReliabilityMetrics; records without TimeGenerated are skipped.
        /// </summary>
        public List<InventoryReliabilityDetailData> GetReliabilityDetails(DateTime fromTime)
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);

            var strDate = fromTime.ToString("yyyyMMdd");
            var objSearcherEvents = new ManagementObjectSearcher(
                "SELECT TimeGenerated, LogFile, SourceName, EventIdentifier, Message, User FROM win32_ReliabilityRecords WHERE TimeGenerated >= '" + strDate + "'");

            var allData = new List<InventoryReliabilityDetailData>();
            foreach (ManagementObject obj in objSearcherEvents.Get())
            {
                if (obj["TimeGenerated"] != null)
                {
                    var date = ManagementDateTimeConverter.ToDateTime(obj["TimeGenerated"].ToString());
                    // Builds a header line from the fields that are present, separated by a pipe,
                    // then appends the message. Example: LogFile Application, SourceName S,
                    // EventIdentifier 1000 and no User give Application | S | 1000 |  | followed
                    // by a line break and the message.
                    string logString = string.Empty;
                    if (obj["LogFile"] != null)
                    {
                        logString += obj["LogFile"].ToString() + " | ";
                    }
                    if (obj["SourceName"] != null)
                    {
                        logString += obj["SourceName"].ToString() + " | ";
                    }
                    if (obj["EventIdentifier"] != null)
                    {
                        logString += obj["EventIdentifier"].ToString() + " | ";
                    }
                    if (obj["User"] != null)
                    {
                        logString += obj["User"].ToString();
                    }
                    // The closing separator and line break are added only when at least one header
                    // field was present; otherwise LogData is just the message, or empty.
                    if (logString.Length > 0)
                    {
                        logString += " |\r\n";
                    }
                    if (obj["Message"] != null)
                    {
                        logString += obj["Message"].ToString();
                    }
                    var detail = new InventoryReliabilityDetailData { LogData = logString, DateTime = date };
                    allData.Add(detail);
                }
            }
            return allData;
        }
        #endregion

        #region Updates

        /// <summary>
        /// Lists installed hotfixes from Win32_QuickFixEngineering. Entries without a HotFixId are
        /// skipped, and a repeated HotFixId keeps only its first entry. A missing Caption,
        /// Description or Status becomes an empty string.
        /// </summary>
        public List<InventoryUpdateData> GetUpdates()
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);

            ObjectQuery query = new ObjectQuery("select * from Win32_QuickFixEngineering");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

            var allData = new List<InventoryUpdateData>();
            // Used as a set of HotFixIds already added; the values are always null.
            var set = new Dictionary<string, object>();
            foreach (ManagementObject hotFix in searcher.Get())
            {
                string caption = string.Empty;
                string descr = string.Empty;
                string stat = string.Empty;
                if (hotFix["HotFixId"] != null)
                {
                    var id = hotFix["HotFixId"].ToString();
                    if (hotFix["Caption"] != null)
                    {
                        caption = hotFix["Caption"].ToString();
                    }
                    if (hotFix["Description"] != null)
                    {
                        descr = hotFix["Description"].ToString();
                    }
                    if (hotFix["Status"] != null)
                    {
                        stat = hotFix["Status"].ToString();
                    }
                    if (!set.ContainsKey(id))
                    {
                        set.Add(id, null);
                        // Description goes to Type and Caption to Information; GetMissingUpdates
                        // fills the same fields with the classification and a link.
                        var update = new InventoryUpdateData()
                                         {
                                             HotFixId = id,
                                             Type = descr,
                                             Information = caption,
                                             Status = stat
                                         };
                        allData.Add(update);
                    }
                }
            }
            return allData;
        }

        /// <summary>
        /// Asks the Windows Update Agent for software updates that are not installed and returns
        /// one entry per update that has a KB article id. Status is always empty, Type holds the
        /// classification and Information holds a support link.
        /// </summary>
        public List<InventoryUpdateData> GetMissingUpdates()
        {
            var allData = new List<InventoryUpdateData>();

            UpdateSession session = (UpdateSession)Activator.CreateInstance(
               System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE")));
            IUpdateSearcher searcher = session.CreateUpdateSearcher();
            var searchString = "IsInstalled=0 and Type='Software'";
            _logger.Debug("Getting missing updates with searchstring: {0}", searchString);
            var updateList = searcher.Search(searchString).Updates;
            _logger.Info("Found {0} update{1} missing", updateList.Count, updateList.Count > 1 ? "s" : "");
            for (int i = 0; i < updateList.Count; i++)
            {
                // Like hotfixes without a HotFixId, an update without a KB article id is skipped.
                if (updateList[i].KBArticleIDs.Count == 0)
                {
                    continue;
                }
                string classification = string.Empty;
                // Concatenates the names of every category whose type is UpdateClassification,
                // with no separator between them.
                for (int j = 0; j < updateList[i].Categories.Count; j++)
                {
                    if (updateList[i].Categories[j].Type == "UpdateClassification")
                    {
                        classification += updateList[i].Categories[j].Name;
                    }
                }

                // Adds a KB prefix only when the title contains (KB or a space before KB past its
                // second character. Only the first KB article id is used. Example: the title
                // Security Update (KB5001234) with article id 5001234 gives KB5001234; without
                // such a mention the bare number is used.
                string kbString = updateList[i].Title.IndexOf("(KB") > 1
                                      || updateList[i].Title.IndexOf(" KB") > 1
                                      ? "KB"
                                      : "";
                var id = string.Format("{0}{1}", kbString, updateList[i].KBArticleIDs[0]);
                // Adds kbid to the support URL, using "&" when it already has a query string and
                // "/?" otherwise; a missing support URL counts as empty.
                var supportUrl = updateList[i].SupportUrl ?? string.Empty;
                var direct = string.Format("{0}{1}kbid={2}", supportUrl,
                    supportUrl.IndexOf("?") > 1 ? "&" : "/?",
                    updateList[i].KBArticleIDs[0]);
                // Keeps the support URL unchanged when it contains linkid or /kb, ignoring case,
                // past its second character; otherwise the kbid link is used. Example: an empty
                // support URL with article 5001234 gives /?kbid=5001234.
                var info = supportUrl.IndexOf("linkid", StringComparison.OrdinalIgnoreCase) > 1 || supportUrl.IndexOf("/kb", StringComparison.OrdinalIgnoreCase) > 1
                    ? supportUrl
                    : direct;

                _logger.Debug("Update missing: {0}", id);

                allData.Add(new InventoryUpdateData()
                {
                    HotFixId = id,
                    Type = classification,
                    Information = info,
                    Status = string.Empty
                });
            }
            return allData;
        }
        #endregion

        #region Hardware

        #region Utilities

        /// <summary>
        /// Runs each caller-described WMI query and flattens the results into one row per pair of
        /// result object and requested property. Index numbers the objects within one query's
        /// results from 0, and PropertyId carries the requested property's Id, so rows can be
        /// regrouped by Index and PropertyId. Queries without properties, or that throw
        /// ManagementException, are reported to the server as warnings and skipped; other
        /// exceptions propagate.
        /// </summary>
        public List<InventoryHardwareData> GetQueryResults(List<InventoryQueryWithNamespaceData> queries, Guid ComputerId)
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);

            var allData = new List<InventoryHardwareData>();

            foreach (var item in queries)
            {
                var lc = item.InventoryProperties.Count;
                if (lc == 0)
                {
                    var msg = "Inventory client hardware namespace '" + item.Class + "' does not have properties specified";
                    _logger.Info(msg);
                    _serverRepository.Log(LogLevel.Warning, msg, ComputerId);
                    continue;
                }
                // Pairs each property Id with its name so that every value row can carry the Id
                // back.
                var ids = new List<IntStringData>();
                var props = new List<string>();
                for (int i = 0; i < lc; i++)
                {
                    var p = item.InventoryProperties[i];
                    props.Add(p.Property);
                    var data = new IntStringData { Key = p.Id, Value = p.Property };
                    ids.Add(data);
                }

                // Example: properties Name and Size on Win32_DiskDrive with the condition Size > 0
                // give select Name,Size from Win32_DiskDrive where Size > 0.
                string query = "select " + string.Join(",", props) + " from " + item.Class;
                if (!string.IsNullOrEmpty(item.Condition))
                {
                    query += " where " + item.Condition;
                }

                try
                {
                    var queryObject = new ObjectQuery(query);
                    // An empty Namespace uses the searcher's default scope; otherwise the query
                    // runs in the given namespace.
                    var searcher = string.IsNullOrEmpty(item.Namespace) ? new ManagementObjectSearcher(queryObject) : new ManagementObjectSearcher(item.Namespace, query);
                    int idx = 0;
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        foreach (var prop in ids)
                        {
                            var data = new InventoryHardwareData { PropertyId = prop.Key };
                            // Names are trimmed here for the lookup, but not when the select list
                            // is built.
                            var val = prop.Value.Trim();
                            data.Index = idx;
                            if (obj[val] != null)
                            {
                                data.StringValue = obj[val].ToString();
                                var type = obj[val].GetType();
                                if (type != null)
                                {
                                    if (type.Name == "UInt16[]")
                                    {
                                        // UInt16 arrays are read as character codes with zeros
                                        // dropped; for example, {72, 105, 0} becomes Hi.
                                        data.StringValue = string.Join("", ((UInt16[])obj[val]).Where(a => a != 0).Select(Convert.ToChar));
                                    }
                                    else if (type.Name.StartsWith("UInt") || type.Name.StartsWith("Int"))
                                    {
                                        // Integer-typed values are also stored numerically;
                                        // integer arrays and UInt64 values above long range do
                                        // not parse and keep Value 0.
                                        long number;
                                        if (long.TryParse(data.StringValue, out number))
                                        {
                                            data.Value = number;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A null property still produces a row, holding an empty string,
                                // so every object has one row per requested property.
                                data.StringValue = string.Empty;
                            }
                            allData.Add(data);
                        }
                        // Index counts result objects, not rows.
                        idx++;
                    }
                }
                catch (ManagementException ex)
                {
                    // Rows added before the failure stay in allData, and the loop moves on to the
                    // next query.
                    var msg = "Inventory client hardware could not fetch '" + query + "' : " + Common.Util.GetExceptionMessage(ex);
                    _logger.Info(msg);
                    _serverRepository.Log(LogLevel.Warning, msg, ComputerId);
                }
            }
            return allData;
        }
        #endregion

        #endregion
    }
}
