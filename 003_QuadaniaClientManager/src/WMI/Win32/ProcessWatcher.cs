using System;
using System.Management;

namespace WMI.Win32
{
    public delegate void ProcessEventHandler(Win32_Process proc);

    /// <summary>
    /// Raises ProcessCreated and ProcessDeleted for every process started and ended, from the WMI
    /// instance creation and deletion events of Win32_Process (polled every second).
    /// </summary>
    public class ProcessWatcher : ManagementEventWatcher
    {
        public event ProcessEventHandler ProcessCreated;
        public event ProcessEventHandler ProcessDeleted;

        public ProcessWatcher()
        {
            Query = new WqlEventQuery("__InstanceOperationEvent", TimeSpan.FromSeconds(1), "TargetInstance ISA 'Win32_Process'");
            EventArrived += OnEventArrived;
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
