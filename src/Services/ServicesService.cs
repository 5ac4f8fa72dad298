/*
 * Installs, removes, starts and stops Windows services through the installer classes, the service
 * control manager and sc.exe, and reports progress as text through callbacks. Install runs the
 * installer on a worker task, sets restart-on-failure options and then asks the new service to
 * start. Starting and stopping look a service up by its short name in a fresh
 * ServiceController.GetServices list. They then use the two polling helpers at the end to wait for
 * the state they need before acting. The instance methods do this for each service of a
 * FlowInstance.
 */
using BrariNia.Models;
using BrariNia.Tools;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace BrariNia.Services
{
    public class ServicesService
    {
        private string _path;

        public ServicesService(string path)
        {
            _path = path;
        }
        /// <summary>
        /// Every step reports through callback, which is invoked without a null check, so callers
        /// must pass one.
        /// </summary>
        public async Task<bool> InstallAsync(string serviceName, string displayName, string userName, string passWord, string assemblyPath, Action<string> callback)
        {
            bool installed = true;

            try
            {
                await Task.Run(() =>
                {
                    // TransactedInstaller rolls back the installer steps already run if a later
                    // step throws.
                    using (TransactedInstaller transactedInstaller = new TransactedInstaller())
                    {
                        using (ServiceInstallerExtended serviceInstaller = new ServiceInstallerExtended(serviceName, displayName, userName, passWord, assemblyPath))
                        {
                            transactedInstaller.Installers.Add(serviceInstaller);
                            // The executable path goes to the installer as the assemblypath
                            // context parameter, wrapped in quotes so a path with spaces stays one
                            // value.
                            transactedInstaller.Context = new InstallContext(null, new[] { "/assemblypath=\"" + assemblyPath + "\"" });
                            // Install needs a non-null saved-state dictionary, hence the empty
                            // Hashtable.
                            transactedInstaller.Install(new Hashtable());
                        }
                    }
                });

                callback.Invoke("Service '" + displayName + "' installed");

                //Now change failure recovery options to restart service after 15 minutes (but forever) after failure.
                using (Process process = new Process())
                {
                    // Quotes inside the name are backslash-escaped so the quoted name stays one
                    // sc.exe argument; a null name becomes an empty string in the interpolation.
                    string escapedServiceName = serviceName?.Replace("\"", "\\\"");
                    process.StartInfo.FileName = "sc.exe";
                    // reset= 86400 is in seconds, so the failure count clears after one day
                    // without failures. Each restart/900000 waits 900000 ms, which is 15 minutes,
                    // and sc applies the last action to every later failure.
                    process.StartInfo.Arguments = $"failure \"{escapedServiceName}\" reset= 86400 actions= restart/900000/restart/900000/restart/900000";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    // The exit code of sc.exe is not read. An exception from starting it lands in
                    // the catch and sets installed to false, even though the service is already
                    // registered.
                    process.WaitForExit();
                }
            }
            catch(Exception ex)
            {
                callback.Invoke($"Installing service failed '{serviceName}'. Ex={ex}");
                installed = false;
            }

            if (installed)
            {
                try
                {
                    callback.Invoke("Trying to start service '" + serviceName + "'...");
                    await Task.Run(() =>
                    {
                        ServiceController controller = new ServiceController(serviceName);
                        // Start only sends the start request and does not wait for Running, so the
                        // started message means the request was accepted.
                        controller.Start();
                    });

                    callback.Invoke("Service '" + displayName + "' started");
                }
                catch (Exception ex)
                {
                    callback.Invoke($"Starting service failed. Ex={ex}");
                }
            }
            else
            {
                callback.Invoke("Attempt to start service '" + serviceName + "' aborted.");
            }


            // True when the service was installed, even if it did not start; the callback tells
            // which steps failed.
            return installed;
        }

        /// <summary>
        /// Any exception is reported without its details and gives false. This includes the one
        /// ServiceController throws on reading Status when the service does not exist.
        /// </summary>
        public bool UnInstall(string serviceName, string displayName, Action<string> callback)
        {
            try
            {
                ServiceController controller = new ServiceController(serviceName);
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    // Stop returns once the request is sent; the uninstall below does not wait for
                    // the service to reach Stopped.
                    controller.Stop();
                    callback.Invoke("Service '" + displayName + "' stopped");
                }

                using (TransactedInstaller transactedInstaller = new TransactedInstaller())
                {
                    using (ServiceInstallerExtended serviceInstaller = new ServiceInstallerExtended(serviceName))
                    {
                        transactedInstaller.Installers.Add(serviceInstaller);
                        transactedInstaller.Context = new InstallContext(null, new[] { "/u", "/servicename=\"" + serviceName + "\"" });
                        // Uninstall, unlike Install, accepts null for the saved state.
                        transactedInstaller.Uninstall(null);
                    }
                }
                callback.Invoke("Service '" + displayName + "' uninstalled");
                return true;

            }
            catch (Exception)
            {
                callback.Invoke("Failed uninstalling service '" + displayName + "'");
                return false;
            }
        }

        internal bool ServiceExists(string serviceName)
        {
            // Matches only the short service name, with a case-sensitive ordinal comparison, never
            // the display name.
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName) != null;
        }
        /// <summary>
        /// Stop is requested without waiting for Stopped, so services may still be stopping when
        /// this returns true. Exceptions propagate to the caller.
        /// </summary>
        internal async Task<bool> StopInstanceAsync(FlowInstance instance)
        {
            try
            {
                ServiceController[] allServices = ServiceController.GetServices();
                // Services of the instance that are not installed or already stopped are skipped
                // silently.
                foreach (ServiceInstance s in instance.Services)
                {
                    ServiceController service = allServices.FirstOrDefault(c => c.ServiceName == s.ShortName);
                    if(service != null && service.Status != ServiceControllerStatus.Stopped)
                    {
                        // For example, a service in StopPending that reaches Stopped never becomes
                        // Running. The wait then runs all 60 polls and returns false, and Stop is
                        // skipped for it.
                        bool serviceStarted = await IsServiceStarted(service); //Checks state and waits if is transient state
                        if (serviceStarted)
                        {
                            service.Stop();
                        }
                    }
                }

                return true;
            }
            catch(Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// False means one of three things: the service is missing, it did not reach Running within
        /// about 60 seconds, or it did not reach Stopped within up to another 60 seconds after
        /// Stop.
        /// </summary>
        internal async Task<bool> StopServiceAsync(string serviceName)
        {
            try
            {
                ServiceController[] allServices = ServiceController.GetServices();
                ServiceController service = allServices.FirstOrDefault(c => c.ServiceName == serviceName);
                if (service == null)
                {
                    return false;
                }

                // An already stopped service needs no wait. Otherwise a service that does not reach
                // Running within the wait returns false.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    return true;
                }

                bool serviceStarted = await IsServiceStarted(service); //Checks state and waits if is transient state
                if (!serviceStarted)
                {
                    return false;
                }
                service.Stop();
                bool serviceStopped = await IsServiceStopped(service);
                if (!serviceStopped)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// True means a start was requested or the service was already running; Start is not
        /// awaited until Running. The callback, when given, only hears about exceptions, which are
        /// then rethrown.
        /// </summary>
        internal async Task<bool> StartServiceAsync(string serviceName, Action<string> callback = null)
        {
            try
            {
                ServiceController[] allServices = ServiceController.GetServices();
                ServiceController service = allServices.FirstOrDefault(c => c.ServiceName == serviceName);
                if (service == null)
                {
                    return false;
                }

                // An already running service needs no wait. Otherwise this waits up to about 60
                // seconds for Stopped.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }

                bool serviceStopped = await IsServiceStopped(service); //Checks state and waits if is transient state
                if (!serviceStopped)
                {
                    return false;
                }

                service.Start();

                return true;
            }
            catch (Exception ex)
            {
                if (callback != null)
                {
                    callback($"Failed starting service '{serviceName}'. Try starting it manually. " + ex.Message);
                }
                throw;
            }
        }
        /// <summary>
        /// For each installed service of the instance that is not Running, this waits for Stopped
        /// and then requests a start. A service in StartPending that reaches Running is polled for
        /// the full wait and left as it is.
        /// </summary>
        internal async Task<bool> StartInstanceAsync(FlowInstance instance)
        {
            try
            {
                ServiceController[] allServices = ServiceController.GetServices();
                foreach (ServiceInstance s in instance.Services)
                {
                    ServiceController service = allServices.FirstOrDefault(c => c.ServiceName == s.ShortName);
                    if (service != null && service.Status != ServiceControllerStatus.Running)
                    {
                        bool serviceStopped = await IsServiceStopped(service); //Checks state and waits if is transient state
                        if (serviceStopped)
                        {
                            service.Start();
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Polls once per second, at most 60 times, so a service that never reaches Running gives
        /// false after about 60 seconds.
        /// </summary>
        private async Task<bool> IsServiceStarted(ServiceController service)
        {
            if (service.Status == ServiceControllerStatus.Running)
            {
                return true;
            }
            for (int i = 0; service.Status != ServiceControllerStatus.Running && i < 60; i++)
            {
                // A ServiceController caches its Status, so each pass replaces it with a fresh
                // controller from GetServices to see the current state.
                ServiceController[] allServices = ServiceController.GetServices();
                service = allServices.FirstOrDefault(c => c.ServiceName == service.ServiceName);
                // Every state but Running waits another second, Stopped included, so the loop does
                // not end early for a service that will not start.
                switch (service.Status)
                {
                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.StopPending:
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.Paused:
                        await Task.Delay(1000);
                        break;
                    case ServiceControllerStatus.Running:
                        return true;
                    default:
                        await Task.Delay(1000);
                        break;
                }

            }
            return false;
        }
        /// <summary>
        /// Mirrors IsServiceStarted with Stopped as the goal. Running counts as a state to wait
        /// out, so a running service that nobody stops gives false after about 60 seconds.
        /// </summary>
        private async Task<bool> IsServiceStopped(ServiceController service)
        {
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                return true;
            }
            for (int i = 0; service.Status != ServiceControllerStatus.Stopped && i < 60; i++)
            {
                ServiceController[] allServices = ServiceController.GetServices();
                service = allServices.FirstOrDefault(c => c.ServiceName == service.ServiceName);
                switch (service.Status)
                {
                    case ServiceControllerStatus.Stopped:
                        return true;
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.StopPending:
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.Paused:
                    case ServiceControllerStatus.Running:
                        await Task.Delay(1000);
                        break;
                    default:
                        await Task.Delay(1000);
                        break;
                }

            }
            return false;
        }
    }
}
