/*
 * Runs one provisioning pass from a full-screen status form. After the form is shown it waits
 * briefly for a debug key, then a timer tick runs Init, Work and Finish in turn on the UI thread.
 * Init gathers the UUID, IP configuration and the server's computer record; Work picks a path by
 * the record's Assignment (boot back to the main system, Autopilot file setup, partition and apply
 * images, or capture an image); Finish runs the post command or shows the error, then exits. Later
 * steps read private fields filled by earlier ones, so their order matters. SetStatus carries
 * every message to screen, log and, once a record with an Id exists, the server.
 */
using Ninject.Extensions.Logging;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Threading;

using Quadania.Client.Data;
using Quadania.Client.Services;
using Quadania.Common;
using Quadania.Common.DataContract;
using Quadania.Sos.Exceptions;
using Quadania.Sos.Repository;
using Quadania.Sos.Properties;
using Quadania.Client.Manager;

namespace Quadania.Sos
{
    /// <summary>
    /// Support operativsystem
    /// </summary>
    public partial class MainForm : Form
    {
        #region Fields

        /// <summary>
        /// Set once from the constructor's injected dependencies and then used by every step; the
        /// forms and data fields below are filled in during the run.
        /// </summary>
        private IServerRepository _serverRepository;
        private ISystemService _systemService;
        private IFileHandler _fileHandler;
        private DistributionPointData _distributionPointData;
        private FormComputer _computerForm;
        private FormSignIn _signInForm;
        private IpConfiguration _ipConfiguration;
        private ComputerData _computerInformation;
        private FormDebug _debugForm;
        /// <summary>
        /// GetDistributionPoint sets this to "SMB" when the distribution point has a share and to
        /// "HTTP" otherwise. While it is still empty, DistributionPointIsSMB is false.
        /// </summary>
        private string _dpType = string.Empty;
        private string _macAddress = string.Empty;
        private Guid _uuid = Guid.Empty;
        private bool _isUEFI;
        /// <summary>
        /// Stays 32 unless Init finds a 64-bit process. It is only shown in the debug form and
        /// drives no branch.
        /// </summary>
        private int _architecture = 32;
        private bool _debugMode;
        private bool _debugPossible;
        /// <summary>
        /// Wait flag for the computer form. IdentifyComputer sets it, Init polls it, and the form's
        /// FormClosed handler clears it to let Init continue.
        /// </summary>
        private bool _setComputerName;
        private string _preCommand;
        private string _postCommand;
        /// <summary>
        /// Read from the IgnoreSMBFailes app setting in Work. When true, an OS-only assignment may
        /// continue after the share cannot be mapped or the image is not on it.
        /// </summary>
        private bool _ignoreSMBFails;
        private System.Windows.Forms.Timer _timer;
        private string _onlineDrivers = string.Empty;
        private string _offlineDrivers = string.Empty;
        private HardwareDriverData _hardwareDrivers;
        /// <summary>
        /// Platform settings text from the server. It is written as the Autopilot JSON file or as
        /// the unattended file, depending on which branch Work takes.
        /// </summary>
        private string _platformSettings;
        private PlatformTypeData _platformTypeData;

        private readonly ILogger _logger;

        private const string DRIVELETTER = "Z";
        private const string DISKPARTFILE = "diskpart.ini";
        private const string COMMANDFILE = "part.cmd";
        private const string BACKGROUNDIMAGE = "quadania.png";
        /// <summary>
        /// These drive constants are lowercase with a colon, and string.Replace is case-sensitive.
        /// Callers therefore lowercase the path first or call ToUpper on the constant so the
        /// letters match.
        /// </summary>
        private const string NETWORKDRIVELETTER = "z:";
        private const string SERIVCEOSDRIVELETTER = "s:";
        private const string UEFIDRIVELETTER = "y:";
        private const string OSDRIVELETTER = "c:";
        private const string RAMDRIVEDRIVELETTER = "x:";
        private const string SYSTEMROOT = @"C:\Windows";
        private const string BCDPATH = @"S:\BOOT\BCD";
        private const string BCDPATHUEFI = @"Y:\EFI\Microsoft\Boot\BCD";
        /// <summary>
        /// CaptureImage imports MAINPATH on BIOS machines and MAINPATHUEFI on UEFI machines.
        /// HandleNoSOSActionAssignments imports MAINPATHUEFI with s: swapped for c:.
        /// </summary>
        private const string MAINPATH = @"S:\SOS\Boot\MAIN";
        private const string MAINPATHUEFI = @"S:\Boot\MAIN";
        private const string NETWORKCOMMANDSPATH = @"Z:\Commands";
        private const string LOCALCOMMANDSPATH = @"C:\Commands";
        private const string LOCALSOSPATH = @"S:\SOS";
        private const string FORMAT_C_PARAMETERS = "C: /fs:ntfs /q /y /v:System";
        private const string FORMAT_S_PARAMETERS = "S: /fs:ntfs /q /y /v:ServiceOS";
        /// <summary>
        /// Diskpart script text that FormatPartitions writes to DiskpartC.ini. The CRLF separators
        /// put each command on its own line for diskpart /s.
        /// </summary>
        private const string C_ACT_PARTTION = "Sel dis 0 \r\n sel par 2 \r\n act";
        private const string AUTOPILOT_CONFIG_DESTINATION = @"c:\windows\provisioning\autopilot\AutopilotConfigurationFile.json";
        private const string AUTOPILOT_REMOVE_UNATTEND_DESTINATION = @"c:\windows\panther\unattend.xml";
        private const string AUTOPILOT_SETUPCOMPLETE_FOLDER_SOURCE = @"X:\Windows\System32\SetupComplete\";
        private const string AUTOPILOT_SETUPCOMPLETE_FOLDER_DESTINATION = @"C:\Windows\Setup\Scripts\";
        private const string AUTOPILOT_SETUPCOMPLETE_SCRIPT_FILENAME = "SetupComplete.cmd";
        private const int DEFAULTAPPLICATIONTIMEOUT = 36000000; // Max amount of time for external applications to complete

        #endregion

        #region Properties

        /// <summary>
        /// True only after GetDistributionPoint has seen a non-empty Share. An HTTP distribution
        /// point and the unset state both give false.
        /// </summary>
        private bool DistributionPointIsSMB => _dpType == "SMB";

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MainForm"/> class.
        /// </summary>
        public MainForm(
            ILogger logger,
            ISystemService systemService,
            IServerRepository serverRepository,
            FormComputer formComputer,
            IFileHandler fileHandler)
        {
            // The designer controls have to exist before MainForm_Load moves and resizes them, so
            // InitializeComponent runs before anything else.
            InitializeComponent();

            _logger = logger;
            _systemService = systemService;
            _serverRepository = serverRepository;
            _computerForm = formComputer;
            _fileHandler = fileHandler;
        }

        #endregion

        #region Events

        private void MainForm_Load(object sender, EventArgs e)
        {
            // With no status code and onScreen false, this message goes only to the log. No
            // computer record is loaded yet, so nothing could be sent to the server anyway.
            SetStatus($"SOS version: {Application.ProductVersion}", null, null, false);

            SetStatus("Initializing (Press d for debugmode)", null, null, true);

            // Stretches the form over the primary screen's working area, which replaces the
            // designer's fixed 935x717 size. The label and logo positions below are worked out
            // from this height and width.
            this.Left = 0;
            this.Top = 0;
            this.Width = Screen.PrimaryScreen.WorkingArea.Width;
            this.Height = Screen.PrimaryScreen.WorkingArea.Height;

            // Assign components
            this.labelVersion.Text = $"Version {Application.ProductVersion}";

            // PictureBoxLogo
            this.pictureBoxLogo.Left = 15;
            // Keeps the logo 15 pixels above the bottom edge. For a 768-pixel height and the
            // 47-pixel logo, Top becomes 706.
            this.pictureBoxLogo.Top = this.Height - this.pictureBoxLogo.Height - 15;

            // LabelEvents
            this.labelEvent.AutoSize = false;
            this.labelEvent.Left = 0;
            // Turning AutoSize off lets the label span the full width with centred text. For a
            // 768-pixel height, the event label sits at 618 and the error label at 668.
            this.labelEvent.Top = this.Height - 150;
            this.labelEvent.Width = this.Width;
            this.labelEvent.TextAlign = ContentAlignment.MiddleCenter;

            // LabelError
            this.labelError.AutoSize = false;
            this.labelError.Left = 0;
            this.labelError.Top = this.Height - 100;
            this.labelError.Width = this.Width;
            this.labelError.TextAlign = ContentAlignment.MiddleCenter;
            // Cleared so that nothing shows on the error line until ShowError sets text at the end
            // of a failed run.
            this.labelError.Text = "";

            //Change background
            string appBackgroundColor = ConfigurationManager.AppSettings["Background"];
            // The comparison ignores case, so "White" also matches. A missing or different value
            // keeps the black designer colours. The error label stays OrangeRed in both schemes.
            if (appBackgroundColor != null && appBackgroundColor.ToLower() == "white")
            {
                this.BackColor = Color.White;
                this.labelEvent.ForeColor = Color.Black;
                this.labelVersion.ForeColor = Color.Black;
            }

            // Setup status timer
            this._timer = new System.Windows.Forms.Timer();
            // The 500 ms interval only sets the delay before the first tick. timer_Tick disables
            // the timer straight away, so each enabling leads to a single run.
            this._timer.Interval = 500;
            this._timer.Tick += new EventHandler(timer_Tick);
            
            // BACKGROUNDIMAGE is a bare file name, so Image.FromFile resolves it against the
            // current working directory.
            if (_fileHandler.FileExist(BACKGROUNDIMAGE))
            {
                this.BackgroundImageLayout = ImageLayout.Center;
                this.BackgroundImage = Image.FromFile(BACKGROUNDIMAGE);
            }

            // Show form
            Sleep(1000);
            // The form is shown and made topmost before the wait loop, so it can receive the d key
            // and cover other windows while the run is going.
            Show();
            this.TopMost = true;
            Application.DoEvents();

            // Give time to press d for debug mode
            this._debugPossible = true;
            // Up to ten passes of Sleep(500). Sleep rounds each call up to a whole second, so the
            // window lasts about ten seconds. KeyPress runs during Sleep's DoEvents and ends the
            // loop early by setting _debugMode.
            for (int i = 0; i < 10 && !this._debugMode; i++)
            {
                Sleep(500);
            }

            this._debugPossible = false;

            // Start timer
            if (!this._debugMode)
            {
                // In debug mode the timer is not started here; the sign-in form's closing handlers
                // start it instead.
                this._timer.Enabled = true;
            }
        }

        private static bool ShowComputerInformation()
        {
            bool result;
            // A missing or unparsable setting gives false. The setting is read again on every
            // call, and Init calls this several times.
            return bool.TryParse(ConfigurationManager.AppSettings["ShowComputerInformation"], out result) && result;
        }

        private void _computerForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Clearing the flag ends the polling loop in Init that waits for the computer form.
            this._setComputerName = false;
        }

        private void computerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // FormClosing fires before FormClosed, so the entered record is copied before the wait
            // flag is cleared. Init then reads Name from it straight away, so Computer must not be
            // null here.
            this._computerInformation = this._computerForm.Computer;
        }

        private void MainForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Lowercasing accepts both d and D. _debugPossible is true only during the startup
            // wait, so later presses do nothing.
            if (e.KeyChar.ToString().ToLower() == "d" && this._debugPossible)
            {
                this._debugMode = true;
                this._signInForm = new FormSignIn();
                this._signInForm.StartPosition = FormStartPosition.CenterScreen;
                this._signInForm.FormClosing += new FormClosingEventHandler(_signInForm_FormClosing);
                this._signInForm.FormClosed += new FormClosedEventHandler(_signInForm_FormClosed);
                this._signInForm.TopMost = true;
                // ShowDialog blocks inside the DoEvents of the Sleep running in MainForm_Load
                // until the sign-in form closes.
                this._signInForm.ShowDialog();
            }
        }

        private void _signInForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Sleep(1000);
            // Both closing handlers enable the timer, so the run starts whether or not the sign-in
            // form turns on debug mode.
            this._timer.Enabled = true;
        }

        private void _signInForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The sign-in form has the final say: pressing d alone does not keep debug mode on.
            // Dropping TopMost lets the debug form and command prompt come to the front.
            this._debugMode = this._signInForm.DebugMode;

            if (this._debugMode == true)
            {
                this.TopMost = false;
            }

            this._timer.Enabled = true;
        }
        
        private void buttonClose_Click(object sender, EventArgs e)
        {
            // Reached only in debug mode, because SleepAndRestartComputer shows the button only
            // there instead of exiting by itself.
            Application.Exit();
            Close();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Disabled first because Init and Work pump messages through Sleep. An enabled timer
            // could otherwise tick again and start a second, nested run.
            this._timer.Enabled = false;

            // If debugmode show logfile
            if (_debugMode)
            {
                _debugForm = new FormDebug();
                _debugForm.StartPosition = FormStartPosition.Manual;
                _debugForm.Top = 0;
                _debugForm.TopMost = true;
                _debugForm.Left = Screen.PrimaryScreen.WorkingArea.Width - _debugForm.Width;
                _debugForm.Show();
                
                // Opens a separate interactive command prompt alongside the run; cmd /C start
                // returns at once without waiting for that window.
                _systemService.RunApplication("cmd.exe", "/C start cmd.exe", Application.StartupPath, false, false, DEFAULTAPPLICATIONTIMEOUT);
                Sleep(1000);
            }

            // Init, Work, Finish
            Exception exception = null;

            // Finish sits in finally, so any exception from Init or Work, SosException or not,
            // still ends in the failure display and shutdown. Finish itself runs outside the
            // catch.
            try
            {
                // Initialize
                Init();
                
                // Do work here
                Work();
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                Finish(exception);
            }
        }

        private void IdentifyComputer()
        {
            // The lookup key holds only UUID and MAC. The computer form lets the operator fill in
            // the rest of the record.
            ComputerData query = new ComputerData
            {
                Uuid = this._uuid,
                MACAddress = this._macAddress
            };

            this._setComputerName = true;
            // Handlers are attached each time this runs. Init calls it at most once per run, when
            // the server knows no record.
            this._computerForm.FormClosing += new FormClosingEventHandler(computerForm_FormClosing);
            this._computerForm.FormClosed += new FormClosedEventHandler(this._computerForm_FormClosed);
            this._computerForm.StartPosition = FormStartPosition.CenterScreen;
            this._computerForm.Computer = query;
            this._computerForm.IpConfiguration = this._ipConfiguration;
            this._computerForm.TopMost = true;
            // Shown without blocking. Init instead polls _setComputerName so the form stays
            // responsive through Sleep's DoEvents.
            this._computerForm.Show();
        }

        private void Init()
        {
            // The steps below need networking to be up, so wpeinit runs first and is waited for.
            SetStatus("Get hardware information", null, null, true);

            // Start network
            this._systemService.RunApplication("wpeinit.exe", "", "", false, true, DEFAULTAPPLICATIONTIMEOUT);
            // Lets the form repaint after the blocking wpeinit call.
            Application.DoEvents();

            if (Environment.Is64BitProcess)
            {
                this._architecture = 64;
            }

            this._isUEFI = CheckUEFI.IsUEFI();

            // Debug information
            if (_debugMode || ShowComputerInformation())
            {
                // When ShowComputerInformation is true but debug mode is off, the debug form is
                // created here. In debug mode timer_Tick has already created it. Either way
                // _debugForm exists before its fields are filled.
                if (ShowComputerInformation())
                {
                    if (!_debugMode)
                    {
                        // If debug mode, debugForm is already visible
                        _debugForm = new FormDebug();
                        _debugForm.StartPosition = FormStartPosition.Manual;
                        _debugForm.Top = 0;
                        _debugForm.TopMost = true;
                        _debugForm.Left = Screen.PrimaryScreen.WorkingArea.Width - _debugForm.Width;
                        _debugForm.Show();
                    }
                }

                // Controls are looked up by name among FormDebug's top-level controls. A missing
                // name returns null, and setting Text then throws.
                _debugForm.Controls["textBoxArchitecture"].Text = _architecture.ToString();
                _debugForm.Controls["textBoxUEFI"].Text = _isUEFI.ToString();
            }

            // Get IPConfiguration
            _logger.Debug("Get IP configuration");
            // A null result is only logged here. It is turned into an error further down, after
            // the UUID and computer name have been logged.
            _ipConfiguration = _systemService.GetIPConfiguration();

            if (_ipConfiguration != null)
            {
                SetStatus($"IP Configuration: MAC Address: {_ipConfiguration.MacAddress} IP: {_ipConfiguration.IpAddress} Mask: {_ipConfiguration.SubnetMask} Gateway: {_ipConfiguration.DefaultGateway} ", null, null, false);
            }

            // Get UUID
            _logger.Debug("Get UUID");
            _uuid = _systemService.GetUUID();

            if (_uuid != Guid.Empty)
            {
                _logger.Info("UUID: {0}", _uuid);
            }

            // Get computername
            _logger.Debug("Get computer name");
            string computerName = _systemService.GetComputerName();

            if (!string.IsNullOrWhiteSpace(computerName))
            {
                _logger.Info("Current computer name: {0}", computerName);
            }

            // Identify or get computer information
            if (_uuid == Guid.Empty)
            {
                // UUID is checked before IP, so when both are missing the failure message names
                // the UUID.
                throw new SosException("Failed to get UUID");
            }

            if (_ipConfiguration == null)
            {
                throw new SosException("Failed to get IP configuration");
            }

            // From here on the MAC comes from the IP configuration and is used with the UUID as
            // the server lookup key.
            this._macAddress = this._ipConfiguration.MacAddress;

            if (_debugMode || ShowComputerInformation())
            {
                this._debugForm.Controls["textBoxIPAddress"].Text = this._ipConfiguration.IpAddress;
                this._debugForm.Controls["textBoxUUID"].Text = this._uuid.ToString();
                this._debugForm.Controls["textBoxMACAddress"].Text = this._ipConfiguration.MacAddress;
            }

            // Find computer information
            try
            {
                // Any exception from the lookup becomes a SosException carrying its message. A
                // null result means only that the server has no record, and the branch below
                // handles it.
                _computerInformation = _serverRepository.GetComputerInformation(this._uuid, this._macAddress);
            }
            catch (Exception ex)
            {
                // Can't get computerinfo. No connection to server
                throw new SosException($"Failed to get computer information. Errormessage: {Util.GetExceptionMessage(ex)}");
            }

            // If no computerinformation
            if (_computerInformation == null)
            {
                // Show computer information popup
                IdentifyComputer();

                // Wait for computerform to close
                while (_setComputerName)
                {
                    // Each Sleep(100) actually waits one full second, because Sleep rounds 0.1
                    // seconds up to one pass. Its DoEvents lets the computer form handle input.
                    Sleep(100);
                }
            }

            // Assumes _computerInformation is set by now, either from the server or from the
            // computer form's Computer property.
            _logger.Info("Computername from system: {0}", _computerInformation.Name);

            SetStatus($"Computername: {_computerInformation.Name}", null, null, true);

            // Debug information

            if (_debugMode || ShowComputerInformation())
            {
                this._debugForm.Controls["textBoxComputerName"].Text = this._computerInformation.Name;
            }

            // Write UUID and MAC to file
            _fileHandler.WriteFile(
                "computerinfo.txt",
                $"Id:{_computerInformation.Id} Name:{_computerInformation.Name} MACAddress:{_computerInformation.MACAddress} UUID:{_computerInformation.Uuid} IPAddress:{_ipConfiguration.IpAddress}");

            // Small pause
            this.Sleep(2000);
        }

        /// <summary>
        /// Shows shortMessage on screen when one is given and the full message otherwise, and
        /// always logs the full message. The message goes to the server only when a status code is
        /// given and a loaded record has a non-empty Id.
        /// </summary>
        private void SetStatus(string message, string shortMessage, int? status, bool onScreen)
        {
            if (onScreen)
            {
                this.labelEvent.Text = string.IsNullOrEmpty(shortMessage) ? message : shortMessage;
            }

            _logger.Info(message);

            try
            {
                // Until Init loads a record with an Id, calls that pass a status code are still
                // only logged locally.
                if (status != null && this._serverRepository != null && this._computerInformation != null &&
                    this._computerInformation.Id != Guid.Empty)
                {
                    _serverRepository.LogToDB(this._computerInformation, (int)status, message);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a lost connection does not stop
                // provisioning part-way through.
                _logger.Error($"Logging to server failed. Possibly due to lost network connectivity. Error: {ex}");
            }
        }

        private void ShowError(string message)
        {
            // Sets the orange line that MainForm_Load positioned 100 pixels above the bottom. It
            // is only called from HandleFinishWithFailure.
            this.labelError.Text = message;
        }

        private void HandleNoSOSActionAssignments()
        {
            #region Update Event, Bootstore and Error code

            // This path applies no image; it only points the boot configuration back at the main
            // system's store.
            this.SetStatus("Computer not marked for reinstall. Reboot to main operatingsystem", null, 3, true);

            // Import main bootstore
            string bcdString = $"BCDEDIT /import {MAINPATHUEFI.ToLower().Replace(SERIVCEOSDRIVELETTER, OSDRIVELETTER)}";
            // bcdString comes from MAINPATHUEFI: S:\Boot\MAIN is lowercased to s:\boot\main, then
            // s: is swapped for c:, giving BCDEDIT /import c:\boot\main.
            _logger.Debug("Import bootstore using following command. {0}", bcdString);

            SetStatus("Update boot information", null, null, true);

            // The whole command line is passed as the application with empty arguments. A non-zero
            // result is logged, but the run still counts as a success.
            int retval = this._systemService.RunApplication(bcdString, "", Application.StartupPath, true, true, DEFAULTAPPLICATIONTIMEOUT);

            if (retval == 0)
            {
                SetStatus("Successfully imported bootstore", null, null, false);
            }
            else
            {
                _logger.Error("Failed to import bootstore. Errorcode: {0}", retval);
            }

            #endregion
        }

        private void HandleAutopilotSetup()
        {
            // This branch only places files on C:. Work skips the distribution point, partitioning
            // and image steps for this assignment.
            this.SetStatus("Computer marked for Autopilot setup assignment", null, 3, true);

            #region Handle Autopilot configuration json file

            this.SetStatus("Copying autopilot configuration", null, 3, true);

            // Write to configuration file destination
            this._fileHandler.WriteFile(AUTOPILOT_CONFIG_DESTINATION, this._platformSettings);

            // Remove unattend.xml file if present
            this.SetStatus("Removing any unattend configuration present", null, 3, true);
            // Any unattend.xml on C: is deleted after the Autopilot configuration is written to
            // the same drive.
            this._fileHandler.DeleteFileIfExists(AUTOPILOT_REMOVE_UNATTEND_DESTINATION);

            #endregion

            #region Copy Quadania Client into SetupComplete folder

            // The whole SetupComplete folder is copied from X: first, because the script is then
            // read back from its destination copy.
            this.SetStatus("Copying quadania client and scripts", null, 3, true);

            // Copy all contents of folder SetupComplete from WinPE to new OS
            this._fileHandler.CopyFolders(AUTOPILOT_SETUPCOMPLETE_FOLDER_SOURCE, AUTOPILOT_SETUPCOMPLETE_FOLDER_DESTINATION, true);

            // Update the SetupComplete.cmd file with required the endpoint and organization id.

            // Read the current text and replace values
            var newSetupCompleteScript = this._fileHandler.GetTextFileData(Path.Combine(AUTOPILOT_SETUPCOMPLETE_FOLDER_DESTINATION, AUTOPILOT_SETUPCOMPLETE_SCRIPT_FILENAME));
            // Replace swaps every occurrence of each placeholder. The organization id is written
            // in its string form, and the endpoint is the repository's first configured endpoint.
            newSetupCompleteScript = newSetupCompleteScript
                .Replace("[ENDPOINT]", this._serverRepository.GetFirstEndpoint())
                .Replace("[ORGANIZATIONID]", $"{this._computerInformation.OrganizationId}");

            // Save the new file
            this._fileHandler.WriteFile(Path.Combine(AUTOPILOT_SETUPCOMPLETE_FOLDER_DESTINATION, AUTOPILOT_SETUPCOMPLETE_SCRIPT_FILENAME), newSetupCompleteScript);

            this.SetStatus("Client and scripts copied", null, 3, true);

            #endregion
        }

        private void ExecutePreCommand()
        {
            #region Run pre command

            // The full command text is logged and sent to the server, while the screen shows the
            // short label.
            SetStatus($"Execute pre command: {_preCommand}", "Execute pre command", 3, true);

            int retval = this._systemService.RunApplication(
                this._preCommand,
                "",
                Application.StartupPath,
                true,
                true,
                DEFAULTAPPLICATIONTIMEOUT);

            // A non-zero exit code throws. Work stops before any assignment handling, Finish
            // reports the failure, and the post command is not run.
            if (retval == 0)
            {
                this.SetStatus("Executed pre command", "", 3, false);
            }
            else
            {
                throw new SosException($"Failed to execute pre command. Errorcode: {retval}");
            }

            #endregion
        }

        private void GetDistributionPoint()
        {
            // Get distributionpoint
            this._distributionPointData = this._serverRepository.GetDistributionPoint(this._computerInformation,
                this._ipConfiguration);

            if (this._distributionPointData == null)
            {
                throw new SosException("No distributionpoint available.");
            }

            // An empty or null Share means the URL is used; any non-empty Share makes the
            // distribution point SMB.
            this._dpType = string.IsNullOrEmpty(this._distributionPointData.Share) ? "HTTP" : "SMB";

            // Log distributionpoint
            if (DistributionPointIsSMB)
            {
                SetStatus(
                    $"Distribution point: {this._distributionPointData.Share} User: {this._distributionPointData.Username}",
                    null,
                    null,
                    false);
            }
            else
            {
                SetStatus($"Distribution point: {this._distributionPointData.URL}", null, null, false);
            }
        }

        private void MapSMBDistributionPoint()
        {
            #region Mapping distributionpoint if SMB

            // Sets the label directly rather than through SetStatus, so this text is neither
            // logged nor sent to the server.
            this.labelEvent.Text = "Connect to distributionpoint";

            this._logger.Info(
                "Map drivletter {0} to share {1} using {2}",
                DRIVELETTER,
                this._distributionPointData.Share,
                this._distributionPointData.Username);

            // Maps the share to Z: with the distribution point's credentials; zero means success.
            int retval = NetworkDriver.ConnectNetworkDrive(
                DRIVELETTER,
                this._distributionPointData.Share,
                this._distributionPointData.Username,
                this._distributionPointData.Password);

            // On failure, any assignment other than OS throws. An OS assignment throws unless
            // IgnoreSMBFailes is true. Only OS with the setting true carries on without Z:.
            if (retval != 0)
            {
                this._logger.Warn(
                    "Failed to map networkdrive {0} to fileshare {1} with errorcode {2}",
                    DRIVELETTER,
                    this._distributionPointData.Share,
                    retval);

                // Check if ignore errors
                if (this._computerInformation.Assignment != (int)Assignment.OS)
                {
                    throw new SosException(
                        $"Computer has assignment {this._computerInformation.Assignment} which requires networkdrive.");
                }

                if (!this._ignoreSMBFails)
                {
                    throw new SosException("Assignment and current policy requires networkdrive.");
                }
            }
            else
            {
                // Log to server and screen
                this.SetStatus($"Mapped {DRIVELETTER} to fileshare {this._distributionPointData.Share}", $"Mapped to {this._distributionPointData.Share}", 3, true);
            }

            #endregion
        }

        private void GetPlatform()
        {
            // The platform record supplies the install or capture command, its parameters, paths
            // and config type. Every later step except the Autopilot branch reads it.
            _platformTypeData = _serverRepository.GetPlatform(this._computerInformation);

            if (_platformTypeData == null)
            {
                throw new SosException("No platform assigned");
            }

            SetStatus($"Platform command: {_platformTypeData.Command} {_platformTypeData.Parameters}", null, null, false);

            this._logger.Debug("Platform type: {0}, Configurationtype {1}", _platformTypeData.PlatformType,
                _platformTypeData.ConfigType);
        }

        private void GetOfflineAndOnlineDrivers()
        {
            #region Get onlineDrivers and offlineDrivers

            // Offline drivers are fetched only for the ExecuteCommand config type; online and
            // hardware drivers are always fetched here.
            if (_platformTypeData.ConfigType == (int)PlatformConfigType.ExecuteCommand)
            {
                // Get offlineDrivers
                this._offlineDrivers = this._serverRepository.GetOfflineDrivers(this._computerInformation);
            }

            // Get onlineDrivers
            this._onlineDrivers = this._serverRepository.GetOnlineDrivers(this._computerInformation);

            // Get hardware drivers
            this._hardwareDrivers = this._serverRepository.GetHardwareDrivers(this._computerInformation.Id);
            #endregion
        }

        private void FormatPartitions()
        {
            #region Format harddisk

            // Quick NTFS format of C: with the label System. A failure is only warned about,
            // because Work's HasPartions check later catches missing partitions.
            int retval = this._systemService.RunApplication(
                "Format",
                FORMAT_C_PARAMETERS,
                Application.StartupPath,
                false,
                true,
                DEFAULTAPPLICATIONTIMEOUT);

            if (retval != 0)
            {
                this._logger.Warn("Formatting partition C: failed with following errorcode: {0}", retval);
            }

            // S: is formatted, and partition 2 made active, only when the service system is also
            // being installed.
            if (this._computerInformation.Assignment == (int)Assignment.SOSAndOS)
            {
                retval = this._systemService.RunApplication(
                    "Format",
                    FORMAT_S_PARAMETERS,
                    Application.StartupPath,
                    false,
                    true,
                    DEFAULTAPPLICATIONTIMEOUT);

                if (retval != 0)
                {
                    this._logger.Warn("Formatting partition S: failed with following errorcode: {0}", retval);
                }

                // Make partition 2 active
                _fileHandler.WriteFile(Path.Combine(Application.StartupPath, "DiskpartC.ini"), C_ACT_PARTTION);

                // The script name is relative, which works because the working directory passed is
                // the startup path where DiskpartC.ini was written.
                retval =
                    this._systemService.RunApplication(
                        "Diskpart.exe",
                        "/s DiskpartC.ini",
                        Application.StartupPath,
                        true,
                        true,
                        DEFAULTAPPLICATIONTIMEOUT);

                this._logger.Info("Set main partition activ with following result {0}.", retval);
            }

            #endregion
        }

        private void Work()
        {
            // Runs after Init has loaded _computerInformation. Every repository call below uses
            // that record as its key.
            SetStatus("Got local hardware information and computerinformation.", "Get information from server", 3, true);

            #region Pre command

            // Get and execute pre command (OPTIONAL)
            _preCommand = this._serverRepository.GetPreCommand(this._computerInformation);

            // Get and write post command (OPTIONAL)
            _postCommand = this._serverRepository.GetPostCommand(this._computerInformation);

            // Get settings
            this._serverRepository.GetSettings(this._computerInformation);

            // Log it
            SetStatus($"Computer has assignment {_computerInformation.Assignment} and status {_computerInformation.Status}", null, null, false);

            // Execute preCommand
            if (!string.IsNullOrWhiteSpace(_preCommand))
            {
                ExecutePreCommand();
            }

            // Stopp if no action has been assigned
            if (_computerInformation.Assignment == (int)Assignment.NoAction || _computerInformation.Assignment == (int)Assignment.FromHDD)
            {
                // NoAction and FromHDD both end here: after the optional pre command, only the
                // boot store is switched back.
                this.HandleNoSOSActionAssignments();
            }
            else
            {
                #region Setup OS

                // Check ignore SMB fails
                if (ConfigurationManager.AppSettings["IgnoreSMBFailes"] != null)
                {
                    // The result lands straight in the field. An unparsable value leaves it false,
                    // and a missing key leaves it at its default false.
                    bool.TryParse(ConfigurationManager.AppSettings["IgnoreSMBFailes"], out this._ignoreSMBFails);
                }

                // Get platform
                this.GetPlatform();

                // Log platform settings
                this._platformSettings = this._serverRepository.GetPlatformSettings(this._computerInformation);
                this._logger.Debug("Platform settings: {0}", this._platformSettings);

                // The platform and its settings are fetched before this branch because the
                // Autopilot path writes those settings as its configuration file.
                if (this._computerInformation.Assignment == (int)Assignment.AutopilotSetup)
                {
                    this.HandleAutopilotSetup();
                }

                else
                {
                    // Get distributionpoint
                    this.GetDistributionPoint();

                    // Mapping distributionpoint if SMB
                    if (this.DistributionPointIsSMB)
                    {
                        // Must run before RunDiskpartScripts and the image steps, which read from
                        // Z: on SMB distribution points.
                        MapSMBDistributionPoint();
                    }

                    // Partition disk
                    this.RunDiskpartScripts();

                    // Get onlineDrivers and offlineDrivers
                    if (_computerInformation.Assignment != (int)Assignment.CatchImage)
                    {
                        // Image capture needs no drivers, so the driver strings stay empty for
                        // CatchImage.
                        this.GetOfflineAndOnlineDrivers();
                    }

                    // Make sure we have C: and S: available
                    if (!this._isUEFI && this._computerInformation.Assignment != (int)Assignment.CatchImage)
                    {
                        // Formatting is done only on BIOS machines and not when capturing. UEFI
                        // machines rely on the diskpart script alone.
                        this.FormatPartitions();
                    }

                    // Check partitions og C: or C: and S:
                    if (!this._fileHandler.HasPartions(this._isUEFI))
                    {
                        // Checks for C:, or C: and S:, depending on UEFI mode. A failure stops the
                        // run before anything is copied to disk.
                        throw new SosException("Partitions are missing.");
                    }

                    // Placed here due to windows 10 booting requirements
                    switch (this._computerInformation.Assignment)
                    {
                        // HandleEncrypt runs before ApplyMainOS in both install cases. For
                        // SOSAndOS the service system is written first. Assignment values not
                        // listed here do nothing more after the partition check.
                        case (int)Assignment.OS:
                            this.HandleEncrypt();
                            this.ApplyMainOS();
                            break;
                        case (int)Assignment.SOSAndOS:
                            this.ApplySOS();
                            this.HandleEncrypt();
                            this.ApplyMainOS();
                            break;
                        case (int)Assignment.CatchImage:
                            this.CaptureImage();
                            break;
                    }
                }

                #endregion
            }

            #endregion
        }

        private void RunDiskpartScripts()
        {
            #region Retrieve scripts, write to disk and run

            // Get diskparts
            string diskpart = this._serverRepository.GetDiskpart(this._computerInformation, _isUEFI);
            // The server builds the script for this computer and boot mode, and it is logged in
            // full.
            this._logger.Debug("Get diskpart script: {0}", diskpart);

            if (this._computerInformation.Assignment == (int)Assignment.SOSAndOS)
            {
                // Only the SOSAndOS assignment reports this partitioning status to the server
                // before diskpart runs.
                _serverRepository.SetStatus(_computerInformation, (int)SOSComputerStatus.PartitionSOS);
            }

            SetStatus("Prepare local store", null, 3, true);

            // Write to disk
            string diskPartScriptPath = Path.Combine(Application.StartupPath, DISKPARTFILE);
            this._logger.Info("Write diskpart script to path: {0}", diskPartScriptPath);
            // A failed write throws before diskpart runs, so an old diskpart.ini is never executed
            // in its place.
            if (!this._fileHandler.WriteFile(diskPartScriptPath, diskpart))
            {
                throw new SosException("Failed to write diskpart.ini file.");
            }

            this._logger.Debug("Run diskpart script");
            int retval =
                this._systemService.RunApplication(
                    "Diskpart.exe",
                    $"/s {diskPartScriptPath}",
                    Application.StartupPath,
                    true,
                    true,
                    DEFAULTAPPLICATIONTIMEOUT);

            if (retval != 0)
            {
                // Any non-zero diskpart exit code stops the run, because every later step needs
                // the partitions.
                throw new SosException($"Failed to partion disk. Diskpart returned error code: {retval}");
            }

            #endregion
        }

        private void CaptureImage()
        {
            #region Catch Image

            this._logger.Debug("CatchImage() Catch image of current operatingsystem");

            SetStatus($"Capture image with following command: {_platformTypeData.Command} {_platformTypeData.Parameters}", "Capture image", 3, true);
            // The platform command and parameters run unchanged. For this assignment they describe
            // a capture rather than an apply.
            int retval = this._systemService.RunApplication(
                this._platformTypeData.Command,
                this._platformTypeData.Parameters,
                Application.StartupPath,
                true,
                true,
                DEFAULTAPPLICATIONTIMEOUT);

            // A failed capture is only logged, so the boot store below is imported either way and
            // the run ends as a success.
            if (retval == 0)
            {
                this._serverRepository.SetStatus(this._computerInformation, (int)SOSComputerStatus.CatchOperating);
                SetStatus("Capture image successfully", null, 3, true);
            }
            else
            {
                this._logger.Error("Failed to capture image. Errorcode: {0}", retval);
            }

            // Import bootstore
            string bcdString = $"BCDEDIT /import {MAINPATH}";
            // BIOS imports S:\SOS\Boot\MAIN, while UEFI imports S:\Boot\MAIN.
            if (this._isUEFI)
            {
                bcdString = $"BCDEDIT /import {MAINPATHUEFI}";
            }

            this._logger.Debug("Import bootstore using following command. {0}", bcdString);

            SetStatus("Update boot information", null, null, true);

            retval = this._systemService.RunApplication(bcdString, "", Application.StartupPath, true, true, DEFAULTAPPLICATIONTIMEOUT);

            if (retval == 0)
            {
                SetStatus("Successfully imported bootstore", null, null, false);
            }
            else
            {
                this._logger.Error("Failed to import bootstore. Errorcode: {0}", retval);
            }

            #endregion
        }

        private void HandleEncrypt()
        {
            #region Bitlocker
            _logger.Debug("HandleEncrypt().");

            // Gives s:\Bitlocker.txt on the service drive. Whether C: gets encrypted depends only
            // on that file.
            string pathToRecoveryKeyfile = $@"{SERIVCEOSDRIVELETTER}\Bitlocker.txt";

            // Encryption happens only when the file exists and can be read. A read error logs and
            // returns without encrypting, and the text read is not passed to Encrypt.
            if (File.Exists(pathToRecoveryKeyfile) == true)
            {
                _logger.Debug("HandleEncrypt(). Reading recovery key file.");

                string recoveryKey = string.Empty;

                try
                {
                    recoveryKey = File.ReadAllText(pathToRecoveryKeyfile);
                }
                catch (Exception err)
                {
                    _logger.Error("HandleEncrypt(). Error reading recovery key file: {0}", err.Message);
                    return;
                }

                _logger.Debug("HandleEncrypt(). Encrypting volume: c:");
                int result = _systemService.Encrypt(@"c:");

                // The encryption result code is only logged; a non-zero result does not stop the
                // run.
                _logger.Info("Encrypt OS drive ({1}) with following result {0}.", result, @"c:");
            }
            else
            {
                _logger.Info("HandleEncrypt(). No recovery key file found on SOS drive, no encryption done.");
            }
            #endregion
        }

        private void ApplyMainOS()
        {
            // Both flags are set inside the Image branch and read later in the
            // commands-and-drivers section. They stay false for unattended installs.
            bool isHttpPath = false;
            bool shouldIgnoreSMBFails = false;

            // Extracted for every platform type, but only the Image branch requires a result. The
            // HTTP commands copy further down also reads it.
            string imageWimPath = GetWIMPath(this._platformTypeData.Parameters);

            #region Apply image

            _logger.Debug("ApplyMainOS() Apply image or run install command for main OS");

            SetStatus("Prepare for main operatingsystem", null, null, true);

            // Unattended
            if (_platformTypeData.PlatformType == (int)PlatformTypes.Unattended)
            {
                // Unattended mode runs the platform command from the platform's own path after
                // writing the unattended file; no image file is copied.
                SetStatus("Entering unattended installation mode", null, 3, false);

                // Handle offline drivers
                if (this._platformTypeData.ConfigType == (int)PlatformConfigType.ExecuteCommand && !String.IsNullOrEmpty(this._offlineDrivers))
                {
                    // Offline drivers are copied to C: before the installer runs, and only for the
                    // ExecuteCommand config type.
                    this.HandleDrivers(this._offlineDrivers, false, this._platformTypeData.PlatformType);
                }

                // Write unattended
                this._fileHandler.WriteFile(this._platformTypeData.UnattendedDestination, this._platformSettings);

                // Update status
                this._serverRepository.SetStatus(this._computerInformation, (int)SOSComputerStatus.PreApplyOperatingSystem);
                // Both statuses are sent back to back, because this mode has no separate copy step
                // between them.
                this._serverRepository.SetStatus(this._computerInformation, (int)SOSComputerStatus.ApplyOperatingSystem);

                // Execute
                this.SetStatus("Install main operatingsystem", null, 3, true);
                // The installer's exit code is not checked here, so the run continues to the
                // shared steps below whatever it returns.
                _systemService.RunApplication(_platformTypeData.Command, _platformTypeData.Parameters, _platformTypeData.Path, true, true, DEFAULTAPPLICATIONTIMEOUT);
                this.SetStatus("Finished installing main operatingsystem", null, 3, false);
            }

            // Image
            if (_platformTypeData.PlatformType == (int)PlatformTypes.Image)
            {
                SetStatus("Entering image apply installation mode.", null, 3, false);
                // A parameter string with no .wim path, or with neither z: nor http, stops the run
                // here.
                if (imageWimPath == null)
                {
                    throw new SosException(
                        "Failed to get imagepath from following string: " + _platformTypeData.Parameters);

                }

                #region Check image path

                // Leading spaces are trimmed and case is ignored, so " HTTP…" also counts as HTTP.
                if (imageWimPath.Trim().ToLower().StartsWith("http"))
                {
                    isHttpPath = true;
                }

                SetStatus(
                    $"Parsed following imagepath from parameters: {imageWimPath}",
                    null,
                    3,
                    false);

                // Check source exist
                string localImageWimPath;
                if (!isHttpPath)
                {
                    // Example: Z:\Img\os.wim becomes s:\img\os.wim, so the local copy mirrors the
                    // share's folder layout on the service drive.
                    localImageWimPath = imageWimPath.ToLower().Replace(NETWORKDRIVELETTER, SERIVCEOSDRIVELETTER);

                    // The check is against the share path. A missing image is fatal unless
                    // IgnoreSMBFailes is set; in that case the local copy on S: is used as it is.
                    if (!_fileHandler.FileExist(imageWimPath))
                    {
                        if (!this._ignoreSMBFails)
                        {
                            throw new SosException("Failed to find image in path: " + imageWimPath);
                        }

                        this._logger.Info("SOS is set to ignore SMB.");
                        shouldIgnoreSMBFails = true;
                    }
                    else
                    {
                        SetStatus("Found image on distributionpoint", null, 3, false);
                    }
                }
                else
                {
                    // Only the URL path is kept. Example: a URL path of /img/os.wim becomes
                    // s:/img/os.wim and then s:\img\os.wim.
                    Uri imageWimPathUri = new Uri(imageWimPath);
                    localImageWimPath = SERIVCEOSDRIVELETTER + imageWimPathUri.AbsolutePath;
                    localImageWimPath = localImageWimPath.Replace('/', '\\');
                }


                #endregion

                #region Copy image if local CRC is different

                // Check CRC
                bool copyFiles = true;

                // With no local copy, copyFiles stays true. With a local copy, the copy is skipped
                // when SMB failures are being ignored or when both CRCs match.
                if (_fileHandler.FileExist(localImageWimPath))
                {
                    SetStatus("Found local image", null, 3, false);

                    if (shouldIgnoreSMBFails)
                    {
                        copyFiles = false;
                    }
                    else
                    {
                        string localCRC = Crc32.GetFileCRC(localImageWimPath);
                        string networkCRC = string.Empty;

                        if (!isHttpPath)
                        {
                            networkCRC = Crc32.GetFileCRC(imageWimPath);
                        }
                        else
                        {
                            // Over HTTP the remote file is not read; the expected CRC comes from
                            // the platform record instead.
                            networkCRC = _platformTypeData.CRC;
                        }

                        SetStatus(
                            $"Got CRC from local [{localCRC}] and network [{networkCRC}]",
                            null,
                            null,
                            false);

                        // An exact string match is required, so a differing or empty network CRC
                        // causes a full copy.
                        if (networkCRC == localCRC)
                        {
                            copyFiles = false;
                            SetStatus("CRC correct! No need to copy image.", null, null, false);
                        }
                    }
                }

                // Update status
                this._serverRepository.SetStatus(this._computerInformation, (int)SOSComputerStatus.PreApplyOperatingSystem);

                if (copyFiles)
                {
                    if (!isHttpPath)
                    {
                        // Copy image
                        string distwimFolder = Path.Combine(Path.GetDirectoryName(imageWimPath), "*.*");
                        // The whole image folder is copied, not just the .wim. Example: Z:\Img\*.*
                        // goes to s:\img\*.*.
                        string localwimFolder = Path.Combine(Path.GetDirectoryName(localImageWimPath), "*.*");

                        SetStatus(
                            $"Copy image from server [{distwimFolder}] to local [{localwimFolder}]",
                            "Copy main operatingsystem image",
                            3,
                            true);
                        _fileHandler.XCopy(distwimFolder, localwimFolder);
                    }
                    else
                    {
                        // The folder URL is everything before the last slash. Example:
                        // …/img/os.wim gives …/img, and any backslashes become slashes.
                        var source = imageWimPath.Substring(0, imageWimPath.LastIndexOf('/'));
                        source = source.Replace('\\', '/');

                        var destination = Path.GetDirectoryName(localImageWimPath);

                        SetStatus($"Copy image from server [{source}] to local [{destination}]", "Copy main operatingsystem image", 3, true);
                        _fileHandler.HttpCopyFolders(source, destination, this._computerInformation.Id.ToString(), this._computerInformation.OrganizationId.ToString());
                    }



                    SetStatus("Finished copying image", null, 3, false);
                }

                #endregion

                // Check local image exists
                if (_fileHandler.FileExist(localImageWimPath))
                {
                    // The local file is checked again after the copy, so a failed or skipped copy
                    // with no existing image ends in the exception below.
                    this._serverRepository.SetStatus(this._computerInformation, (int)SOSComputerStatus.ApplyOperatingSystem);

                    // Apply image
                    string imageCommand = _platformTypeData.Command;
                    // Example: "/ImageFile:Z:\Img\os.wim /ApplyDir:C:\" becomes
                    // "/ImageFile:s:\img\os.wim /ApplyDir:C:\". Any other upper-case Z: in the
                    // parameters then becomes S:.
                    string imageParameters = _platformTypeData.Parameters
                    .Replace(imageWimPath, localImageWimPath)
                    .Replace(NETWORKDRIVELETTER.ToUpper(), SERIVCEOSDRIVELETTER.ToUpper());

                    SetStatus(
                        $"Apply image. Commandline: {imageCommand}  Parameters: {imageParameters}",
                        "Apply main operatingsystem image",
                        3,
                        true);
                    int retval = _systemService.RunApplication(
                        imageCommand,
                        imageParameters,
                        Application.StartupPath,
                        true,
                        true,
                        DEFAULTAPPLICATIONTIMEOUT);

                    SetStatus($"Image applied with resultcode {retval}", null, 3, false);

                    // Any non-zero apply result is fatal, so the unattended file, drivers and boot
                    // store are left untouched.
                    if (retval != 0)
                    {
                        throw new SosException($"Failed to apply image. Errorcode: {retval}");
                    }

                    #region Unattended settings

                    SetStatus(
                        $"Write unattend settings to {this._platformTypeData.UnattendedDestination}",
                        null,
                        null,
                        false);

                    // Write unattended settings
                    this._fileHandler.WriteFile(
                        this._platformTypeData.UnattendedDestination, 
                        this._platformSettings);

                    // Handle offline drivers
                    if (_platformTypeData.ConfigType == (int)PlatformConfigType.ExecuteCommand)
                    {
                        SetStatus("Handle offline drivers", null, null, false);
                        // For the Image path, offline drivers are copied after the image has been
                        // applied, so they end up on the new C:.
                        this.HandleDrivers(this._offlineDrivers, false, this._platformTypeData.PlatformType);
                    }

                    #endregion

                    // Update bootstore
                    string bcdbootString = $"BCDBOOT {SYSTEMROOT} /s {SERIVCEOSDRIVELETTER}";
                    // BIOS gives BCDBOOT C:\Windows /s s:, and UEFI gives BCDBOOT C:\Windows /s y:
                    // /f UEFI.
                    if (this._isUEFI)
                    {
                        bcdbootString = $"BCDBOOT {SYSTEMROOT} /s {UEFIDRIVELETTER} /f UEFI";
                    }

                    SetStatus(
                        $"Run BCDBOOT to update bootstore. Is UEFI: {this._isUEFI} Command: {bcdbootString}",
                        null,
                        3,
                        false);

                    // The full command line is the application, with null arguments and working
                    // directory; the result is not checked.
                    this._systemService.RunApplication(bcdbootString, null, null, true, true, DEFAULTAPPLICATIONTIMEOUT);
                }
                else
                {
                    throw new SosException("Local imagefile does not exist");
                }
            }

            #region Commandlines and drivers
            // Update computer name
            if (!this._serverRepository.SetComputerName(this._computerInformation))
            {
                // A failed rename is only logged and does not stop the run.
                this._logger.Error("Failed to update computer name");
            }

            // Update status
            this._serverRepository.SetStatus(this._computerInformation, (int)SOSComputerStatus.PostOperatingSystem);

            // Work only if not ignoring smb dp
            if (!shouldIgnoreSMBFails)
            {
                // Copy commands catalog
                if (!isHttpPath)
                {
                    // For SMB images the commands folder is copied from Z:\Commands to
                    // C:\Commands. This whole copy is skipped when SMB failures are being ignored.
                    SetStatus($"Copy commands catalog from server", null, 3, false);
                    this._fileHandler.XCopy($"{NETWORKCOMMANDSPATH}\\*.*", $"{LOCALCOMMANDSPATH}\\*.*");
                }
                else
                {
                    // Example: …/img/os.wim gives …/img/Commands, a Commands folder next to the
                    // image on the web server. For unattended installs with an SMB distribution
                    // point, isHttpPath stays false, so the SMB branch above is taken.
                    var source = imageWimPath.Substring(0, imageWimPath.LastIndexOf('/'));
                    source = source.Replace('\\', '/');
                    source += "/Commands";
                    SetStatus($"Copy commands catalog from server (from {source})", null, 3, false);
                    this._fileHandler.HttpCopyFolders(source, LOCALCOMMANDSPATH, this._computerInformation.Id.ToString(), this._computerInformation.OrganizationId.ToString());
                }
            }

            // Write cmd file (OPTIONAL)
            if (!string.IsNullOrWhiteSpace(_platformTypeData.CmdLinesDestination) && !string.IsNullOrWhiteSpace(_platformTypeData.CmdLines))
            {
                // Written only when both the destination and the content are non-blank.
                SetStatus(
                    $"Write cmdlines to {this._platformTypeData.CmdLinesDestination}",
                    null,
                    3,
                    false);

                this._fileHandler.WriteFile(this._platformTypeData.CmdLinesDestination, this._platformTypeData.CmdLines);
            }

            // Copy online drivers
            if (!string.IsNullOrWhiteSpace(this._onlineDrivers))
            {
                // Online drivers are skipped when SMB failures are being ignored, because they
                // would be copied from the same unreachable share.
                if (!shouldIgnoreSMBFails)
                {
                    SetStatus("Handle online drivers", null, 3, false);
                    HandleDrivers(this._onlineDrivers, true, _platformTypeData.PlatformType);
                }
            }
            else
            {
                this._logger.Debug("Found no online drivers. String: [{0}]", this._onlineDrivers);
            }

            // Check for _hardwaredrivers
            if (this._hardwareDrivers != null)
            {
                // Hardware drivers follow the same rule: skipped only when SMB failures are being
                // ignored.
                if (!shouldIgnoreSMBFails)
                {
                    HandleHardwareDrivers(this._hardwareDrivers);
                }
            }
            else
            {
                this._logger.Debug("Found no hardwaredrivers.");
            }

            // Update bootstore
            SetStatus("Handle bootstore", "", 3, false);
            // Runs last, after BCDBOOT for images, so the SOS and MAIN copies are taken from the
            // final store.
            CopyBootStore(_isUEFI);
            #endregion

            #endregion
        }

        private void ApplySOS()
        {
            #region Apply SOS

            // Requires the distribution point set by GetDistributionPoint and the partitions made
            // by diskpart. It copies service system files onto S: (and Y: on UEFI) and then runs
            // the server's boot store commands.
            this._logger.Debug("ApplySOS() applying sos files and building bootstore");

            // Generate path to part.cmd
            string sosCommandFilePath = Path.Combine(Application.StartupPath, COMMANDFILE);

            // Get boot store command from server
            string bootStoreCommand = this._serverRepository.GetBootStoreCommand(this._computerInformation, this._isUEFI);

            // Get SOS ID
            string sosId = ConfigurationManager.AppSettings["Id"];

            // The SOS id names the folder on the distribution point. Without it there is nothing
            // to copy, so the run stops.
            if (string.IsNullOrWhiteSpace(sosId))
            {
                string errorString = "SOS id is missing in config file";
                this.SetStatus(errorString, null, 3, true);
                throw new SosException(errorString);
            }

            // Handle different disrtibutionpointtypes (ExecuteDistributionPoint)
            string pathToSos = string.Empty;

            if (this.DistributionPointIsSMB)
            {
                // Gives z:\<id>. Only the SMB path is checked for existence; an HTTP path is used
                // unchecked.
                pathToSos = NETWORKDRIVELETTER + $@"\{sosId}";

                if (!this._fileHandler.DirectoryExist(pathToSos))
                {
                    string errorString = "Can't find SOS directory on fileshare";
                    this.SetStatus(errorString, null, 3, true);
                    throw new SosException(errorString);
                }
            }
            else
            {
                // Exactly one slash is placed between URL and id, whether or not the URL already
                // ends with one.
                if (!this._distributionPointData.URL.Trim().EndsWith("/"))
                {
                    pathToSos = $"{_distributionPointData.URL}/{sosId}";
                }
                else
                {
                    pathToSos = $"{_distributionPointData.URL}{sosId}";

                }
            }

            // Copy files from supporting operativsystem to disk
            this._serverRepository.SetStatus(this._computerInformation, (int)SOSComputerStatus.ApplySupportOperatingSystem);

            if (this.DistributionPointIsSMB)
            {
                if (_isUEFI)
                {
                    // UEFI layout: efi goes to Y:\EFI, Sources and boot.sdi go to S:\Sources, and
                    // the boot files from the running X: system go to Y:\EFI\Microsoft\Boot.
                    this._fileHandler.XCopy($"{pathToSos}\\efi\\*.*", $"{UEFIDRIVELETTER}\\EFI\\*.*");
                    this._fileHandler.XCopy($"{pathToSos}\\Sources\\*.*", $"{SERIVCEOSDRIVELETTER}\\Sources\\*.*");
                    this._fileHandler.XCopy($"{pathToSos}\\Boot\\boot.sdi", $"{SERIVCEOSDRIVELETTER}\\Sources\\");
                    this._fileHandler.XCopy($"{RAMDRIVEDRIVELETTER}\\Windows\\boot\\EFI\\*.*", $"{UEFIDRIVELETTER}\\EFI\\Microsoft\\Boot\\*.*");
                }
                else
                {
                    // BIOS layout: the whole SOS folder is copied to S:\SOS first, because the
                    // Boot folder and bootmgr are then copied from that local copy to the roots of
                    // S: and C:.
                    this._fileHandler.XCopy($"{pathToSos}\\*.*", $"{LOCALSOSPATH}\\*.*");
                    this._fileHandler.XCopy($"{LOCALSOSPATH}\\Boot\\*.*", $"{SERIVCEOSDRIVELETTER}\\Boot\\*.*");
                    this._fileHandler.XCopy($"{LOCALSOSPATH}\\bootmgr", $"{SERIVCEOSDRIVELETTER}\\");

                    this._fileHandler.XCopy($"{LOCALSOSPATH}\\Boot\\*.*", $"{OSDRIVELETTER}\\Boot\\*.*");
                    this._fileHandler.XCopy($"{LOCALSOSPATH}\\bootmgr", $"{OSDRIVELETTER}\\");
                }
            }
            else
            {
                if (_isUEFI)
                {
                    // Same layout as the SMB branch, but fetched over HTTP with the computer and
                    // organization ids passed to each copy.
                    this._fileHandler.HttpCopyFolders($"{pathToSos}/efi/", $"{UEFIDRIVELETTER}\\EFI\\", this._computerInformation.Id.ToString(), this._computerInformation.OrganizationId.ToString());
                    this._fileHandler.HttpCopyFolders($"{pathToSos}/Sources/", $"{SERIVCEOSDRIVELETTER}\\Sources\\", this._computerInformation.Id.ToString(), this._computerInformation.OrganizationId.ToString());
                    this._fileHandler.HttpCopyFile($"{pathToSos}/Boot/boot.sdi", $"{SERIVCEOSDRIVELETTER}\\Sources\\", this._computerInformation.Id.ToString(), this._computerInformation.OrganizationId.ToString());
                    this._fileHandler.XCopy($"{RAMDRIVEDRIVELETTER}\\Windows\\boot\\EFI\\*.*", $"{UEFIDRIVELETTER}\\EFI\\Microsoft\\Boot\\*.*");
                }
                else
                {
                    // The whole SOS folder is downloaded to S:\SOS, and the boot files are then
                    // spread from there exactly as in the SMB BIOS case.
                    this._fileHandler.HttpCopyFolders($"{pathToSos}/", LOCALSOSPATH, this._computerInformation.Id.ToString(), this._computerInformation.OrganizationId.ToString());
                    this._fileHandler.XCopy($"{LOCALSOSPATH}\\Boot\\*.*", $"{SERIVCEOSDRIVELETTER}\\Boot\\*.*");
                    this._fileHandler.XCopy($"{LOCALSOSPATH}\\bootmgr", $"{SERIVCEOSDRIVELETTER}\\");

                    this._fileHandler.XCopy($"{LOCALSOSPATH}\\Boot\\*.*", $"{OSDRIVELETTER}\\Boot\\*.*");
                    this._fileHandler.XCopy($"{LOCALSOSPATH}\\bootmgr", $"{OSDRIVELETTER}\\");
                }
            }

            this.SetStatus(
                $"Write SOS command file to path: {sosCommandFilePath}",
                "Apply support system",
                3,
                false);

            // The boot store commands go into part.cmd in the startup folder and are run from
            // there. A failed write or a non-zero exit code stops the run.
            if (this._fileHandler.WriteFile(sosCommandFilePath, bootStoreCommand))
            {
                int retval = this._systemService.RunApplication(
                    sosCommandFilePath,
                    "",
                    Application.StartupPath,
                    false,
                    true,
                    DEFAULTAPPLICATIONTIMEOUT);

                if (retval != 0)
                {
                    throw new SosException(
                        $"Failed to execute commandfile {sosCommandFilePath} with error {retval}.");
                }
            }
            else
            {
                throw new SosException("Failed to write commandfile");
            }

            // Update status
            this._serverRepository.SetStatus(this._computerInformation, (int)SOSComputerStatus.ApplySupportoperatingSystemDone);

            // Reached only after part.cmd succeeded and the done status was sent to the server.
            this.SetStatus("Finished applying service operatingsystem.", null, 3, false);
            #endregion
        }

        private void Finish(Exception exception = null)
        {
            // A null exception means Init and Work finished normally.
            bool success = exception == null;

            this._logger.Debug($"Finish() with parameter success = {success}");

            if (success)
            {
                HandleFinishWithSuccess();
            }
            else
            {
                // The exception is never null in this branch; the fallback text covers only a null
                // Message.
                var errorMessage = exception?.Message ?? "No error message specified";

                HandleFinishWithFailure(errorMessage);
            }

            // Waits 3000 ms after success and 10000 ms after failure, giving more time to read the
            // error line.
            SleepAndRestartComputer(success ? 3000 : 10000);
        }

        /// <summary>
        /// Handle failure in Finish method
        /// </summary>
        private void HandleFinishWithFailure(string errorMessage)
        {
            // The error is logged, sent to the server with the prefix when a record with an Id
            // exists, and shown in the error label.
            this._logger.Error(errorMessage);
            this.SetStatus("Operation failed: " + errorMessage, null, 3, false);
            ShowError(errorMessage);
        }

        private void HandleFinishWithSuccess()
        {
            // The post command runs only after success. A non-zero exit code is logged and does
            // not turn the run into a failure.
            if (!string.IsNullOrWhiteSpace(this._postCommand))
            {
                SetStatus($"Execute post command: {_postCommand}", "Execute post command", 3, true);

                int retval = this._systemService.RunApplication(
                    this._postCommand,
                    "",
                    Application.StartupPath,
                    true,
                    true,
                    DEFAULTAPPLICATIONTIMEOUT);

                if (retval == 0)
                {
                    this.SetStatus("Executed post command with success", "", 3, false);
                }
                else
                {
                    this._logger.Error("Failed to execute post command. Errorcode: {0}", retval);
                }
            }
        }

        private void SleepAndRestartComputer(int sleepDuration)
        {
            // The log file is merged before the wait, so it holds every message except those
            // written during or after the pause.
            SetStatus("Prepare to restart computer", null, 3, true);
            this._fileHandler.MergeLogfile();
            this.Sleep(sleepDuration);

            // Outside debug mode the form closes and the application exits. In debug mode the
            // Close button appears and everything stays open for inspection.
            if (!this._debugMode)
            {
                this.Close();
                Application.Exit();
            }
            else
            {
                this.buttonClose.Visible = true;
            }
        }

        private void CopyBootStore(bool isUEFI)
        {
            var source = BCDPATH;
            // Both destinations come from BCDPATH even on UEFI. S:\BOOT\BCD gives S:\BOOT\SOS and
            // S:\BOOT\MAIN; only the source changes with the boot mode.
            var destination = Path.Combine(Path.GetDirectoryName(BCDPATH), "SOS");
            var mainDestination = Path.Combine(Path.GetDirectoryName(BCDPATH), "MAIN");

            if (isUEFI)
            {
                source = BCDPATHUEFI;
            }

            this._fileHandler.CopyFile(source, destination);
            this._fileHandler.CopyFile(source, mainDestination);

            // Sets the default entry of the SOS copy only, using the fixed identifier in braces;
            // the MAIN copy keeps its default.
            string cmdLine =
                $"BCDEDIT /store {destination} /default " + "{5b595eec-a5c8-11db-92a8-0030058ccaf1}";

            SetStatus($"Update SOS bootstore: {cmdLine}", null, 3, false);
            this._systemService.RunApplication(cmdLine, "", Application.StartupPath, true, true, DEFAULTAPPLICATIONTIMEOUT);
        }

        private string GetLocalPath(string path)
        {
            
            // Example: z:\img\os.wim becomes s:\img\os.wim, and the second replace turns Z:\img
            // into S:\img. Mixed-case forms such as z: written as "Z:" with lowercase s are
            // covered by one of the two.
            var result = path.Replace(NETWORKDRIVELETTER, SERIVCEOSDRIVELETTER);
            result = result.Replace("Z:", "S:");

            return result;
        }

        private bool HandleHardwareDrivers(HardwareDriverData hardwareDriver)
        {
            // A missing record or blank path counts as success, so callers see true when there is
            // nothing to install.
            if (hardwareDriver == null || string.IsNullOrWhiteSpace(hardwareDriver.Path))
            {
                this._logger.Info("hardwareDrivers is null, empty or white space.");
                return true;
            }

            bool retval = true;

            try
            {
                // Get relevant paths
                string hardwareDrivers = hardwareDriver.Path;
                this._logger.Debug(MethodInfo.GetCurrentMethod().Name + "() hardwareDrivers: " + hardwareDrivers);

                // eg. toPath c:\Drivers\DMps\Packages\8efb919a-191a-43b3-a8ce-b90afd33f69a\
                string toPath = System.IO.Path.Combine(new string[] { @"c:\drivers\" + hardwareDrivers });
                // Example: a package path P with PackageId G gives c:\drivers\P\G.wim. The copied
                // folder must contain a .wim named after the package id.
                string wimFile = toPath + @"\" + hardwareDriver.PackageId.ToString() + ".wim";

                bool useLocalData = false;
                bool fileExists = File.Exists(wimFile);
                this._logger.Info($"{wimFile} exists: {fileExists}");

                if (fileExists)
                {
                    // The local package is reused only when it exists and its CRC string equals
                    // the server checksum exactly; otherwise the whole folder is fetched again.
                    bool checksumMatches = Crc32.GetFileCRC(wimFile) == hardwareDriver.Checksum;
                    this._logger.Info($"localFile checksumMatches hardwareDriver : {checksumMatches}");

                    if (checksumMatches)
                    {
                        useLocalData = true;
                        this._logger.Info($"Using local driverPackage from [{toPath}].");
                    }
                }

                // Check if we have the package locally before copying from share
                if (!useLocalData)
                {
                    // SMB reads z:\<path>. HTTP trims trailing slashes from the URL and joins the
                    // path with a single slash after turning backslashes into slashes.
                    var source = this.DistributionPointIsSMB ? Path.Combine(new string[] { @"z:\" + hardwareDrivers }) : $"{_distributionPointData.URL.TrimEnd('/')}/{hardwareDrivers.Replace("\\", "/")}";
                    this._logger.Info($"Copy driverPackage from [{source}] to [{toPath}].");
                    bool driverPackagesCopingSucceeded = this.DistributionPointIsSMB ?
                        this._fileHandler.CopyFolders(source, toPath, false) :
                        this._fileHandler.HttpCopyFolders(source, toPath, this._computerInformation.Id.ToString(), this._computerInformation.OrganizationId.ToString());

                    if (!driverPackagesCopingSucceeded)
                    {
                        this._logger.Warn($"Failed to copy driverPackage from [{source}] to [{toPath}].");
                        retval = false;
                    }
                }

                // Extract any driverPackages
                if (retval)
                {
                    // Extraction is attempted only when the copy succeeded or the verified local
                    // package is being reused, and its result becomes the method's result.
                    retval = _fileHandler.ExtractDriverPackage(wimFile);
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from extraction, is logged as a warning and turned
                // into false rather than stopping the run.
                this._logger.Warn(MethodInfo.GetCurrentMethod().Name + "() Failed to handle drivers: " + Util.GetExceptionMessage(e));
                retval = false;
            }

            return retval;
        }

        private bool HandleDrivers(string driversString, bool isOnlineDrivers, int platformType)
        {
            // Can't find any drivers
            if (String.IsNullOrWhiteSpace(driversString))
            {
                this._logger.Info("Driverstring is null, empty or white space.");
                return true;
            }

            this._logger.Debug("HandleDrivers() driverstring: {0} isOnlineDrivers: {1} platformType: {2}", driversString, isOnlineDrivers, platformType);

            string driverMode = isOnlineDrivers ? "online" : "offline";
            bool retval = true;

            // Entries are separated by semicolons and blank ones are skipped. Example: "A\B;C\D;"
            // copies two folders, z:\A\B to c:\A\B and z:\C\D to c:\C\D.
            string[] drivers = driversString.Split(';');
            foreach (var driverPath in drivers)
            {
                if (!String.IsNullOrWhiteSpace(driverPath))
                {
                    // Get relevant paths
                    this._logger.Debug("Relative {0} driver path: {1}", driverMode, driverPath);

                    // Eg z:\DMps\Packages\8efb919a-191a-43b3-a8ce-b90afd33f69a\
                    var source = this.DistributionPointIsSMB ? Path.Combine(new string[] { @"z:\" + driverPath }) : $"{_distributionPointData.URL}//{driverPath.Replace("\\", "/")}";

                    // Eg. c:\DMps\Packages\8efb919a-191a-43b3-a8ce-b90afd33f69a\
                    string destination = Path.Combine(new string[] { @"c:\" + driverPath });

                    // Copy files
                    this._logger.Info("Copy {0} drivers from [{1}] to [{2}].", driverMode, source, destination);

                    // A failed copy marks the result false but the loop carries on, so one bad
                    // folder does not block the others.
                    bool driversCopingSucceeded = this.DistributionPointIsSMB ?
                        this._fileHandler.CopyFolders(source, destination, false) : 
                        this._fileHandler.HttpCopyFolders(source, destination, this._computerInformation.Id.ToString(), this._computerInformation.OrganizationId.ToString());

                    if (!driversCopingSucceeded)
                    {
                        this._logger.Warn("Failed to copy {0} driver from [{1}] to [{2}].", driverMode, source, destination);
                        retval = false;
                    }

                    // Special case
                    if (isOnlineDrivers)
                    {
                        // Online driver folders are only copied to C:; this warning is logged for
                        // every online entry.
                        this._logger.Warn("Driverpath not added as plug and play path to registry.");
                    }
                }
            }

            return retval;
        }

        private string GetWIMPath(string parameterString)
        {
            string imageWimPath = null;

            this._logger.Debug("GetWIMPath() Get wim path from parameter string.");

            if (string.IsNullOrWhiteSpace(parameterString))
            {
                this._logger.Error("Parameter string is null or empty");
                return null;
            }

            _logger.Info("Parameter string: {0}", parameterString);

            // Finds the first .wim, ignoring case. A match at index 0 fails the check below just
            // like no match.
            int wimEntry = parameterString.ToLower().IndexOf(".wim");

            if (wimEntry < 1)
            {
                this._logger.Error("Failed to find (.wim) entry in parameterstring");
                return null;
            }

            char[] charArray = parameterString.ToCharArray();
            Array.Reverse(charArray);

            var reversedParameterString = new string(charArray);
            var z_indexReverse = reversedParameterString.ToLower().IndexOf(":z");
            var httpMode = false;

            // The last z: in the string wins, because the string is searched reversed. Only when
            // there is no z: does the search fall back to the last http.
            if (z_indexReverse < 1)
            {
                this._logger.Error("Failed to find (z:) entry in parameterstring, looking for http");
                z_indexReverse = reversedParameterString.ToLower().IndexOf("ptth");
                if (z_indexReverse < 0)
                {
                    return null;
                }
                httpMode = true;
            }

            // Maps the reversed position back to the start of the match. Example: in
            // "/ImageFile:Z:\Img\os.wim /Index:1", z: is at 11 and .wim at 20, so Substring(11,
            // 13) gives "Z:\Img\os.wim".
            int z_index = parameterString.Length - z_indexReverse - 2;

            if (httpMode)
            {
                // The http marker is four characters long, so the offset is 4 instead of 2; the
                // result starts at the h of http.
                z_index = parameterString.Length - z_indexReverse - 4;
            }

            _logger.Debug("Index (.wim): {0} Index (z:): {1} Index start: {2}", 
                wimEntry, 
                z_indexReverse, 
                z_index);

            // The length runs from the start of the drive or scheme to the end of ".wim", whose
            // four characters are added back.
            imageWimPath = parameterString.Substring(z_index, wimEntry - z_index + 4);
            _logger.Info("Following path was extracted: {0}", imageWimPath);

            return imageWimPath;
        }

        private void Sleep(int milliSeconds)
        {
            int oneSecond = 1000;
            // The loop runs until i reaches the fractional second count, so the time rounds up to
            // whole seconds. 500 ms waits one second, 1500 waits two, and 0 returns at once.
            float seconds = milliSeconds / (float)oneSecond;
            
            for (int i = 0; i < seconds; i++)
            {
                // DoEvents runs once per second before each wait, so the form repaints, key
                // presses and timer ticks are handled, and modal or non-modal forms stay
                // responsive.
                Application.DoEvents();
                Thread.Sleep(oneSecond);
            }
        }
        #endregion
    }
}
