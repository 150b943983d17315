using System;
using System.Linq;
using System.Management;

namespace Quadania.Common
{
    public static class ManagementObjectHelper
    {
        /// <summary>
        /// The hardware UUID from WMI (Win32_ComputerSystemProduct). Item1 tells whether it was read, Item3 holds the
        /// error when it was not (WMI is not there off Windows).
        /// </summary>
        public static (bool, Guid, Exception) GetUUID()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    var product = searcher.Get().Cast<ManagementObject>().First();
                    return (true, new Guid((string)product["UUID"]), null);
                }
            }
            catch (Exception ex)
            {
                return (false, Guid.Empty, ex);
            }
        }
    }
}
