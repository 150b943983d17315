using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Quadania.Client.NewTray.Interfaces.ViewModel;
using Quadania.Client.NewTray.Models;

namespace Quadania.Client.NewTray.ViewModel
{
    /// <summary>
    /// The information page. The support button shows only with a support address and each extra
    /// button only with a text; the system values count as loading until the first refresh.
    /// </summary>
    public class InformationViewModel : BindableBase, IInformationViewModel
    {
        private string _cpuBarForeColor;
        private int _cpuBarValue;
        private string _cpuText;
        private string _diskDriveBarForeColor;
        private int _diskDriveBarValue;
        private string _diskdriveText;
        private string _ipAdress;
        /// <summary>
        /// This starts true, so the view shows the loading state until the first refresh sets it to
        /// false.
        /// </summary>
        private bool _isSystemInfoLoading = true;
        private string _memoryBarForeColor;
        private int _memoryBarValue;
        private string _memoryText;
        private decimal _reliability;
        private IEnumerable<TaskData> _tasks;

        /// <summary>
        /// These auto-properties raise no change notification, so bindings to them and to the three
        /// visibility properties read them only once, when binding starts. Set the texts and the
        /// address before the view model is assigned.
        /// </summary>
        public string ButtonExtra1Text { get; set; }
        public string ButtonExtra2Text { get; set; }
        public string ClientVersion { get; set; }
        public ICommand CommandPromptCommand { get; set; }
        public ICommand ContactSupportCommand { get; set; }
        public ICommand ReliabilityHistoryCommand { get; set; }
        public string Computername { get; set; }
        public ICommand ExtraButton1Command { get; set; }
        public ICommand ExtraButton2Command { get; set; }
        public string MailAddress { get; set; }
        public string Operatingsystem { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Null, empty or whitespace-only text hides the button. For example, an address of "  "
        /// collapses the support button.
        /// </summary>
        public Visibility ContactSupportVisibility => string.IsNullOrWhiteSpace(MailAddress) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ExtraButton1Visibility => string.IsNullOrWhiteSpace(ButtonExtra1Text) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ExtraButton2Visibility => string.IsNullOrWhiteSpace(ButtonExtra2Text) ? Visibility.Collapsed : Visibility.Visible;

        public string CPUBarForeColor
        {
            get => _cpuBarForeColor;
            set => SetProperty(ref _cpuBarForeColor, value);
        }

        public int CPUBarValue
        {
            get => _cpuBarValue;
            set => SetProperty(ref _cpuBarValue, value);
        }

        public string CPUText
        {
            get => _cpuText;
            set => SetProperty(ref _cpuText, value);
        }

        public string DiskDriveBarForeColor
        {
            get => _diskDriveBarForeColor;
            set => SetProperty(ref _diskDriveBarForeColor, value);
        }

        public int DiskDriveBarValue
        {
            get => _diskDriveBarValue;
            set => SetProperty(ref _diskDriveBarValue, value);
        }

        public string DiskdriveText
        {
            get => _diskdriveText;
            set => SetProperty(ref _diskdriveText, value);
        }

        public string IpAdress
        {
            get => _ipAdress;
            set => SetProperty(ref _ipAdress, value);
        }

        public bool IsSystemInfoLoading
        {
            get => _isSystemInfoLoading;
            set
            {
                // SystemInfoInitialized has no field of its own and is derived from this flag.
                // Without this line, bindings to it would go stale.
                SetProperty(ref _isSystemInfoLoading, value);
                OnPropertyChanged(nameof(SystemInfoInitialized));
            }
        }

        public string MemoryBarForeColor
        {
            get => _memoryBarForeColor;
            set => SetProperty(ref _memoryBarForeColor, value);
        }

        public int MemoryBarValue
        {
            get => _memoryBarValue;
            set => SetProperty(ref _memoryBarValue, value);
        }

        public string MemoryText
        {
            get => _memoryText;
            set => SetProperty(ref _memoryText, value);
        }

        public decimal Reliability
        {
            get => _reliability;
            set => SetProperty(ref _reliability, value);
        }

        /// <summary>
        /// This is always the inverse of IsSystemInfoLoading.
        /// </summary>
        public bool SystemInfoInitialized => !IsSystemInfoLoading;

        public IEnumerable<TaskData> Tasks
        {
            get => _tasks;
            set => SetProperty(ref _tasks, value);
        }
    }
}
