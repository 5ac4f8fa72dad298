/*
 * Uses Microsoft.Web.Administration to create, start, stop and delete the IIS sites, applications
 * and application pools of Flow and InVision instances. Each call opens its own ServerManager, so
 * no IIS state is kept between calls. The create methods first write the app's appsettings.json
 * through AppSettingsService, after ArchiveService copies the files for Flow apps. They then add
 * or reuse the pool and the application. Delete and create steps report progress and failures as
 * text through a callback, while the pool state helpers answer with a bool.
 */
using BrariNia.Models;
using DalvaRen;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BrariNia.Services
{
    /// <summary>
    /// The IIS sites, applications and application pools of the instances. Each application runs
    /// in a pool of its own, named after it, as the instance's service user.
    /// </summary>
    public class IISService
    {
        private readonly string _path;
        private readonly ArchiveService _archiveService;
        private readonly AppSettingsService _appSettingsService = new AppSettingsService();

        public IISService(string path, ArchiveService archiveService)
        {
            _path = path;
            _archiveService = archiveService;
        }

        public ObservableCollection<Site> LoadAvailableSites()
        {
            return new ServerManager().Sites.OrderBy(s => s.Name).ToObservableCollection();
        }

        public bool ApplicationPoolExists(string name)
        {
            using var serverManager = new ServerManager();
            return serverManager.ApplicationPools[name] != null;
        }

        public bool ApplicationExists(string siteName, string applicationName)
        {
            using var serverManager = new ServerManager();
            // Applications are keyed by path with a leading slash, so "suffix/anaxes" is looked up
            // as "/suffix/anaxes"; a missing site gives false.
            return serverManager.Sites[siteName]?.Applications["/" + applicationName] != null;
        }

        public bool StartAppPool(string name)
        {
            return SetAppPoolState(name, ObjectState.Started);
        }

        public bool StopAppPool(string name)
        {
            return SetAppPoolState(name, ObjectState.Stopped);
        }

        private bool SetAppPoolState(string name, ObjectState state)
        {
            try
            {
                using var serverManager = new ServerManager();
                var pool = serverManager.ApplicationPools[name];
                if (pool == null)
                {
                    return false;
                }
                // Start or Stop is called only when the state differs. The result re-reads State,
                // so a pool still starting or stopping reports false.
                if (pool.State != state)
                {
                    if (state == ObjectState.Started) pool.Start(); else pool.Stop();
                }
                return pool.State == state;
            }
            catch (Exception)
            {
                // Any exception from IIS counts as failure instead of reaching the caller.
                return false;
            }
        }

        public void DeleteWebSiteApplication(string siteName, string applicationName, Action<string> callback)
        {
            Delete($"application '{applicationName}' of web site '{siteName}'", callback, serverManager =>
            {
                // A missing site and a missing application both end in the "No ... found" message,
                // not an error.
                var applications = serverManager.Sites[siteName]?.Applications;
                var application = applications?["/" + applicationName];
                if (application == null) return false;
                applications.Remove(application);
                return true;
            });
        }

        public void DeleteApplicationPool(string name, Action<string> callback)
        {
            Delete($"application pool '{name}'", callback, serverManager =>
            {
                var pool = serverManager.ApplicationPools[name];
                if (pool == null) return false;
                serverManager.ApplicationPools.Remove(pool);
                return true;
            });
        }

        public void DeleteWebSite(string name, Action<string> callback)
        {
            Delete($"web site '{name}'", callback, serverManager =>
            {
                var site = serverManager.Sites[name];
                if (site == null) return false;
                serverManager.Sites.Remove(site);
                return true;
            });
        }

        /// <summary>
        /// Runs the removal on a new ServerManager and commits only when something was removed.
        /// Exceptions from the removal or the commit are reported through the callback instead of
        /// thrown.
        /// </summary>
        private void Delete(string what, Action<string> callback, Func<ServerManager, bool> remove)
        {
            try
            {
                using var serverManager = new ServerManager();
                if (!remove(serverManager))
                {
                    callback($"No {what} found to delete.");
                    return;
                }
                serverManager.CommitChanges();
                callback($"Deleted {what}.");
            }
            catch (Exception ex)
            {
                callback($"Failed deleting {what}. Ex={ex}");
            }
        }

        /// <summary>
        /// A new site answers http on port 80 for the host, from a folder of its own.
        /// </summary>
        public Site CreateOrGetWebSite(string name, string host)
        {
            // An existing site is returned unchanged, whatever its host. Example: name "Flow" with
            // host "flow.local" creates the folder _path\WebSites\Flow and the binding
            // "*:80:flow.local".
            using var serverManager = new ServerManager();
            var site = serverManager.Sites[name];
            if (site == null)
            {
                var physicalPath = Path.Combine(_path, "WebSites", name);
                Directory.CreateDirectory(physicalPath);
                site = serverManager.Sites.Add(name, "http", $"*:80:{host}", physicalPath);
                serverManager.CommitChanges();
            }
            return site;
        }

        /// <summary>
        /// The InVision client: its settings go into clientPath\appsettings.json, and it runs as
        /// the application "/instance" in a pool named after the instance.
        /// </summary>
        public async Task CreateInvisionWebAppAsync(string siteName, string instance, Action<string> callback, List<KeyValuePair<string, object>> appSettings, string serviceUser, string encryptedPassword, string clientPath)
        {
            // ChangeAppSettings runs on a worker thread and finishes before IIS gets the
            // application at clientPath.
            await Task.Run(() => _appSettingsService.ChangeAppSettings(Path.Combine(clientPath, "appsettings.json"), appSettings, callback, instance));
            CreateApplication(siteName, "/" + instance, instance, clientPath, serviceUser, encryptedPassword, callback);
        }

        /// <summary>
        /// One Flow web app: copied from sourcePath to targetFolder, given the settings, and run as
        /// "/suffix/appName" (or "/appName") in the pool "site[.suffix].appName", the addresses
        /// VariablesHelper.GetFlow builds.
        /// </summary>
        public async Task<ApplicationInstance> CreateFlowWebAppAsync(string siteName, string appName, Action<string> callback, string sourcePath, List<KeyValuePair<string, object>> appSettings, string userName, string encryptedPassword, string suffix, string targetFolder)
        {
            // Example: site "Flow", suffix "test" and app "anaxes" give application "test/anaxes"
            // and pool "Flow.test.anaxes". With a blank suffix they are "anaxes" and
            // "Flow.anaxes".
            var hasSuffix = !string.IsNullOrWhiteSpace(suffix);
            var applicationName = hasSuffix ? suffix + "/" + appName : appName;
            var poolName = siteName + (hasSuffix ? "." + suffix : string.Empty) + "." + appName;
            // A failed copy stops here, before any settings file is written or IIS is changed.
            if (!await _archiveService.CopyFilesRecursivelyAsync(sourcePath, targetFolder, callback))
            {
                throw new Exception($"Failed to publish {appName}.");
            }
            await Task.Run(() => _appSettingsService.ChangeAppSettings(Path.Combine(targetFolder, "appsettings.json"), appSettings, callback, poolName));
            CreateApplication(siteName, "/" + applicationName, poolName, targetFolder, userName, encryptedPassword, callback);
            // The returned pool name is the one StartInstanceAsync, StopInstance and
            // GetIsFlowInstanceStarted later look up.
            return new ApplicationInstance { ApplicationName = applicationName, ApplicationPoolName = poolName };
        }

        private void CreateApplication(string siteName, string applicationPath, string poolName, string physicalPath, string userName, string encryptedPassword, Action<string> callback)
        {
            try
            {
                callback($"Creating web application '{applicationPath}' in web site '{siteName}'...");
                using var serverManager = new ServerManager();
                var site = serverManager.Sites[siteName] ?? throw new Exception($"Web site '{siteName}' not found.");
                // An existing pool or application is reused and its identity and pool assignment
                // overwritten, so running again for the same path updates it instead of failing.
                var pool = serverManager.ApplicationPools[poolName] ?? serverManager.ApplicationPools.Add(poolName);
                pool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                pool.ProcessModel.UserName = userName;
                // The pool runs as a SpecificUser and is given the plain password, so the stored
                // encrypted text is decrypted here; an empty text gives an empty password.
                pool.ProcessModel.Password = EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(encryptedPassword));
                var application = site.Applications[applicationPath] ?? site.Applications.Add(applicationPath, physicalPath);
                application.ApplicationPoolName = poolName;
                serverManager.CommitChanges();
                callback($"Web application '{applicationPath}' created in application pool '{poolName}'.");
            }
            catch (Exception ex)
            {
                callback($"Failed creating web application '{applicationPath}'. Ex={ex}");
                // The failure is reported and then rethrown, so the calling create method fails
                // too.
                throw;
            }
        }

        public bool GetIsFlowInstanceStarted(FlowInstance instance)
        {
            try
            {
                using var serverManager = new ServerManager();
                // An instance with no applications counts as not started, and a pool missing from
                // IIS counts as not running.
                return instance.Applications.Count > 0
                    && instance.Applications.All(a => serverManager.ApplicationPools[a.ApplicationPoolName]?.State == ObjectState.Started);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts every pool of the instance; true when all of them run.
        /// </summary>
        public Task<bool> StartInstanceAsync(FlowInstance instance)
        {
            // ToList starts every pool before All checks the results; a lazy All would stop at the
            // first pool that fails. With no applications this yields true, unlike
            // GetIsFlowInstanceStarted.
            return Task.Run(() => instance.Applications.Select(a => StartAppPool(a.ApplicationPoolName)).ToList().All(started => started));
        }

        public void StopInstance(FlowInstance instance)
        {
            // StopAppPool results are ignored, so a missing or failing pool does not stop the
            // loop.
            foreach (var application in instance.Applications)
            {
                StopAppPool(application.ApplicationPoolName);
            }
        }
    }
}
