/*
 * Builds and refreshes the information panel's view model: machine identity, scheduled tasks,
 * disk, memory and CPU load, plus commands that open system tools, run configured extra programs
 * or start a support mail. Build gathers the static values once and wires the commands, and
 * UpdateValues is then called repeatedly on a background task to refresh IP address, task list and
 * resource bars on the same model. The processor counter is created once in the constructor and
 * shared across updates. ContactSupport can capture a screenshot through TakeScreenshot, which
 * hides and restores the main window through published messages.
 */
using Ninject;
using PubSub.Extension;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using Quadania.Client.NewTray.Extentions;
using Quadania.Client.NewTray.Helpers;
using Quadania.Client.NewTray.Interfaces.Helpers;
using Quadania.Client.NewTray.Interfaces.ModelBuilder;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Messages;
using Quadania.Client.NewTray.Models;
using Quadania.Client.NewTray.Resources;
using Quadania.Client.NewTray.ViewModel;
using Quadania.Client.Repository;
using Quadania.Client.Services;
using Quadania.Common;
using Quadania.Common.DataContract;
using Environment = System.Environment;
using TaskData = Quadania.Client.NewTray.Models.TaskData;

namespace Quadania.Client.NewTray.ModelBuilder
{
    public class InformationViewModelBuilder : IInformationViewModelBuilder
    {
        private readonly IDialogHelper _dialogHelper;
        private readonly ILocalRepository _localRepository;
        private readonly ISystemService _systemService;
        private readonly PerformanceCounter _cpuCounter;
        private readonly ISettingsHelper _settingsHelper;
        /// <summary>
        /// Reported in place of the IP address when the system service returns no configuration or
        /// no address.
        /// </summary>
        private const string IpNotFound = "0.0.0.0";

        public InformationViewModelBuilder(ISystemService systemService, ILocalRepository localRepository, IDialogHelper dialogHelper, ISettingsHelper settingsHelper)
        {
            _systemService = systemService;
            _localRepository = localRepository;
            // A single counter is kept for the builder's lifetime because NextValue measures load
            // since its previous call, so repeated UpdateValues calls give successive readings.
            _cpuCounter = new PerformanceCounter();
            try
            {
                _cpuCounter.CategoryName = "Processor";
                _cpuCounter.CounterName = "% Processor Time";
                _cpuCounter.InstanceName = "_Total";
            }
            catch {}
            _dialogHelper = dialogHelper;
            _settingsHelper = settingsHelper;
        }

        /// <summary>
        /// Reads the static system values and settings once; the resource bars stay unset until
        /// UpdateValues runs.
        /// </summary>
        public IInformationViewModel Build()
        {
            var model = new InformationViewModel
            {
                Computername = _systemService.GetComputerName(),
                Username = _systemService.GetCurrentProcessUser(),
                Operatingsystem = _systemService.GetOperatingsystemEdition(),
                IpAdress = GetIpAddress(),
                ClientVersion = GetRunningVersion().ToString(),
                Tasks = GetTaskList(),
                MailAddress = _settingsHelper.GetSupportEmailAdress(),
                ButtonExtra1Text = _settingsHelper.GetButton1Text(),
                ButtonExtra2Text = _settingsHelper.GetButton2Text(),
                CommandPromptCommand = new DelegateCommand(CommandPrompt()),
                ContactSupportCommand = new DelegateCommand(ContactSupport()),
                ReliabilityHistoryCommand = new DelegateCommand(ReliabilityHistory()),
            };

            // An extra button gets a command only when its configured text is non-blank, so an
            // unlabelled button has no command.
            if (!string.IsNullOrWhiteSpace(model.ButtonExtra1Text))
            {
                model.ExtraButton1Command = new DelegateCommand(ExtraButton(_settingsHelper.GetButton1Command()));
            }

            if (!string.IsNullOrWhiteSpace(model.ButtonExtra2Text))
            {
                model.ExtraButton2Command = new DelegateCommand(ExtraButton(_settingsHelper.GetButton2Command()));
            }

            return model;
        }

        /// <summary>
        /// Falls back to IpNotFound when either the configuration or its address is null.
        /// </summary>
        private string GetIpAddress() => _systemService.GetIPConfiguration()?.IpAddress ?? IpNotFound;

        /// <summary>
        /// Returns a thread-pool task doing the refresh, or null instead of a task when no system
        /// service was injected, so callers must handle a null return.
        /// </summary>
        public System.Threading.Tasks.Task UpdateValues(IInformationViewModel model, bool updateTaskList)
        {
            if (_systemService != null)
            {
                return System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        if (updateTaskList)
                        {
                            var tasks = GetTaskList().ToList();
                            // The task list is replaced only when its contents differ, so the
                            // bound collection keeps its instance when nothing changed.
                            if (EnumerableHelper.ListHasChanged(model.Tasks, tasks))
                            {
                                model.Tasks = tasks;
                            }
                        }

                        model.IpAdress = GetIpAddress();

                        var drive = _systemService.GetDriveInformation("C");
                        var memoryInfo = _systemService.GetMemoryInformation();
                        // The first NextValue on a new counter returns 0, so the first refresh
                        // shows 0 % CPU.
                        var cpuvalue = _cpuCounter.NextValue();

                        model.Reliability = _systemService.GetReliabilityInformation();
                        var disk_total_freespace = drive.TotalFreeSpace;
                        var disk_total_size = drive.TotalSize;

                        model.DiskdriveText = string.Format(LocalizedText.DiskDriveInformation, Util.ConvertByteToGigabyte(disk_total_freespace).ToString("0.##"), Util.ConvertByteToGigabyte(disk_total_size).ToString("0"));
                        // Used share as a percentage, e.g. size 500 GB and 100 GB free gives
                        // 400/500 × 100 = 80.
                        model.DiskDriveBarValue = (int)(((float)(disk_total_size - disk_total_freespace) / disk_total_size) * 100);
                        model.DiskDriveBarForeColor = GetStatusColor(disk_total_freespace, disk_total_size);

                        var physical_memory_available = (long)memoryInfo.AvailablePhysical;
                        var physical_memory_total = (long)memoryInfo.TotalPhysical;

                        model.MemoryText = string.Format(LocalizedText.MemoryInformation, Util.ConvertByteToMegabyte(physical_memory_available).ToString("0"), Util.ConvertByteToMegabyte(physical_memory_total).ToString("0"));
                        model.MemoryBarValue = (int)(((float)(physical_memory_total - physical_memory_available) / physical_memory_total) * 100);
                        model.MemoryBarForeColor = GetStatusColor(physical_memory_available, physical_memory_total);

                        model.CPUText = $"{cpuvalue.ToString("0")} %";
                        model.CPUBarValue = Convert.ToInt32(cpuvalue);
                        // CPU load is turned into an available-versus-total pair so GetStatusColor
                        // can be reused, e.g. 85 % load gives available 15 of 100, a used share of
                        // 0.85 and "Orange".
                        model.CPUBarForeColor = GetStatusColor((long)(100 - cpuvalue), 100);

                        // Reached only when every step above succeeded; any exception ends the
                        // refresh silently, leaving earlier values and the loading flag as they
                        // were.
                        model.IsSystemInfoLoading = false;
                    }
                    catch { }

                });
            }

            return null;
        }

        [Conditional("DEBUG")]
        private void AddDebugValues(List<TaskData> tasks)
        {

        }

        private Action ReliabilityHistory()
        {
            return () =>
            {
                // Starts perfmon from the Windows system directory with the /rel switch, which
                // opens the reliability history view.
                var perfmonPath = $"{Environment.SystemDirectory}\\perfmon.exe";
                _systemService.RunApplication(perfmonPath, "/rel", "", false, false, 1000);
            };
        }

        private Action CommandPrompt()
        {
            return () =>
            {
                var process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                // /K keeps the console open after running "cd\", so it starts at the root of the
                // current drive.
                process.StartInfo.Arguments = "/K cd\\";
                process.Start();
            };
        }

        private Action ContactSupport()
        {
            return () =>
            {
                var ipAddress = GetIpAddress();

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // When screenshots are enabled the mail is written as an .eml file with the image
                // attached and opened by its default handler; otherwise a mailto link without
                // attachment is used.
                if (_settingsHelper.AttachScreenshotToSupportMail())
                {
                    // Runs four times (i = 1 to 4), leaving four empty lines above the system
                    // details for the user's own text.
                    for (int i = 1; i < 5; i++)
                    {
                        sb.AppendLine();
                    }

                    sb.AppendLine(LocalizedText.Username + ": " + _systemService.GetCurrentProcessUser());
                    sb.AppendLine(LocalizedText.ComputerName + ": " + _systemService.GetComputerName());
                    sb.AppendLine(LocalizedText.IPAddress + ": " + ipAddress);
                    sb.AppendLine(LocalizedText.OperatingSystem + ": " + _systemService.GetOperatingsystemEdition());
                    sb.AppendLine(LocalizedText.ClientVersion + ": " + System.Windows.Forms.Application.ProductVersion);

                    System.Net.Mail.MailMessage msgMail = new System.Net.Mail.MailMessage("Not@Used.com", _settingsHelper.GetSupportEmailAdress())
                    {
                        Subject = LocalizedText.buttonContactSupport,
                        IsBodyHtml = false,
                        Body = sb.ToString(),
                    };

                    string screenShotPath = TakeScreenshot();
                    msgMail.Attachments.Add(new System.Net.Mail.Attachment(screenShotPath));

                    string filename = System.IO.Path.GetTempPath() + System.Guid.NewGuid().ToString() + ".eml";
                    msgMail.Save(filename, true, true);

                    // Disposing the message releases the attachment's hold on the screenshot file
                    // before it is deleted below.
                    msgMail.Dispose();

                    System.Diagnostics.Process.Start(filename);

                    System.IO.File.Delete(screenShotPath);
                    // The .eml file is kept for 60 seconds after being opened so the mail program
                    // can read it, then deleted on a background continuation.
                    System.Threading.Tasks.Task.Delay(60000).ContinueWith(_ =>
                    {
                        System.IO.File.Delete(filename);
                    });

                    return;
                }

                // Same four leading blank lines as the screenshot path.
                for (int i = 1; i < 5; i++)
                {
                    sb.AppendLine();
                }

                sb.Append(LocalizedText.Username + ": " + _systemService.GetCurrentProcessUser() + Globals.Newline);
                sb.Append(LocalizedText.ComputerName + ": " + _systemService.GetComputerName() + Globals.Newline);
                sb.Append(LocalizedText.IPAddress + ": " + ipAddress + Globals.Newline);
                sb.Append(LocalizedText.OperatingSystem + ": " + _systemService.GetOperatingsystemEdition() + Globals.Newline);
                sb.Append(LocalizedText.ClientVersion + ": " + System.Windows.Forms.Application.ProductVersion + Globals.Newline);

                var process = new Process();
                process.StartInfo.FileName = string.Format("mailto:{0}?subject={1}&body={2}", _settingsHelper.GetSupportEmailAdress(), LocalizedText.buttonContactSupport, sb);
                process.Start();
            };
        }

        /// <summary>
        /// Captures all monitors into a uniquely named JPEG in the temp folder and returns its
        /// path; the caller deletes the file.
        /// </summary>
        private string TakeScreenshot()
        {
            // The virtual screen spans every monitor, and its left or top can be negative when a
            // monitor lies left of or above the primary one.
            var left = System.Windows.Forms.SystemInformation.VirtualScreen.Left;
            var top = System.Windows.Forms.SystemInformation.VirtualScreen.Top;
            var width = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
            var height = System.Windows.Forms.SystemInformation.VirtualScreen.Height;

            // The main window is hidden before capture so it does not appear in the image, and
            // restored once the image is saved.
            this.Publish(ToggleMainWindow.Hide);

            var filename = System.IO.Path.GetTempPath() + System.Guid.NewGuid().ToString() + ".jpg";

            using (var bitmap = new System.Drawing.Bitmap(width, height))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(left, top, 0, 0, bitmap.Size);
                }
            
                bitmap.Save(filename, System.Drawing.Imaging.ImageFormat.Jpeg);
            }

            this.Publish(ToggleMainWindow.Restore);

            return filename;
        }

        /// <summary>
        /// The configured command string is used directly as the process file name; if starting it
        /// throws, a localized error dialog is shown instead.
        /// </summary>
        private Action ExtraButton(string command)
        {
            return () =>
            {
                var process = new Process();
                try
                {
                    process.StartInfo.FileName = command;
                    process.Start();
                }
                catch (Exception ex)
                {
                    _dialogHelper.ShowDialog(LocalizedText.Error, LocalizedText.ExecutionFailed);
                }
            };
        }

        private System.Version GetRunningVersion()
        {
            try
            {
                // Works only for a ClickOnce-deployed application; otherwise CurrentDeployment
                // throws and the executing assembly's version is used.
                return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
            }
            catch (Exception)
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Maps the used share to a bar colour: above 0.9 "Red", above 0.8 "Orange", otherwise
        /// "Green"; e.g. 95 of 100 used passes both checks and the later one leaves "Red".
        /// </summary>
        private string GetStatusColor(long available, long total)
        {
            float usedShare = ((float)(total - available) / total);
            string color = "Green";
            if (usedShare > 0.8)
            {
                color = "Orange";
            }

            if (usedShare > 0.9)
            {
                color = "Red";
            }

            return color;
        }

        /// <summary>
        /// Maps repository tasks to display rows, showing "-" for a run date equal to either the
        /// empty or the maximum sentinel date; the result is materialized into a list.
        /// </summary>
        private IEnumerable<TaskData> GetTaskList()
        {
            return
                _localRepository.GetTasks()
                    .Select(
                        task =>
                            new TaskData()
                            {
                                Name = task.Name,
                                LastRun = task.LastRun == Globals.EmptyDate || task.LastRun == Globals.MaxDate ? "-" : task.LastRun.ToString(),
                                NextRun = task.NextRun == Globals.EmptyDate || task.NextRun == Globals.MaxDate ? "-" : task.NextRun.ToString(),
                            })
                    .ToList();
        }
    }
}
