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
            try
            {
                Query = new WqlEventQuery("__InstanceOperationEvent", TimeSpan.FromSeconds(1), "TargetInstance ISA 'Win32_Process'");
            }
            catch
            {
                // Without WMI (Mono) the query throws, and so would the finalizer of this half-made watcher, on the
                // finalizer thread, where nothing catches it.
                GC.SuppressFinalize(this);
                throw;
            }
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
