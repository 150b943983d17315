using Ninject.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Quadania.Client.Data;
using Quadania.Client.Manager.Interfaces;
using Quadania.Client.Repository;
using Quadania.Client.Services;
using Quadania.Common;
using Quadania.Common.DataContract;
using Quadania.Common.WakeOnLan;
using System.Collections.Generic;
using ShutdownFlag = Quadania.Client.EShutDownTypes;


namespace Quadania.Client.Manager
{
    public class TaskWorker : BackgroundWorker, ITaskWorker
    {
        private readonly ILogger _logger;
        private readonly IServerRepository _serverRepository;
        private readonly ILocalRepository _localRepository;
        private readonly ISystemService _systemService;
        private readonly IInventoryHandler _inventoryHandler;

        public TaskData Task { get; set; }
        public Guid ComputerId { get; set; }
        public bool DoNotRestart { get; set; }
        public TaskResult Result { get; set; }

        public DateTime? LastTimeFetchedReliabilityMetrics { get; set; }

        public DateTime? LastTimeFetchedReliabilityDetails { get; set; }

        private bool _isBusy { get; set; }

        public TaskWorker(IServerRepository serverRepository, ILocalRepository localRepository, ISystemService systemService, ILogger logger, IInventoryHandler inventoryHandler)
        {
            _serverRepository = serverRepository;
            _localRepository = localRepository;
            _systemService = systemService;
            _logger = logger;
            WorkerSupportsCancellation = true;
            _inventoryHandler = inventoryHandler;
            _isBusy = false;
        }

        bool ITaskWorker.IsBusy()
        {
            return IsBusy;
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            _isBusy = true;

            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);

            if (Task == null)
                throw new ArgumentException("Task is null");
            if (ComputerId == Guid.Empty)
                throw new ArgumentException("ComputerId is not set");

            Result = new TaskResult()
            {
                TaskId = Task.Id,
                TaskName = Task.Name,
                Instant = Task.Instant,
                Success = true, PendingShutdown = false
            };

            ExecuteTask();

            _logger.Debug("TaskWorker ending");

            e.Result = Result;
            _isBusy = false;
        }

        private void ExecuteTask()
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);
            try
            {
                switch (Task.FunctionType)
                {
                    case (byte)FunctionType.Command:
                        ExecuteClientCommand(Task);
                        break;
                    case (byte)FunctionType.Shutdown:
                    case (byte)FunctionType.Restart:
                    case (byte)FunctionType.RestartToSOS:
                    case (byte)FunctionType.EnergyShutdown:
                        if (!DoNotRestart)
                        {
                            if (Task.FunctionType == (byte)FunctionType.EnergyShutdown)
                                Result.PendingShutdown = true;
                            ExecuteRestart(Task);
                        }
                        else
                        {
                            _logger.Info("Client restart/shutdown is prevented by rule.");
                            _serverRepository.Log(LogLevel.Information, "Client restart/shutdown is prevented by rule.", ComputerId);
                        }
                        break;
                    case (byte)FunctionType.Inventory:
                        ClientInventory();
                        break;
                    case (byte)FunctionType.RenameComputer:
                        RenameComputer(Task);
                        break;
                    case (byte)FunctionType.WOL:
                        SendWOL(Task);
                        break;
                    // Done by Worker.ExecuteTasks before the task is handed on; only reported here.
                    case (byte)FunctionType.Individual:
                    case (byte)FunctionType.WakeUp:
                    case (byte)FunctionType.VncStart:
                        break;
                    default:
                        throw new Exception(string.Format("Unknown function type: {0}, Task: {1}", Task.FunctionType, Task.Name));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                Result.Success = false;
                Result.Message = ex.Message;
            }
        }

        private void ExportBitlockerNumericalPassword()
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);
            string quadaniapath = Settings.GetQuadaNiaPath();
            if (Directory.Exists(quadaniapath))
            {
                string numericalPassword;
                try
                {
                    numericalPassword = _systemService.GetSystemDriveBitLockerNumericalPassword();
                }
                catch(Exception ex)
                {
                    _logger.Warn("NumericalPassword for bitlocker could not be retrieved. " + ex.Message);
                    numericalPassword = string.Empty;
                }
                
                if (numericalPassword.Length > 0)
                {
                    try
                    {
                        File.WriteAllText(quadaniapath + "\\Bitlocker.txt", numericalPassword);
                    }
                    catch(Exception ex)
                    {
                        _logger.Error("NumericalPassword for bitlocker could not be written. " + ex.Message);
                    }
                    
                }
            }
        }

        private void SendWOL(TaskData task)
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);
            ClientWOLSettingsData wolsettings = _serverRepository.GetWolSettings(task.ClientParameter);
            try
            {
                ReturnObject results = SendWakeOnLan.Directed(wolsettings.MACAddress, wolsettings.Port, null, wolsettings.Name, wolsettings.IPAddress, wolsettings.Subnet, wolsettings.Id.ToString());
                if (results.HasError)
                {
                    _logger.Error("Directed WOL failed for: {0} Error: {1}", wolsettings.Name, results.DebugMessage);
                    Result.Success = false;
                    Result.Message = results.DebugMessage;
                }
                else
                {
                    _logger.Debug("WOL sent to: {0} Result: {1}", wolsettings.Name, results.DebugMessage);  
                    Result.Message = results.ReturnMessage;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("ExecuteWOLTask() failed for task: {0} Error: {1}", task.Name, Util.GetExceptionMessage(ex));
                Result.Success = false;
                Result.Message = Util.GetExceptionMessage(ex);
            }
        }

        private void RenameComputer(TaskData task)
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);
            //Küll már átneveztük
            if (String.Equals(Environment.MachineName.Trim(), task.ClientParameter.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug("Computer has correct name. {0}", task.ClientParameter);
                return;
            }

            if (ComputerSystem.Rename(task.ClientParameter))
            {
                string msg = "Computer has been renamed to " + task.ClientParameter;
                _logger.Info(msg);
                _serverRepository.Log(LogLevel.Information, msg, ComputerId);
                //Task sikeres volt, futás után restartot csinálunk.
                CreateRestartTask(task.Name);
            }
            else
            {
                string msg = "Failed to rename computer!";
                _logger.Error(msg);
                _serverRepository.Log(LogLevel.Error, msg, ComputerId);
                CreateRestartTask("Try " + task.Name.ToLower());
                // The restart's result does not make the failed rename a success.
                Result.Success = false;
                Result.Message = msg;
            }
        }

        private void CreateRestartTask(string restartMessage)
        {
            TaskData task = new TaskData()
            {
                Name = restartMessage,
                FunctionType = (int)FunctionType.Restart
            };
            ExecuteRestart(task);
        }

        private void ClientInventory()
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);
            bool inventorymissingupdates = true;
            string setting = _localRepository.GetSetting("InventoryMissingUpdates", true);
            if (!string.IsNullOrEmpty(setting))
            {
                if (String.Equals(setting, "disable", StringComparison.OrdinalIgnoreCase))
                {
                    inventorymissingupdates = false;
                }
            }

            string msg = "Client inventory started";
            _logger.Info(msg);
            _serverRepository.Log(LogLevel.Information, msg, ComputerId);

            #region Reliability Metrics
            try
            {
                DateTime startTime = (LastTimeFetchedReliabilityMetrics ?? DateTime.Now.AddDays(-30));

                List<InventoryReliabilityMetricData> reliabilityMetrics = _inventoryHandler.GetReliabilityMetrics(startTime);
                foreach (InventoryReliabilityMetricData data in reliabilityMetrics)
                    data.ComputerId = ComputerId;

                if (LastTimeFetchedReliabilityMetrics != null)
                    _serverRepository.ReportReliabilityMetricsInventory(ComputerId, reliabilityMetrics);
                else
                    _serverRepository.ReportInitialReliabilityMetricsInventory(ComputerId, reliabilityMetrics);

                LastTimeFetchedReliabilityMetrics = DateTime.Now;

            }
            catch (Exception ex)
            {
                msg = "Inventory client reliability metrics failed with the following error: " + Util.GetExceptionMessage(ex);
                _logger.Info(msg);
                _serverRepository.Log(LogLevel.Information, msg, ComputerId);
            }
            #endregion


            #region Reliability records
            try
            {
                DateTime startTime = (LastTimeFetchedReliabilityDetails ?? DateTime.Now.AddDays(-30));
                List<InventoryReliabilityDetailData> reliabilityRecords = _inventoryHandler.GetReliabilityDetails(startTime);
                foreach (InventoryReliabilityDetailData data in reliabilityRecords)
                    data.ComputerId = ComputerId;

                if (LastTimeFetchedReliabilityDetails != null)
                    _serverRepository.ReportReliabilityDetailsInventory(ComputerId, reliabilityRecords);
                else
                    _serverRepository.ReportInitialReliabilityDetailsInventory(ComputerId, reliabilityRecords);

                LastTimeFetchedReliabilityDetails = DateTime.Now;

            }
            catch (Exception ex)
            {
                msg = "Inventory client reliability details failed with the following error: " + Util.GetExceptionMessage(ex);
                _logger.Info(msg);
                _serverRepository.Log(LogLevel.Information, msg, ComputerId);
            }

            #endregion


            #region Hardware
            try
            {
                List<InventoryQueryWithNamespaceData> queries = _serverRepository.GetInventoryQueriesWithNamespace(ComputerId);
                List<InventoryHardwareData> queryResults = _inventoryHandler.GetQueryResults(queries, ComputerId);
                _serverRepository.ReportHardwareInventory(ComputerId, queryResults);
            }
            catch (Exception ex)
            {
                msg = "Inventory client hardware failed with the following error: " + Util.GetExceptionMessage(ex);
                _logger.Info(msg);
                _serverRepository.Log(LogLevel.Information, msg, ComputerId);
            }
            #endregion

            #region Software

            try
            {
                List<InventorySoftwareData> software = _inventoryHandler.GetSoftware();
                _serverRepository.ReportSoftwareInventory(ComputerId, software);
            }
            catch (Exception ex)
            {
                msg = "Inventory client software failed with the following error: " + Util.GetExceptionMessage(ex);
                _logger.Info(msg);
                _serverRepository.Log(LogLevel.Information, msg, ComputerId);
            }
            #endregion

            #region Updates
            try
            {
                List<InventoryUpdateData> updates = _inventoryHandler.GetUpdates();
                _serverRepository.ReportUpdateInventory(ComputerId, updates);       
            }
            catch(Exception ex)
            {
                msg = "Inventory client updates (fixes) failed with the following error: " + Util.GetExceptionMessage(ex);
                _logger.Info(msg);
                _serverRepository.Log(LogLevel.Information, msg, ComputerId);
            }
            #endregion

            #region Missing Updates
            try
            {
                if (inventorymissingupdates)
                {
                    List<InventoryUpdateData> missingupdates = _inventoryHandler.GetMissingUpdates();
                    _serverRepository.ReportUpdateMissing(ComputerId, missingupdates);
                }
                else
                {
                    _logger.Info("Inventory missing updates has been disabled");
                }
            }
            catch (Exception ex)
            {
                msg = "Inventory client missing updates failed with the following error: " + Util.GetExceptionMessage(ex);
                _logger.Info(msg);
                _serverRepository.Log(LogLevel.Information, msg, ComputerId);
            }
            #endregion

            msg = "Client inventory ended";
            _logger.Info(msg);
            _serverRepository.Log(LogLevel.Information, msg, ComputerId);
        }

        private void ExecuteClientCommand(TaskData task)
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);
            int exitCode = 0;
            string arguments = "";
            bool runInSession = false;
            string message = "";

            message = "Executing command in task: " + task.Name;
            _logger.Info(message);
            _serverRepository.Log(LogLevel.Information, message, ComputerId);

            //check parameters
            if (!String.IsNullOrEmpty(task.ClientParameter))
            {
                arguments = task.ClientParameter;
                int index = arguments.ToUpper().IndexOf("/QUADANIASHOW");
                if (index > -1)
                {
                    arguments = arguments.Substring(0, index); // cut it out
                    runInSession = true;
                }
                arguments = Regex.Replace(arguments, "\\%\\w+\\%", ExpandVariable);
            }

            string filename = "\"" + Environment.ExpandEnvironmentVariables(@"%comspec%") + "\"";

            // expand %-variables and quote
            string clientcommand = task.ClientCommand;
            clientcommand = Regex.Replace(clientcommand, "\\%\\w+\\%", ExpandVariable);

            if (!task.ClientCommand.StartsWith("\""))
            {
                clientcommand = "\"" + clientcommand;
            }
            if (!task.ClientCommand.EndsWith("\""))
            {
                clientcommand = clientcommand + "\"";
            }

            string commandString = "/C " + clientcommand + " " + arguments;

            _logger.Debug("Command string: " + commandString);
            exitCode = _systemService.RunApplication(filename, commandString, null, runInSession, true, 3 * 3600 * 1000);
            if (exitCode == 0)
            {
                message = "Command in task: " + task.Name + " executed successfully.";
                _logger.Info(message);
                _serverRepository.Log(LogLevel.Information, message, ComputerId);
            }
            else
            {
                message = string.Format("Command in task: {0} executed with errorcode: {1}.", task.Name, exitCode);
                _logger.Warn(message);
                _serverRepository.Log(LogLevel.Warning, message, ComputerId);
            }
        }

        private void ExecuteRestart(TaskData task)
        {
            _logger.Debug("Executing method: {0}", MethodInfo.GetCurrentMethod().Name);
            string message = "";
            bool failed = false;

            switch (task.FunctionType)
            {
                case (byte)FunctionType.Shutdown:
                    message = "Initiating shutdown task: " + task.Name;
                    _logger.Info(message);
                    _serverRepository.Log(LogLevel.Information, message, ComputerId);

                    //shutdown the operating system
                    if (!_systemService.ShutdownSystem((uint)ShutdownFlag.Shutdown | (uint)ShutdownFlag.ForceIfHung))
                    {
                        message = "Failed to finalize shutdown task: " + task.Name;
                        failed = true;
                    }
                    break;

                case (byte)FunctionType.Restart:
                    message = "Initiating restart task: " + task.Name;
                    _logger.Info(message);
                    _serverRepository.Log(LogLevel.Information, message, ComputerId);

                    _logger.Info("Disabling bitlocker");
                    if (!_systemService.DisableSystemDriveBitLocker(1))
                    {
                        _logger.Info("Could not disable bitlocker");
                    }

                    //switch boot option to normal 
                    _systemService.ChangeBootoption(1);

                    //wait a few seconds to let the service zip the manager's log.
                    Thread.Sleep(10000);

                    //restart the operating system
                    if (!_systemService.ShutdownSystem((uint)ShutdownFlag.Reboot | (uint)ShutdownFlag.ForceIfHung))
                    {
                        message = "Failed to finalize restart task: " + task.Name;
                        failed = true;
                    }
                    break;

                case (byte)FunctionType.RestartToSOS:
                    message = "Initiating restart to SOS task: " + task.Name;
                    _logger.Info(message);
                    _serverRepository.Log(LogLevel.Information, message, ComputerId);

                    _logger.Info("Disabling bitlocker");
                    if (!_systemService.DisableSystemDriveBitLocker(1))
                    {
                        _logger.Info("Could not disable bitlocker");
                    }

                    string systemDrive = Settings.GetSystemDrive();
                    if (systemDrive.Length > 0)
                    {
                        int encryptionmethod = _systemService.GetVolumeEncryptionMethod(systemDrive);
                        byte assignment = _serverRepository.GetComputerAssignment(ComputerId);
                        if( ( assignment == (byte)ComputerAssignment.Encryption || assignment == (byte)ComputerAssignment.Diagnostic ) && encryptionmethod >= (byte)EncryptionMethod.AES_128_diffuser)
                        {
                            _logger.Info("Export bitlocker and set SOS to encrypt OS volume");
                            ExportBitlockerNumericalPassword();
                        }
                        else
                        {
                            _logger.Info(string.Format("No encryption of OS volume will be done. Assignment: {0} EncryptionMethod: {1}", assignment, encryptionmethod));
                        }
                    }
                    //switch boot option to reset
                    _systemService.ChangeBootoption(2);

                    //wait a few seconds to let the service zip the manager's log.
                    Thread.Sleep(10000);

                    //restart the operating system
                    if (!_systemService.ShutdownSystem((uint)ShutdownFlag.Reboot | (uint)ShutdownFlag.ForceIfHung))
                    {
                        message = "Failed to finalize restart to SOS task: " + task.Name;
                        failed = true;
                    }
                    break;

                case (byte)FunctionType.EnergyShutdown:
                    message = "Initiating energy shutdown task: " + task.Name;
                    _logger.Info(message);
                    _serverRepository.Log(LogLevel.Information, message, ComputerId);

                    //chech if user is logged in.
                    UserInformation userInformation = _systemService.GetLoggedInUser();
                    if (userInformation != null)
                    {
                        message = string.Format("User is logged on: {0} (Logon Time: {1})", userInformation.UserName, userInformation.LogonTime);
                        _logger.Info(message);
                        _serverRepository.Log(LogLevel.Information, message, ComputerId);

                        //save setting, check at job setup if some user is logged in
                        _localRepository.SaveSetting("EnergyShutdown", "True");
                    }
                    else
                    {
                        //No one is logged in, shutdown now.
                        //shutdown the operating system
                        if (!_systemService.ShutdownSystem((uint)ShutdownFlag.Shutdown | (uint)ShutdownFlag.ForceIfHung))
                        {
                            message = "Failed to finalize energy shutdown task: " + task.Name;
                            failed = true;
                        }
                    }
                    break;

                case (byte)FunctionType.LockMachine:
                    break;
            }

            if (failed)
            {
                _logger.Error(message);
                _serverRepository.Log(LogLevel.Error, message, ComputerId);
                Result.Success = false;
            }
            else
            {
                switch (task.FunctionType)
                {
                    case (byte)FunctionType.Shutdown:
                        message = "Shutdown was successful";
                        break;
                    case (byte)FunctionType.EnergyShutdown:
                        message = "Energy shutdown was initalized successful";
                        break;
                    default:
                        message = "Restart was successful";
                        break;
                }

                Result.Success = true;
            }

            Result.Message = message;
        }

        private string ExpandVariable(Match m)
        {
            string expandedVariable = "";
            try
            {
                expandedVariable = Environment.ExpandEnvironmentVariables(m.ToString());
            }
            catch
            { }

            return expandedVariable;
        }

        event RunWorkerCompletedEventHandler ITaskWorker.RunWorkerCompleted
        {
            add => this.RunWorkerCompleted += value;
            remove => this.RunWorkerCompleted -= value;
        }

        void ITaskWorker.RunWorkerAsync()
        {
            base.RunWorkerAsync();
        }
    }
}
