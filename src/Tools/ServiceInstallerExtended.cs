/*
 * Wraps a service installer and a process installer in one Installer so a service can be
 * registered from code, optionally under a user account and with its own executable path. The
 * installers run from the Installers collection when Install or Uninstall is called.
 */
namespace BrariNia.Tools
{
    using System.Collections;
    using System.Configuration.Install;
    using System.ServiceProcess;

    public class ServiceInstallerExtended : Installer
    {
        private string _assemblyPath;

        /// <summary>
        /// Only the service name is set here; the process installer keeps its default account
        /// settings, and the executable path comes from the install context.
        /// </summary>
        public ServiceInstallerExtended(string serviceName)
        {
            var si = new ServiceInstaller
            {
                ServiceName = serviceName
            };

            var spi = new ServiceProcessInstaller();
            Installers.Add(spi);
            Installers.Add(si);
        }

        /// <summary>
        /// Registers the service to start automatically under the given user account, using the
        /// display name also as the description. The assembly path is kept for Install.
        /// </summary>
        public ServiceInstallerExtended(string serviceName, string displayName, string userName, string passWord, string assemblyPath)
        {
            _assemblyPath = assemblyPath;
            var si = new ServiceInstaller
            {
                ServiceName = serviceName,
                Description = displayName,
                DisplayName = displayName,
                StartType = ServiceStartMode.Automatic
            };

            var spi = new ServiceProcessInstaller
            {
                Account = ServiceAccount.User,
                Username = userName,
                Password = passWord
            };
            // Both installers must be in the collection for the base Install and Uninstall to run
            // them.
            Installers.Add(spi);
            Installers.Add(si);
        }

        public override void Install(IDictionary stateSaver)
        {
            // The service executable path is taken from this value, so it must be set before
            // base.Install runs; without a path of its own the context's value stays.
            Context.Parameters["assemblypath"] = _assemblyPath ?? Context.Parameters["assemblypath"];
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }
    }

}
