/*
 * Deploys one instance from a zip package and lets the user link a flow instance to it.
 * InstallAsync runs its steps in a fixed order: it unzips into path/InVision/instance and creates
 * the database from the bundled template. It then builds one settings list with
 * ConstructInvisionAppSettings, creates the web app, grants the service user logon rights, and
 * writes each service's appsettings.json before installing that service. Last come the API keys.
 * Progress text goes to the caller's callback, while spinner and completion state go out as
 * events. SelectFlowInstance opens a dialog whose result comes back through OnSelected, and the
 * selection together with UseDefaultTenantId decides TenantId.
 */
using System;
using BrariNia.Services;
using Prism.Commands;
using BrariNia.Models;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using DalvaRen;
using System.Collections.Generic;
using BrariNia.Modules.ConnectFlow;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.IO;
using Dapper;

namespace BrariNia
{
    /// <summary>
    /// Bindable supplies SetProperty, which every property below calls to store its new value.
    /// </summary>
    public class InvisionViewModel : Bindable
    {
        /// <summary>
        /// These services come from the constructor and are kept for InstallAsync, which uses them
        /// to unzip, create the web app and install services. InstallAsync creates its database,
        /// settings and security helpers itself on each call.
        /// </summary>
        private readonly ArchiveService _archiveService;
        private readonly IISService _iisService;
        private readonly ServicesService _servicesService;

        /// <summary>
        /// OnSelected raises this after a completed dialog, passing the flow instance and tenant id
        /// the dialog returned, not the entry it looked up in FlowInstances.
        /// </summary>
        public event EventHandler<(FlowInstance flowInstance, string tenantId)> ConnectFlowToInvision;
        private void RaiseConnectFlowToInvision(FlowInstance flowInstance, string tenantId)
        {
            ConnectFlowToInvision?.Invoke(this, (flowInstance, tenantId));
        }

        public event EventHandler InvisionInstallStatusClear;
        private void RaiseInvisionInstallStatusClear()
        {
            InvisionInstallStatusClear?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// InstallAsync raises this first; RaiseActivateSpinner always passes the same fixed string
        /// as the argument.
        /// </summary>
        public event EventHandler<string> ActivateSpinner;
        private void RaiseActivateSpinner()
        {
            ActivateSpinner?.Invoke(this, "InstallInVision");
        }

        /// <summary>
        /// Raised from InstallAsync's finally block, so it follows every ActivateSpinner, including
        /// early returns and exceptions.
        /// </summary>
        public event EventHandler DeactivateSpinner;
        private void RaiseDeactivateSpinner()
        {
            DeactivateSpinner?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// InstallAsync raises this with true and a message when it reaches its end, or with false
        /// and the exception message when a step throws. The two early returns, for no template and
        /// no connection string, raise nothing.
        /// </summary>
        public event EventHandler<(bool success, string errorMessage)> InvisionInstallComplete;
        private void RaiseInvisionInstallComplete(bool success, string errorMessage)
        {
            InvisionInstallComplete?.Invoke(this, (success, errorMessage));
        }

        /// <summary>
        /// The dialog and its view exist only while the flow selection window is open, and both
        /// close paths reset them to null.
        /// </summary>
        private Window _dialog;
        private ConnectFlowView _connectFlowToInvisionContent;
        /// <summary>
        /// This is true only while OnSelected assigns SelectedFlowInstance, so the setter leaves
        /// TenantId as the dialog chose it.
        /// </summary>
        private bool _connectingFlowToInvision = false;
        public InvisionViewModel(ArchiveService archiveService, IISService iISService, ServicesService servicesService)
        {
            this._archiveService = archiveService;
            _iisService = iISService;
            _servicesService = servicesService;

            // The clear command is enabled only while a flow instance is selected, and the
            // SelectedFlowInstance setter re-checks this on every change.
            ClearFlowInstanceCommand = new DelegateCommand(ClearFlowInstance, () => SelectedFlowInstance != null);
        }

        #region Public Properties

        private string _adminUser;
        public string AdminUser
        {
            get
            {
                return _adminUser;
            }
            set
            {
                SetProperty(ref _adminUser, value, nameof(AdminUser));
            }
        }

        private string _adminUserFullName;
        public string AdminUserFullName
        {
            get
            {
                return _adminUserFullName;
            }
            set
            {
                SetProperty(ref _adminUserFullName, value, nameof(AdminUserFullName));
            }
        }

        private string _tenantId;
        public string TenantId
        {
            get
            {
                return _tenantId;
            }
            set
            {
                SetProperty(ref _tenantId, value, nameof(TenantId));
            }
        }

        private bool _useDefaultTenantId;
        public bool UseDefaultTenantId
        {
            get
            {
                return _useDefaultTenantId;
            }
            set
            {
                SetProperty(ref _useDefaultTenantId, value, nameof(UseDefaultTenantId));

                // Turning the flag on copies the selected instance's default tenant id. Turning it
                // off, or turning it on with nothing selected, sets TenantId to null and discards
                // any value entered earlier.
                if (value && _selectedFlowInstance != null)
                {
                    TenantId = _selectedFlowInstance.DefaultTenantId;
                }
                else
                {
                    TenantId = null;
                }
            }
        }

        private ObservableCollection<FlowInstance> _flowInstances;
        public ObservableCollection<FlowInstance> FlowInstances
        {
            get
            {
                return _flowInstances;
            }
            set
            {
                SetProperty(ref _flowInstances, value, nameof(FlowInstances));
            }
        }

        private FlowInstance _selectedFlowInstance;
        public FlowInstance SelectedFlowInstance {
            get
            {
                return _selectedFlowInstance;
            }
            set {
                SetProperty(ref _selectedFlowInstance, value, nameof(SelectedFlowInstance));

                // While OnSelected applies the dialog's result this block is skipped. Otherwise a
                // new non-null selection with UseDefaultTenantId on takes its default tenant id,
                // and any other case clears TenantId.
                if (!_connectingFlowToInvision)
                {
                    if (value != null && _useDefaultTenantId)
                    {
                        TenantId = _selectedFlowInstance.DefaultTenantId;
                    }
                    else
                    {
                        TenantId = null;
                    }
                }

                // This lets the clear command re-evaluate its condition, so bound controls follow
                // the selection.
                ClearFlowInstanceCommand.RaiseCanExecuteChanged();
            }
        }

        private string _statusText;
        public string StatusText
        {
            get
            {
                return _statusText;
            }
            set
            {
                SetProperty(ref _statusText, value, nameof(StatusText));
            }
        }

        public DelegateCommand ClearFlowInstanceCommand { get; set; }

        #endregion

        #region Private methods
        /// <summary>
        /// Setting SelectedFlowInstance to null already clears TenantId unless a connection is in
        /// progress; the explicit assignment clears it in that case too.
        /// </summary>
        private void ClearFlowInstance()
        {
            SelectedFlowInstance = null;
            TenantId = null;
        }

        /// <summary>
        /// Inserts each API key of SelectedFlowInstance into pbFlow_ApiKey of the given database
        /// and reports problems as Items instead of throwing, so an empty list means success. Any
        /// exception, including one from opening the connection or from a null selection, becomes a
        /// single Item keyed Exception that holds the full exception text.
        /// </summary>
        public async Task<List<Item>> InsertApiKeysAsync(string connectionString)
        {
            List<Item> errors = new List<Item>();
            try
            {
                // A selection without a key list yields one nokeys item, and no connection is
                // opened.
                if (SelectedFlowInstance.ApiKeys == null)
                {
                    return new List<Item>
                    {
                        new Item("nokeys", "Failed inserting api-keys to Invision - no api keys found for Flow Instance.")
                    };
                }

                using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // The insert runs only when no row with that policy type exists, so reruns
                    // keep existing keys and their values. Name is filled with the policy type as
                    // well.
                    var sql = @"
IF NOT EXISTS (SELECT 1 FROM pbFlow_ApiKey WHERE PolicyType = @policyType)
BEGIN
    INSERT INTO pbFlow_ApiKey(PolicyType, Name, Value) VALUES(@policyType, @policyType, @value)
END
";
                    // Keys are inserted one at a time on the same open connection. An exception on
                    // one key stops the loop, and keys already inserted stay in place.
                    foreach (var apiKey in SelectedFlowInstance.ApiKeys)
                    {
                        await conn.ExecuteAsync(sql, new { policyType = apiKey.policyType, value = apiKey.value });
                    }
                }

                return errors;
            }
            catch (Exception ex)
            {
                return new List<Item>
                {
                    new Item("Exception", ex.ToString())
                };
            }
        }

        /// <summary>
        /// Opens the flow selection dialog without blocking the caller. The view model's Load is
        /// given a callback that routes the dialog's result to OnSelected, and the Closed handler
        /// covers the user closing the window instead.
        /// </summary>
        public void SelectFlowInstance()
        {
            _connectFlowToInvisionContent = new ConnectFlowView(this);

            _dialog = new Window
            {
                Content = _connectFlowToInvisionContent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Connect Flow Instance to Invision"
            };

            _connectFlowToInvisionContent.ViewModel.Load((callback) =>
            {
                OnSelected(callback);
            });

            _dialog.Closed += OnDeployDialog_Closed;

            _dialog.Height = 200;
            _dialog.Width = 600;
            // The main window owns the dialog, which CenterOwner needs in order to center the
            // dialog over it.
            _dialog.Owner = Application.Current.MainWindow;
            _dialog.Show();
        }

        /// <summary>
        /// Handles the dialog's result. The Closed handler is detached and the window closed and
        /// dropped first, whatever the result; only a completed result changes the selection and
        /// raises ConnectFlowToInvision.
        /// </summary>
        void OnSelected((bool completed, FlowInstance flowInstance, string tenantId) callback)
        {
            _dialog.Closed -= OnDeployDialog_Closed; // Remove to avoid CancelCallback after successfully deploy
            _dialog.Close();

            _connectFlowToInvisionContent = null;
            _dialog = null;

            if (callback.completed)
            {
                _connectingFlowToInvision = true;

                // The match is by Name against FlowInstances, and with no match the selection
                // becomes null. The flag set around this assignment stops the setter from
                // overwriting TenantId.
                SelectedFlowInstance = FlowInstances.FirstOrDefault(i => i.Name == callback.flowInstance.Name);

                _connectingFlowToInvision = false;

                RaiseConnectFlowToInvision(callback.flowInstance, callback.tenantId);
            }
        }

        /// <summary>
        /// Runs when the user closes the dialog without a result. It detaches itself and clears
        /// both references, so the next SelectFlowInstance starts from new objects.
        /// </summary>
        void OnDeployDialog_Closed(object sender, EventArgs e)
        {
            _dialog.Closed -= OnDeployDialog_Closed;
            _dialog.Close();

            _connectFlowToInvisionContent = null;
            _dialog = null;
        }

        /// <summary>
        /// Deploys the instance described by im and returns im on success, or null when a step
        /// fails, with progress and error text sent to callback. Heavy steps run through Task.Run
        /// and are awaited one after another, because later steps use earlier outputs such as the
        /// extracted files, the connection string and appSettings.
        /// </summary>
        public async Task<InvisionMetaData> InstallAsync(InvisionMetaData im, Action<string> callback)
        {
            // These helpers are created fresh for each call and are not shared with other methods.
            DatabaseService dbService = new DatabaseService();
            AppSettingsService asService = new AppSettingsService();
            SecurityService security = new SecurityService();

            try
            {
                RaiseActivateSpinner();

                // unzip all file to the folder
                var fileBytes = File.ReadAllBytes(im.General.fileName);
                // For example, path C:\Apps with instance Prod gives C:\Apps\InVision\Prod, and
                // every later file and folder path is built from it.
                string targetPath = Path.Combine(im.General.path, "InVision", im.instance);
                // unzip and replace all existing
                await Task.Run(() => _archiveService.Unzip(targetPath, fileBytes, callback));

                // search for a local file that contains the database_schema and use that
                var dbLocalFiles = Directory.GetFiles(targetPath);
                // The template is looked up only in the top level of the extracted folder, by a
                // case-insensitive match on the file name ending.
                var file = dbLocalFiles.FirstOrDefault(f => f.EndsWith("pbInvision_Master.bacpac", StringComparison.OrdinalIgnoreCase));

                if (file == null)
                {
                    callback("No database template(file) found for this version (" + Path.GetFileNameWithoutExtension(im.General.fileName) + "), unable to create database, deployment canceled.");
                    // This returns null without raising InvisionInstallComplete, though the
                    // finally block still stops the spinner.
                    return null;
                }
                // database
                var dbName = string.IsNullOrWhiteSpace(im.Database.databaseName) ? $"pbInVision_{im.instance}" : im.Database.databaseName;
                // When databaseName is blank the name defaults to pbInVision_ plus the instance,
                // so instance Prod gives pbInVision_Prod. Only Item1 of the result, the connection
                // string, is used, and a blank one ends the install below.
                var connectionString = (await Task.Run(async () => await dbService.CreateDatabaseAsync(im.Database.databaseServer, dbName, im.Database.databaseUser, im.Database.databasePassword, file, callback))).Item1;

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    callback("Unable to create or connect to database, deployment cancelled.");
                    return null;
                }
                // Built once from im and the new connection string, then reused for the web app
                // and for every service's appsettings.json.
                var appSettings = ConstructInvisionAppSettings(im, connectionString);

                // iis
                await Task.Run(async () => await _iisService.CreateInvisionWebAppAsync(im.IIS.websiteName, im.instance, callback, appSettings, im.General.serviceUser, im.General.serviceUserPassword, Path.Combine(targetPath, "Client")));

                // Grant Logon as a service to user
                try
                {
                    security.GrantUserLogonAsAService(im.General.serviceUser);
                    callback("Granted logon as a service successfully!");
                }
                catch (Exception)
                {
                    // The retry counter starts at 1 and the loop runs while it is below 11, so up
                    // to ten retries follow the first failure, each after a 3 second wait, about
                    // 30 seconds at most. The counter rises only when a retry fails.
                    bool granted = false;
                    int retries = 1;

                    while (retries < 11 && !granted)
                    {
                        try
                        {
                            callback($"Failed granting logon as a service, retrying ({retries}) ...");
                            await Task.Delay(3000);
                            security.GrantUserLogonAsAService(im.General.serviceUser);
                            granted = true;
                        }
                        catch
                        {
                            retries++;
                        }
                    }

                    // Even after every retry fails the install goes on, and the user is only told
                    // to set the logon right by hand.
                    if (!granted)
                    {
                        callback("Unable to grant logon as a services - log on to the service manually.");
                    }
                }

                // services
                await Task.Run(() => asService.ChangeAppSettings(Path.Combine(targetPath, "Services", "Worker", "appsettings.json"), appSettings, callback, im.instance + ".Worker"));
                // Each of the four services has its appsettings.json written first, with instance
                // plus service name as the last argument, and is then installed. Service names are
                // a prefix (PBW, PBD, PBS, PBSC) plus the instance, and the stored service
                // password is decrypted and turned back into a plain string for each install.
                await Task.Run(async () => await _servicesService.InstallAsync($"PBW{im.instance}", $"Pelrovan InVision Worker {im.instance}", im.General.serviceUser, EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(im.General.serviceUserPassword)), Path.Combine(targetPath, "Services", "Worker", "worker.exe"), callback));
                await Task.Run(() => asService.ChangeAppSettings(Path.Combine(targetPath, "Services", "Dispatcher", "appsettings.json"), appSettings, callback, im.instance + ".Dispatcher"));
                await Task.Run(async () => await _servicesService.InstallAsync($"PBD{im.instance}", $"Pelrovan InVision Dispatcher {im.instance}", im.General.serviceUser, EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(im.General.serviceUserPassword)), Path.Combine(targetPath, "Services", "Dispatcher", "dispatcher.exe"), callback));
                await Task.Run(() => asService.ChangeAppSettings(Path.Combine(targetPath, "Services", "SystemWorker", "appsettings.json"), appSettings, callback, im.instance + ".SystemWorker"));
                await Task.Run(async () => await _servicesService.InstallAsync($"PBS{im.instance}", $"Pelrovan InVision System Worker {im.instance}", im.General.serviceUser, EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(im.General.serviceUserPassword)), Path.Combine(targetPath, "Services", "SystemWorker", "systemworker.exe"), callback));
                await Task.Run(() => asService.ChangeAppSettings(Path.Combine(targetPath, "Services", "Scheduler", "appsettings.json"), appSettings, callback, im.instance + ".Scheduler"));
                await Task.Run(async () => await _servicesService.InstallAsync($"PBSC{im.instance}", $"Pelrovan InVision Scheduler {im.instance}", im.General.serviceUser, EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(im.General.serviceUserPassword)), Path.Combine(targetPath, "Services", "Scheduler", "scheduler.exe"), callback));

                // API keys are inserted only when a flow tenant id is set, and they come from
                // SelectedFlowInstance, not from im. Any returned errors go to callback but do not
                // change the success result raised below.
                if (!string.IsNullOrWhiteSpace(im.Flow.TenantId))
                {
                    List<Item> errors = await InsertApiKeysAsync(connectionString);
                    if (errors.Any())
                    {
                        foreach (var error in errors)
                        {
                            callback(error.value);
                        }
                    }
                }

                RaiseInvisionInstallComplete(true, $"Invision '{im.instance}' installed successfully");
                return im;
            }
            catch (Exception ex)
            {
                // Any step that throws ends the install here with the exception message, and steps
                // already done are not undone.
                RaiseInvisionInstallComplete(false, ex.Message);
                return null;
            }
            finally
            {
                RaiseDeactivateSpinner();
            }
        }

        /// <summary>
        /// Builds the flat list of configuration keys written to the web app and to every service.
        /// Keys are colon-separated section paths, and WriteTo[0] addresses the first logging sink
        /// entry by index. Values are copied from im as they are, including empty ones.
        /// </summary>
        public List<KeyValuePair<string, object>> ConstructInvisionAppSettings(InvisionMetaData im, string connectionString)
        {
            List<KeyValuePair<string, object>> appSettings = new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("ServiceHosting:Infrastructure", "WindowsService"),
                new KeyValuePair<string, object>("ServiceHosting:RunMode", "Continuous"),
                new KeyValuePair<string, object>("ServiceHosting:IdleBeforeTerminationMinutes", 15),
                new KeyValuePair<string, object>("ServiceHosting:MaxConcurrentJobs", 1000),
                new KeyValuePair<string, object>("ServiceHosting:ConcurrentJobsBackoffThreshold", 10),
                // Logging
                new KeyValuePair<string, object>("Serilog:WriteTo[0]:Args:connectionString", connectionString),
                new KeyValuePair<string, object>("ConnectionStrings:InvisionModel", connectionString),
                // Flow
                new KeyValuePair<string, object>("Flow:TenantId", im.Flow.TenantId),
                new KeyValuePair<string, object>("Flow:Api:MetadataEndpointAddress", im.Flow.Api.MetadataEndpointAddress),
                new KeyValuePair<string, object>("Flow:Api:ExecutionEndpointAddress", im.Flow.Api.ExecutionEndpointAddress),
                new KeyValuePair<string, object>("Flow:Designer:BaseUri", im.Flow.Designer.BaseUri),
                new KeyValuePair<string, object>("Flow:Portal:BaseUri", im.Flow.Portal.BaseUri),
                // EventBus
                new KeyValuePair<string, object>("EventBus:EventBusType", im.EventBusSettings.EventBusType),
                new KeyValuePair<string, object>("EventBus:AzureServiceBus:DispatcherQueue:ConnectionString", im.EventBusSettings.AzureServiceBus.DispatcherQueue),
                new KeyValuePair<string, object>("EventBus:AzureServiceBus:WorkerQueue:ConnectionString", im.EventBusSettings.AzureServiceBus.WorkerQueue),
                new KeyValuePair<string, object>("EventBus:AzureServiceBus:SystemWorkerQueue:ConnectionString", im.EventBusSettings.AzureServiceBus.SystemWorkerQueue),
                new KeyValuePair<string, object>("EventBus:AzureServiceBus:SchedulerQueue:ConnectionString", im.EventBusSettings.AzureServiceBus.SchedulerQueue),
                new KeyValuePair<string, object>("EventBus:AzureServiceBus:BroadcastTopic:ConnectionString", im.EventBusSettings.AzureServiceBus.BroadcastTopic),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:HostName", im.EventBusSettings.RabbitMQ.HostName),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:VirtualHost", im.EventBusSettings.RabbitMQ.VirtualHost),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:UserName", im.EventBusSettings.RabbitMQ.UserName),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:Password", im.EventBusSettings.RabbitMQ.Password),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:RetryCount", im.EventBusSettings.RabbitMQ.RetryCount),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:DispatcherQueue", im.EventBusSettings.RabbitMQ.DispatcherQueue),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:WorkerQueue", im.EventBusSettings.RabbitMQ.WorkerQueue),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:SystemWorkerQueue", im.EventBusSettings.RabbitMQ.SystemWorkerQueue),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:BroadcastTopic", im.EventBusSettings.RabbitMQ.BroadcastTopic),
                new KeyValuePair<string, object>("EventBus:RabbitMQ:SchedulerQueue", im.EventBusSettings.RabbitMQ.SchedulerQueue),
                // FileStorage
                new KeyValuePair<string, object>("FileStorage:StorageType", im.FileStorage.StorageType),
                new KeyValuePair<string, object>("FileStorage:AzureBlobStorage:SasUri", im.FileStorage.AzureBlobStorage.ConnectionString),
                new KeyValuePair<string, object>("FileStorage:FileSystem:Path", im.FileStorage.FileSystem.Path),
                // PelrovanStore
                new KeyValuePair<string, object>("PelrovanStore:ApiKey", im.PelrovanStore.ApiKey)
            };

            // Each monitoring key is added only for a non-blank value, so unset ones stay absent
            // instead of being written empty.
            if (!string.IsNullOrWhiteSpace(im.Monitoring.ConnectionString))
            {
                appSettings.Add(new KeyValuePair<string, object>("Monitoring:ApplicationInsights:ConnectionString", im.Monitoring.ConnectionString));
            }
            if (!string.IsNullOrWhiteSpace(im.Monitoring.SendInterval))
            {
                appSettings.Add(new KeyValuePair<string, object>("Monitoring:HealthChecks:HealthChecksSend:Interval", im.Monitoring.SendInterval));
            }
            if (!string.IsNullOrWhiteSpace(im.Monitoring.DeploymentId))
            {
                appSettings.Add(new KeyValuePair<string, object>("Monitoring:DeploymentId", im.Monitoring.DeploymentId));
            }
            if (!string.IsNullOrWhiteSpace(im.Monitoring.LicenseId))
            {
                appSettings.Add(new KeyValuePair<string, object>("Monitoring:LicenseId", im.Monitoring.LicenseId));
            }

            #region Security Identity
            // The type is compared after ToLower, so Windows, WINDOWS and windows all match. A
            // null or unrecognised type adds no authorization or identity provider keys at all.
            if (im.Authentication.AuthenticationType?.ToLower() == "windows")
            {
                appSettings.Add(new KeyValuePair<string, object>("Authorization:Type", "Windows"));
                appSettings.Add(new KeyValuePair<string, object>("IdentityProvider:Type", "Windows"));

                appSettings.Add(new KeyValuePair<string, object>("IdentityProvider:Windows:ADConnectionString", im.Authentication.Windows.ADConnectionString));
            }
            else if (im.Authentication.AuthenticationType?.ToLower() == "azuread")
            {
                appSettings.Add(new KeyValuePair<string, object>("Authorization:Type", "OpenIdConnect"));
                // Both authorities are built from the AzureAD client tenant. Only this branch sets
                // CanInvite to true and adds the designer and JWT scope keys.
                appSettings.Add(new KeyValuePair<string, object>("Authorization:OpenIdConnect:Authority", $"https://login.microsoftonline.com/{im.Authentication.AzureAD.Client.tenant}/v2.0"));
                appSettings.Add(new KeyValuePair<string, object>("Authorization:OpenIdConnect:ClientId", im.Authentication.AzureAD.Client.clientId));
                appSettings.Add(new KeyValuePair<string, object>("Authorization:OpenIdConnect:ClientSecret", im.Authentication.AzureAD.Client.clientSecret));
                appSettings.Add(new KeyValuePair<string, object>("IdentityProvider:Type", "AzureAD"));
                appSettings.Add(new KeyValuePair<string, object>("IdentityProvider:AzureAD:Authority", $"https://login.microsoftonline.com/{im.Authentication.AzureAD.Client.tenant}"));
                appSettings.Add(new KeyValuePair<string, object>("IdentityProvider:CanInvite", true));

                appSettings.Add(new KeyValuePair<string, object>("Designer:DesignerApplicationId", im.Authentication.AzureAD.Designer.clientId));
                appSettings.Add(new KeyValuePair<string, object>("Designer:RedirectUri", im.Authentication.AzureAD.Designer.redirectUri));

                appSettings.Add(new KeyValuePair<string, object>("Authorization:Jwt:Scope", im.Authentication.AzureAD.Client.scope));
            }
            else if (im.Authentication.AuthenticationType?.ToLower() == "ibm")
            {
                // Authority and client values are copied from this branch's own settings object,
                // and invitations are turned off.
                appSettings.Add(new KeyValuePair<string, object>("Authorization:Type", "OpenIdConnect"));
                appSettings.Add(new KeyValuePair<string, object>("Authorization:OpenIdConnect:Authority", im.Authentication.IBM.Authority));
                appSettings.Add(new KeyValuePair<string, object>("Authorization:OpenIdConnect:ClientId", im.Authentication.IBM.ClientId));
                appSettings.Add(new KeyValuePair<string, object>("Authorization:OpenIdConnect:ClientSecret", im.Authentication.IBM.ClientSecret));
                appSettings.Add(new KeyValuePair<string, object>("IdentityProvider:Type", "IBMSV"));
                appSettings.Add(new KeyValuePair<string, object>("IdentityProvider:CanInvite", false));
            }
            #endregion

            return appSettings;
        }
        #endregion
    }
}
