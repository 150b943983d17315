/*
 * Registers the manager as a Windows service named "quadaNia Client 4" that starts automatically
 * under the LocalSystem account, found by installer tooling through RunInstaller(true). The
 * constructor adds a ServiceInstaller and a ServiceProcessInstaller to this installer's
 * collection. It then removes the EventLogInstaller that ServiceInstaller holds by default, so
 * installing registers no event log source.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace Quadania.Client.Manager
{
    [RunInstaller(true)]
    public class ManagerServiceInstaller : Installer
    {
        public ManagerServiceInstaller()
        {
            // service installier
            var serviceInstaller = new ServiceInstaller();

            // service account mgr
            var serviceProcessInstaller = new ServiceProcessInstaller();

            // service af service
            serviceInstaller.ServiceName = "quadaNia Client 4";

            serviceInstaller.DisplayName = "quadaNia Client 4.0";

            serviceInstaller.StartType = ServiceStartMode.Automatic;
            
            // mere
            this.Installers.Add(serviceInstaller);
            
            // local system
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            // LocalSystem takes no credentials, so both stay null.
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;

            // mere mere
            this.Installers.Add(serviceProcessInstaller);

            // handle EventLogInstaller
            EventLogInstaller logInstaller = null;

            // loop to find logInstaller
            foreach (var installer in serviceInstaller.Installers)
            {
                // The match is kept and removed after the loop, because removing from
                // serviceInstaller.Installers while enumerating it would break the enumeration.
                var eventLogInstaller = installer as EventLogInstaller;

                if (eventLogInstaller != null)
                {
                    // found
                    logInstaller = eventLogInstaller;
                    break;
                }
            }

            // need check
            if (logInstaller != null)
            {
                // remove from serviceInstaller.Installers
                serviceInstaller.Installers.Remove(logInstaller);
            }
        }
    }
}
