using System;
using System.Management;
using log4net;

namespace WMI.Win32
{
    public delegate void ProcessEventHandler(Win32_Process proc);

    /// <summary>
    /// Raises ProcessCreated and ProcessDeleted for every process started and ended, from the WMI
    /// instance creation and deletion events of Win32_Process (polled every second).
    /// </summary>
    public class ProcessWatcher
    {
        private ManagementEventWatcher _watcher;

        public event ProcessEventHandler ProcessCreated;
        public event ProcessEventHandler ProcessDeleted;

        public void Start()
        {
            // WMI events exist on Windows only; elsewhere System.Management's event watcher throws
            // even from its finalizer, so none is created there and no process is watched.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                LogManager.GetLogger(typeof(ProcessWatcher)).Warn("WMI process events are only available on Windows; processes are not watched.");
                return;
            }
            _watcher = new ManagementEventWatcher(new WqlEventQuery("__InstanceOperationEvent", TimeSpan.FromSeconds(1), "TargetInstance ISA 'Win32_Process'"));
            _watcher.EventArrived += OnEventArrived;
            _watcher.Start();
        }

        public void Stop()
        {
            _watcher?.Stop();
        }

        private void OnEventArrived(object sender, EventArrivedEventArgs e)
        {
            var process = new Win32_Process((ManagementBaseObject)e.NewEvent["TargetInstance"]);
            switch (e.NewEvent.ClassPath.ClassName)
            {
                case "__InstanceCreationEvent":
                    ProcessCreated?.Invoke(process);
                    break;
                case "__InstanceDeletionEvent":
                    ProcessDeleted?.Invoke(process);
                    break;
            }
        }
    }
}
