/*
 * Describes the service to the install helper that Program calls: it runs under LocalSystem,
 * starts only manually, and uses the service name that Program checks before installing or
 * removing.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SekaiVPNService {
    [RunInstaller(true)]
    public class SekaiVPNServiceInstaller : Installer {
        public SekaiVPNServiceInstaller() {
            var processInstaller = new ServiceProcessInstaller {
                Account = ServiceAccount.LocalSystem
            };

            var serviceInstaller = new ServiceInstaller {
                ServiceName = "SekaiVPNService",
                DisplayName = "SekaiVPN Service",
                Description = "SekaiVPN",
                StartType = ServiceStartMode.Manual
            };

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
