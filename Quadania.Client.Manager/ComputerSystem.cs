/*
 * Renames the local computer through WMI: it calls Rename on the Win32_ComputerSystem instance for
 * this machine and treats return code 0 as success.
 */
using System;
using System.Management;

namespace Quadania.Client.Manager
{
    public class ComputerSystem
    {
        public static bool Rename(string name)
        {
            ManagementObject computerName = new ManagementObject("Win32_ComputerSystem.Name='" + Environment.MachineName + "'");
            return (Convert.ToInt32(computerName.InvokeMethod("Rename", new object[] { name }))) == 0;
        }

    }	
}
