using System.Management;

namespace WMI.Win32
{
    /// <summary>
    /// The WMI class Win32_Process: the properties read of one process instance.
    /// </summary>
    public class Win32_Process
    {
        private readonly ManagementBaseObject _instance;

        public Win32_Process(ManagementBaseObject instance)
        {
            _instance = instance;
        }

        public string Name => (string)_instance["Name"];

        public string ExecutablePath => (string)_instance["ExecutablePath"];

        public uint ProcessId => (uint)_instance["ProcessId"];
    }
}
