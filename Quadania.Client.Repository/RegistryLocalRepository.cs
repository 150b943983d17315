/*
 * Reads and writes the client's properties, settings, scheduled tasks, messages and endpoint list
 * as registry values, reaching every root key through the static GetGroup, which maps an integer
 * to one of the Microsoft.Win32.Registry root keys. Tasks, settings, properties and endpoints live
 * under HKEY_LOCAL_MACHINE, while messages live under HKEY_CURRENT_USER, so each user has their
 * own set. A typical method opens the root, opens or creates a subkey under one of the path
 * constants, reads or writes values, and closes what it opened in a finally block. Apart from
 * GetTeamViewId, the public methods that touch the registry catch and log exceptions instead of
 * throwing. On failure, callers get null, a default, an empty or partial list, or a silent no-op.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Ninject.Extensions.Logging;
using Microsoft.Win32;

using Quadania.Common;
using Quadania.Common.DataContract;
using Quadania.Client.Data;

namespace Quadania.Client.Repository
{
    /// <summary>
    /// Local repository for reading and writing data to registry
    /// </summary>
    public class RegistryLocalRepository : ILocalRepository
    {
        /// <summary>
        /// Paths are relative to the root key from GetGroup and end in a backslash, so appending an
        /// id, as in TASKS + task.Id, names one child key per task or message.
        /// </summary>
        const string QUADANIA = @"SOFTWARE\quadaNia\Client\";
        const string SETTINGS = @"SOFTWARE\quadaNia\Client\Settings\";
        /// <summary>
        /// Only read, by GetSetting with isPolicyEnabled set; nothing in this class writes under
        /// this path.
        /// </summary>
        const string SETTINGSPOLICY = @"SOFTWARE\Policies\quadaNia\Client\Settings\";
        const string TASKS = @"SOFTWARE\quadaNia\Client\Tasks\";
        const string MESSAGES = @"SOFTWARE\quadaNia\Client\Messages\";
        const string ENDPOINTS = @"SOFTWARE\quadaNia\Client\Endpoints\";
        /// <summary>
        /// Both paths are searched by GetTeamViewId, which tries TEAMVIEWERX64, the Wow6432Node
        /// path, before TEAMVIEWERX86.
        /// </summary>
        const string TEAMVIEWERX86 = @"SOFTWARE\TeamViewer\";
        const string TEAMVIEWERX64 = @"SOFTWARE\Wow6432Node\TeamViewer\";

        /// <summary>
        /// Receives every caught registry error; DeleteSetting logs at Info level, every other
        /// handler at Error level.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor for Repository.
        /// </summary>
        /// <param name="logger">Standard interface for logger</param>
        public RegistryLocalRepository(ILogger logger)
        {
            // Every catch block in the class calls this logger, so it is used on any registry
            // failure.
            _logger = logger;
        }

        /// <summary>
        /// Get simple property value from registry
        /// </summary>
        /// <param name="key">Name for properte to get value for</param>
        /// <returns>property value or null</returns>
        public string GetProperty(string key)
        {
            string result = null;
            // GetGroup maps 134217730 to Registry.LocalMachine, the root used by every method here
            // except the two message methods.
            RegistryKey rootKey = RegistryLocalRepository.GetGroup(134217730);
            RegistryKey subKey = null;
            try
            {
                subKey = rootKey.OpenSubKey(QUADANIA);
                if (subKey != null)
                {
                    // The as cast gives null for a value that is missing or not a string, so a
                    // DWord written by Save(string, int) under the same name reads back as null
                    // here.
                    result = subKey.GetValue(key) as string;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading from registry: " + ex.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                rootKey.Close();
            }

            return result;
        }

        /// <summary>
        /// Get simple setting property value from registry
        /// </summary>
        /// <param name="key">Name for property to get value for</param>
        /// <param name="isPolicyEnabled">This setting is handled by policy. Look first in policy</param>
        /// <returns>Setting property value or null</returns>
        public string GetSetting(string key, bool isPolicyEnabled)
        {
            // With isPolicyEnabled the policy path is read first, and any value found there is
            // returned without looking at the plain settings path. The plain value is used when
            // the flag is off or the policy path has no string under this name.
            string result = isPolicyEnabled ? GetSetting(SETTINGSPOLICY, key) : null;
            if (result != null)
            {
                return result;
            }

            return GetSetting(SETTINGS, key);
        }

        /// <summary>
        /// Get simple setting property value from registry
        /// </summary>
        /// <param name="key">Name for property to get value for</param>
        /// <returns>Setting property value or null</returns>
        public string GetSetting(string key)
        {
            // Behaves like GetSetting(key, false): the policy path is never consulted.
            return GetSetting(SETTINGS, key);
        }

        /// <summary>
        /// Get simple setting property value from registry
        /// </summary>
        /// <param name="key">Name for property to get value for</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Setting property value or null</returns>
        public int GetSetting(string key, int defaultValue)
        {
            int result = defaultValue;
            RegistryKey rootKey = RegistryLocalRepository.GetGroup(134217730);
            RegistryKey subKey = null;
            try
            {
                subKey = rootKey.OpenSubKey(SETTINGS);
                
                // The value must exist and be a DWord, otherwise defaultValue is returned. For
                // example, a DWord 30 returns 30, while a string "30" under the same name returns
                // defaultValue. Only SETTINGS is read here, never the policy path.
                if (subKey != null && subKey.GetValue(key) != null && subKey.GetValueKind(key) == RegistryValueKind.DWord)
                {
                    result = Convert.ToInt32(subKey.GetValue(key));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading from registry: " + ex.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                rootKey.Close();
            }
            return result;
        }

        /// <summary>
        /// Save simple setting value to registry
        /// </summary>
        /// <param name="key">Key name for property</param>
        /// <param name="value">Value for property</param>
        public void Save(string key, string value)
        {
            RegistryKey rootKey = RegistryLocalRepository.GetGroup(134217730);
            try
            {
                // Writes directly under the QUADANIA path, the same place GetProperty reads, not
                // under the Settings subkey.
                WriteValue(rootKey, QUADANIA, RegistryValueKind.String, key, value);
            }
            catch (Exception ex)
            {
                _logger.Error("Error writing to registry: " + ex.Message);
            }
            finally
            {
                rootKey.Close();
            }
        }
        
        /// <summary>
        /// Save simple setting value to registry
        /// </summary>
        /// <param name="key">Key name for property</param>
        /// <param name="value">Value for property</param>
        public void Save(string key, int value)
        {
            RegistryKey rootKey = RegistryLocalRepository.GetGroup(134217730);
            try
            {
                // Stored as a DWord under QUADANIA. GetProperty returns null for it because it
                // accepts strings only, and GetSetting(string, int) reads SETTINGS rather than
                // QUADANIA.
                WriteValue(rootKey, QUADANIA, RegistryValueKind.DWord, key, value);
            }
            catch (Exception ex)
            {
                _logger.Error("Error writing to registry: " + ex.Message);
            }
            finally
            {
                rootKey.Close();
            }
        }

        /// <summary>
        /// Save simple setting value to registry
        /// </summary>
        /// <param name="key">Key name for property</param>
        /// <param name="value">Value for property</param>
        public void SaveSetting(string key, string value)
        {
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            try
            {
                // Written under SETTINGS, where GetSetting(key) and the fallback step of
                // GetSetting(key, isPolicyEnabled) read it back.
                WriteValue(localMachine, SETTINGS, RegistryValueKind.String, key, value);
            }
            catch (Exception ex)
            {
                _logger.Error("Error writing to registry: " + ex.Message);
            }
            finally
            {
                localMachine.Close();
            }
        }

        /// <summary>
        /// Save simple setting value to registry
        /// </summary>
        /// <param name="key">Key name for property</param>
        /// <param name="value">Value for property</param>
        public void SaveSetting(string key, int value)
        {
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            try
            {
                // The DWord kind is what GetSetting(key, defaultValue) checks for before it
                // returns the stored number instead of its default.
                WriteValue(localMachine, SETTINGS, RegistryValueKind.DWord, key, value);
            }
            catch (Exception ex)
            {
                _logger.Error("Error writing to registry: " + ex.Message);
            }
            finally
            {
                localMachine.Close();
            }
        }

        /// <summary>
        /// Delete setting value from registry
        /// </summary>
        /// <param name="key">Key name for property</param>
        public void DeleteSetting(string key)
        {
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            RegistryKey subKey = null;
            try
            {
                // Opened writable because DeleteValue needs it. If SETTINGS is missing, subKey is
                // null and the next call throws; an absent value name also throws. Both cases end
                // in the Info log rather than an error.
                subKey = localMachine.OpenSubKey(SETTINGS, true);
                subKey.DeleteValue(key);
            }
            catch (Exception ex)
            {
                // ignore, if not present
                _logger.Info("Could not remove setting ({0}) from registry. Error: {1}", key, ex.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                localMachine.Close();
            }
        }

        /// <summary>
        /// Gets TeamViewer Id-value
        /// </summary>
        /// <returns>TeamViewer Id-value or null</returns>
        public string GetTeamViewId()
        {
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            string result = null;
            // The first path whose tree holds a ClientID value wins; the second path is searched
            // only when the first key is absent or yields nothing.
            string[] paths = { TEAMVIEWERX64, TEAMVIEWERX86 };

			foreach (string path in paths)
			{
				RegistryKey teamViewer = localMachine.OpenSubKey(path);
				if (teamViewer != null)
				{
					result = SearchForKey(teamViewer, "ClientID");
				}
				if (result != null)
				{
					break;
				}
			}

            return result;
        }

        /// <summary>
        /// Depth-first search: the key's own value is checked before any subkey, and subkeys are
        /// visited in GetSubKeyNames order, so the first match on that walk is returned. The value
        /// is turned into text with ToString, so a DWord 123456789 comes back as "123456789". The
        /// result is null when no key in the tree has that value name.
        /// </summary>
        private string SearchForKey(RegistryKey regKey, string key)
        {
            string result = null;

            // check if this key has what we are looking for
            if (regKey.GetValue(key) != null)
            {
                return regKey.GetValue(key).ToString();
            }

            // if not, drill deeper in subkeys
            foreach (string subKeyName in regKey.GetSubKeyNames())
            {
                RegistryKey subKey = regKey.OpenSubKey(subKeyName);
                string subResult = SearchForKey(subKey, key);

                // if we found a resuklt below, return it
                if (subResult != null)
                {
                    result = subResult;
                    return result;
                }
            }

            return result;
        }


        /// <summary>
        /// Save task to registry
        /// </summary>
        /// <param name="task">TaskData-object</param>
        /// <remarks>If task id exists, it updates task. Otherwise it adds task.</remarks>
        public void SaveTask(TaskData task)
        {
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            try
            {
                // Guid.ToString() gives the hyphenated "D" format, which GetTasks turns back into
                // an Id with new Guid(subTreeName).
                string subtree = TASKS + task.Id.ToString();
                // CreateSubKey opens the key if it already exists, so saving a known Id overwrites
                // its values in place, and values not written below, such as LastRun, are kept.
                localMachine.CreateSubKey(subtree);
                localMachine.Flush();

                // The reopened writable task key replaces the root in localMachine, so the finally
                // block closes the task key.
                localMachine = localMachine.OpenSubKey(subtree, true);
                // SetStringValue stores null as an empty string, so these names always exist after
                // a save and read back as "" rather than null.
                SetStringValue(localMachine, "Name", task.Name);
                SetStringValue(localMachine, "Description", task.Description);
                localMachine.SetValue("SequenceNumber", task.SequenceNumber, RegistryValueKind.DWord);
                localMachine.SetValue("FunctionType", task.FunctionType, RegistryValueKind.DWord);
                SetStringValue(localMachine, "FunctionName", task.FunctionName);
                SetStringValue(localMachine, "FunctionDescription", task.FunctionDescription);
                SetStringValue(localMachine, "ClientCommand", task.ClientCommand);
                SetStringValue(localMachine, "ClientParameter", task.ClientParameter);
                // Dates are written with DateTime.ToString(), which uses the current culture and
                // drops fractions of a second; GetTasks parses them with Convert.ToDateTime, also
                // in the current culture.
                SetStringValue(localMachine, "SchemaStartDate", task.SchemaStartDate.ToString());
                SetStringValue(localMachine, "SchemaEndDate", task.SchemaEndDate.ToString());
                localMachine.SetValue("SchemaTypeValue", task.SchemaTypeValue, RegistryValueKind.DWord);
                SetStringValue(localMachine, "NextRun", task.NextRun.ToString());
                localMachine.SetValue("StartTimeMaxOffset", task.StartTimeMaxOffset, RegistryValueKind.DWord);
                localMachine.SetValue("DaysOfMonth", task.DaysOfMonth, RegistryValueKind.DWord);
                localMachine.SetValue("DaysOfWeek", task.DaysOfWeek, RegistryValueKind.DWord);

                // Flush writes the task's values to disk before the key is closed, instead of
                // leaving that to the system's lazy write.
                localMachine.Flush();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                localMachine.Close();
            }

        }

        /// <summary>
        /// Get all tasks from registry
        /// </summary>
        /// <returns>List of TaskData objects</returns>
        public List<TaskData> GetTasks()
        {
            _logger.Debug("Begin GetTask()");
            List<TaskData> result = new List<TaskData>();
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            _logger.Debug("Opening registry key HKEY_LOCAL_MACHINE");
            RegistryKey tasks = null;
            RegistryKey oneTask = null;

            try
            {
                // A missing TASKS key is not treated as an error: the loop is skipped and an empty
                // list is returned.
                tasks = localMachine.OpenSubKey(TASKS);

                if (tasks != null)
                {
                    foreach (string subTreeName in tasks.GetSubKeyNames())
                    {
                        // The subkey of the previous pass is closed before the next is opened.
                        oneTask?.Close();
                        oneTask = tasks.OpenSubKey(subTreeName);
                        if (oneTask != null)
                        {
                            _logger.Debug("Reading values for task: " + subTreeName);
                            TaskData data = new TaskData();
                            // A subkey name that is not a GUID throws FormatException; the catch
                            // below ends the whole loop, so the returned list holds only the tasks
                            // read before that subkey.
                            data.Id = new Guid(subTreeName);
                            // Convert.ToString and Convert.ToInt32 turn a missing value (null)
                            // into "" and 0, so absent string and number fields do not throw.
                            data.Name = Convert.ToString(oneTask.GetValue("Name"));
                            data.Description = Convert.ToString(oneTask.GetValue("Description"));
                            data.SequenceNumber = Convert.ToInt32(oneTask.GetValue("SequenceNumber"));
                            data.FunctionType = Convert.ToInt32(oneTask.GetValue("FunctionType"));
                            data.FunctionName = Convert.ToString(oneTask.GetValue("FunctionName"));
                            data.FunctionDescription = Convert.ToString(oneTask.GetValue("FunctionDescription"));
                            data.ClientCommand = Convert.ToString(oneTask.GetValue("ClientCommand"));
                            data.ClientParameter = Convert.ToString(oneTask.GetValue("ClientParameter"));
                            // A missing date value gives DateTime.MinValue through
                            // Convert.ToDateTime; a string that cannot be parsed throws and ends
                            // the loop as above.
                            data.SchemaStartDate = Convert.ToDateTime(oneTask.GetValue("SchemaStartDate"));
                            data.SchemaEndDate = Convert.ToDateTime(oneTask.GetValue("SchemaEndDate"));
                            data.SchemaTypeValue = (SchemaType)Convert.ToInt32(oneTask.GetValue("SchemaTypeValue"));
                            // NextRun falls back to Globals.MaxDate and LastRun to
                            // Globals.EmptyDate when absent. SaveTask never writes LastRun, so a
                            // task reads EmptyDate until SetTaskLastRun has run for it.
                            data.NextRun = oneTask.GetValue("NextRun") != null ? Convert.ToDateTime(oneTask.GetValue("NextRun")) : Globals.MaxDate;
                            data.LastRun = oneTask.GetValue("LastRun") != null ? Convert.ToDateTime(oneTask.GetValue("LastRun")) : Globals.EmptyDate;
                            data.StartTimeMaxOffset = Convert.ToInt32(oneTask.GetValue("StartTimeMaxOffset"));
                            data.DaysOfMonth = Convert.ToInt32(oneTask.GetValue("DaysOfMonth"));
                            data.DaysOfWeek = Convert.ToInt32(oneTask.GetValue("DaysOfWeek"));
                            result.Add(data);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                // The subkey opened last is closed here; earlier ones were closed in the loop.
                if (oneTask != null)
                {
                    oneTask.Close();
                }

                if (tasks != null)
                {
                    tasks.Close();
                }

                localMachine.Close();
            }

            return result;

        }

        /// <summary>
        /// Delete task from registry
        /// </summary>
        /// <param name="taskId">Id for task</param>
        public void DeleteTask(Guid taskId)
        {
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            try
            {
                string subtree = TASKS + taskId.ToString();
                // Only an existing key is deleted, so an unknown id is a silent no-op.
                // DeleteSubKey throws if the key has child keys; task keys written by SaveTask
                // hold only values.
                if (localMachine.OpenSubKey(subtree) != null)
                {
                    localMachine.DeleteSubKey(subtree);
                    localMachine.Flush();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                localMachine.Close();
            }
        }

        /// <summary>
        /// Sets new nextrun date to task and saves it
        /// </summary>
        /// <param name="taskId">Task Id</param>
        /// <param name="nextRun">DateTime for the next time when task should be run</param>
        public void SetTaskNextRun(Guid taskId, DateTime nextRun)
        {
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            RegistryKey subKey = null;
            try
            {
                string subtree = TASKS + taskId.ToString();
                // Only an existing task is updated; for an unknown id nothing is created and
                // nothing is logged.
                subKey = localMachine.OpenSubKey(subtree, true);
                if (subKey != null)
                {
                    // Concatenating with "" calls DateTime.ToString(), the same format SaveTask
                    // uses, so GetTasks parses it the same way.
                    subKey.SetValue("NextRun", nextRun + "", RegistryValueKind.String);
                    subKey.Flush();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                localMachine.Close();
            }
        }

        /// <summary>
        /// Sets new LastRun date to task and saves it
        /// </summary>
        /// <param name="taskId">Task Id</param>
        /// <param name="lastRun">DateTime for the latest time when task was run</param>
        public void SetTaskLastRun(Guid taskId, DateTime lastRun)
        {
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            RegistryKey subKey = null;
            try
            {
                string subtree = TASKS + taskId.ToString();
                subKey = localMachine.OpenSubKey(subtree, true);
                if (subKey != null)
                {
                    // Stored as a string in the same format as NextRun; this is the only method in
                    // the class that writes LastRun.
                    subKey.SetValue("LastRun", lastRun + "", RegistryValueKind.String);
                    subKey.Flush();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                localMachine.Close();
            }
        }

        /// <summary>
        /// Save message to registry
        /// </summary>
        /// <param name="message">MessageData -object</param>
        public void SaveMessage(MessageData message)
        {
            // GetGroup maps 134217729 to Registry.CurrentUser, so messages are kept per Windows
            // user, unlike tasks and settings.
            RegistryKey localCurrentUser = RegistryLocalRepository.GetGroup(134217729);
            try
            {
                // Saving an existing message Id overwrites Title, Body and Published in place,
                // because CreateSubKey opens a key that already exists.
                string subtree = MESSAGES + message.Id.ToString();
                localCurrentUser.CreateSubKey(subtree);
                localCurrentUser.Flush();

                localCurrentUser = localCurrentUser.OpenSubKey(subtree, true);
                SetStringValue(localCurrentUser, "Title", message.Title);
                SetStringValue(localCurrentUser, "Body", message.Body);
                SetStringValue(localCurrentUser, "Published", message.Published.ToString());

                localCurrentUser.Flush();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                localCurrentUser.Close();
            }
        }

        /// <summary>
        /// Get messages from registry
        /// </summary>
        /// <returns>List of Message-objects</returns>
        public List<MessageData> GetShownMessages()
        {
            List<MessageData> result = new List<MessageData>();
            RegistryKey localCurrentUser = RegistryLocalRepository.GetGroup(134217729);
            RegistryKey messages = null;
            RegistryKey oneMessage = null;
            try
            {
                messages = localCurrentUser.OpenSubKey(MESSAGES);
                if (messages != null)
                {
                    foreach (string subTreeName in messages.GetSubKeyNames())
                    {
                        oneMessage = messages.OpenSubKey(subTreeName);
                        if (oneMessage != null)
                        {
                            MessageData data = new MessageData();
                            // As in GetTasks, a subkey name that is not a GUID throws here, and
                            // the catch ends the loop with the messages read so far.
                            data.Id = new Guid(subTreeName);
                            // Values are read with ToString on the raw object, not with Convert,
                            // so a message key without Title or Body throws NullReferenceException
                            // and likewise ends the loop.
                            data.Title = oneMessage.GetValue("Title").ToString();
                            data.Body = oneMessage.GetValue("Body").ToString();
                            data.Published = Convert.ToDateTime(oneMessage.GetValue("Published"));
                            result.Add(data);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                if (oneMessage != null)
                {
                    oneMessage.Close();
                }
                if (messages != null)
                {
                    messages.Close();
                }
                localCurrentUser.Close();
            }
            return result;
        }

        /// <summary>
        /// Gets endpoint data from registry
        /// </summary>
        /// <returns>List of EndpointInformation objects</returns>
        public List<EndpointInformation> GetEndpoints()
        {
            List<EndpointInformation> result = new List<EndpointInformation>();
            RegistryKey localMachine = RegistryLocalRepository.GetGroup(134217730);
            RegistryKey subKey = null;
            try
            {
                subKey = localMachine.OpenSubKey(ENDPOINTS);
                EndpointInformation endpoint = null;
                if(subKey != null)
                {
                    // Each value under ENDPOINTS is one endpoint: the value name becomes its name
                    // and the value's text its URL, in GetValueNames order.
                    foreach(string valueName in subKey.GetValueNames())
                    {
                        string url = subKey.GetValue(valueName).ToString();
                        // Values whose text is empty or only whitespace are skipped and produce no
                        // endpoint.
                        if(!string.IsNullOrWhiteSpace(url))
                        {
                            endpoint = new EndpointInformation(valueName, url);
                            result.Add(endpoint);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                localMachine.Close();
            }

            return result;
        }

        /// <summary>
        /// Shared reader for the public string overloads of GetSetting, where path selects SETTINGS
        /// or SETTINGSPOLICY. As in GetProperty, a missing key, a missing value or a non-string
        /// value all give null, and errors are logged, not thrown.
        /// </summary>
        private string GetSetting(string path, string key)
        {
            string result = null;
            RegistryKey rootKey = RegistryLocalRepository.GetGroup(134217730);
            RegistryKey subKey = null;
            try
            {
                subKey = rootKey.OpenSubKey(path);
                if (subKey != null)
                {
                    result = subKey.GetValue(key) as string;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading from registry: " + ex.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                rootKey.Close();
            }

            return result;

        }

        /// <summary>
        /// Creates the subkey path if it is missing, then reopens it writable, because the returned
        /// key from CreateSubKey is closed at once. Exceptions propagate to the caller, which logs them.
        /// </summary>
        private void WriteValue(RegistryKey regKey, string subKey, RegistryValueKind valType, string name, object value)
        {
            regKey.CreateSubKey(subKey).Close();
            regKey.Flush();
            regKey = regKey.OpenSubKey(subKey, true);

            // Callers pair the kind with a matching value: String with a string, DWord with an
            // int.
            regKey.SetValue(name, value, valType);

            // Flush before Close writes the value to disk at once rather than leaving it to the
            // system's lazy write.
            regKey.Flush();
            regKey.Close();
        }

        private void SetStringValue(RegistryKey regKey, string name, string value)
        {
            // Null and empty both end as an empty string value, so the name is always present
            // after a save.
            if (string.IsNullOrEmpty(value))
            {
                regKey.SetValue(name, "", RegistryValueKind.String);
            }
            else
            {
                regKey.SetValue(name, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Gets registry key for some group
        /// </summary>
        public static RegistryKey GetGroup(int group)
        {
            RegistryKey key;
            // Maps the integers 134217728 to 134217733, in order, to the six static root keys of
            // Microsoft.Win32.Registry: ClassesRoot, CurrentUser, LocalMachine, Users,
            // PerformanceData and CurrentConfig. Any other number gives null. Callers in this
            // class pass only 134217729 or 134217730.
            switch (group)
            {
                case 134217728:
                    key = Microsoft.Win32.Registry.ClassesRoot;
                    break;

                case 134217729:
                    key = Microsoft.Win32.Registry.CurrentUser;
                    break;

                case 134217730:
                    key = Microsoft.Win32.Registry.LocalMachine;
                    break;

                case 134217731:
                    key = Microsoft.Win32.Registry.Users;
                    break;

                case 134217732:
                    key = Microsoft.Win32.Registry.PerformanceData;
                    break;

                case 134217733:
                    key = Microsoft.Win32.Registry.CurrentConfig;
                    break;

                default:
                    return null;
            }

            return key;
        }

    }
}
