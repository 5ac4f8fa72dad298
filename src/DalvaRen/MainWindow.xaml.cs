/*
 * Main window of an installer. It creates the store, IIS, service, archive and datastore helpers
 * and three view models, handles their request events, and carries out the work they request:
 * downloads with verification, validating and installing new instances, saving edited settings,
 * in-place upgrades, uninstalls and connecting an instance to Flow. Long steps run on pool threads
 * and report back by prepending timestamped lines to the two output boxes through SetResult via
 * the Dispatcher. Fields carry state between steps: _filename names the package, _system picks its
 * download folder, and _upgradeRunning makes DownloadPackageAsync start RunInVisionUpgrade once a
 * file is verified.
 */
using DalvaRen;
using BrariNia;
using BrariNia.Modules.Messagebox;
using BrariNia.Modules.SelectVersionModule;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using IISService = BrariNia.Services.IISService;
using ArchiveService = BrariNia.Services.ArchiveService;
using Path = System.IO.Path;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using System.Runtime.ConstrainedExecution;
using System.Data;
using System.Windows.Input;
using BrariNia.ViewModels;
using System.CodeDom;
using BrariNia.Services;
using Prism.Commands;
using BrariNia.Models;
using BrariNia.Tools;

namespace DalvaRen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared file helper rooted at the InstallFiles folder. It also makes the zip backups,
        /// unpacks packages and deletes folders during upgrades and uninstalls.
        /// </summary>
        private ArchiveService _archiveService;
        /// <summary>
        /// True while an instance upgrade is pending or running. DownloadPackageAsync reads it
        /// after a successful verify and then runs RunInVisionUpgrade. InstanceUpgradeRun and
        /// InstanceDoBetaUpgrade set it; it is cleared when the upgrade path or the version window
        /// ends.
        /// </summary>
        private bool _upgradeRunning = false;
        /// <summary>
        /// Set when a beta upgrade starts; RunInVisionUpgrade clears it in its finally block.
        /// </summary>
        private bool _betaUpgrade = false;
        /// <summary>
        /// The single select-version window that is open, or null. Closing it through
        /// OnVersionSelected or OnSelectVersionDialog_Closed resets it.
        /// </summary>
        private Window _dialog;
        private SelectVersion _selectVersionDialogContent;
        private IISService _iisService;
        private BrariNia.Services.FlowInstallationInstancesService _flowInstallationInstancesService;
        private BrariNia.Services.FlowInstanceService _flowInstanceService;
        private BrariNia.Services.ServicesService _servicesService;
        private BrariNia.Services.ThemeServiceClient _themeServiceClient;
        private BrariNia.Services.DatastoreService _dataStoreService;
        private BrariNia.Services.DownloadService _downloadService;
        private BrariNia.Services.StoreService _storeService;
        private BrariNia.Services.AppSettingsService _appSettingsService;
        private Window _errorDialog;
        /// <summary>
        /// Which system the next download belongs to. DownloadPackageAsync uses its name as the
        /// subfolder of InstallFiles, so it must be set before a download starts.
        /// </summary>
        private PelrovanSystem _system = PelrovanSystem.InVision;
        /// <summary>
        /// Base address of the store, read from the StoreUri application setting. Every version,
        /// download and verification URL is built by plain concatenation onto it, e.g. StoreUri +
        /// "systems/" + file.
        /// </summary>
        private string _storeUri = System.Configuration.ConfigurationManager.AppSettings.Get("StoreUri");
        /// <summary>
        /// Cleared by CheckOnlineStatusAsync when the store cannot be reached. Upgrades then take
        /// the package from a locally picked file instead of the store.
        /// </summary>
        private bool _online = true;
        /// <summary>
        /// Full path of the package used by the next install or upgrade. It is set after a
        /// download, a verify or a file pick.
        /// </summary>
        private string _filename = "";
        /// <summary>
        /// Folder of the running executable. New instances record it as their install root, and
        /// several services take it as their base path.
        /// </summary>
        private string _path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private string _installFilesFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "InstallFiles");
        /// <summary>
        /// Captured when DownloadProgress loads, so the theme colour can be applied again to its
        /// template later.
        /// </summary>
        private ProgressBar _progressBar;
        public FlowViewModel FlowViewModel { get; }
        public MainViewModel MainViewModel { get; }
        public InvisionViewModel InvisionViewModel { get; }
        /// <summary>
        /// True only while the constructor selects the first site, so SelectedSiteChanged leaves
        /// the JSON editor alone during startup.
        /// </summary>
        private bool _initializing;

        /// <summary>
        /// Builds the window in a fixed order. The update check starts first, then the XAML loads,
        /// then the services and view models are created and their events subscribed. DataContext
        /// is set only after that, so bindings see the finished view models. The store probe starts
        /// without being awaited, and the saved datastore is loaded and sorted last.
        /// </summary>
        public MainWindow()
        {
            _storeService = new StoreService(_storeUri);
            string currentVersion = "";
            string currentVersionText = "";
            try
            {
                FileVersionInfo oFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                currentVersion = oFileVersionInfo.ProductVersion;
                if (!string.Equals(oFileVersionInfo.ProductVersion, "0.0.0.0"))
                {
                    currentVersionText = " v." + oFileVersionInfo.ProductVersion;
                }
            }
            catch
            {
                // No version defined, ignore check.
            }

            try
            {
                // The check runs asynchronously and reports through UpdateChecked. Only an
                // exception thrown while starting the call reaches this catch.
                _storeService.GetLatestInstallationManagerVersionAsync(UpdateChecked, currentVersion);
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to check for upgrades. " + e.Message, "Failure");
            }
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to initialize the application. " + e.Message, "Failure");
                Application.Current.Shutdown();
            }
            // DownloadProgress only exists after InitializeComponent. Its template colour is
            // applied once it has loaded.
            DownloadProgress.Loaded += DownloadProgress_Loaded;
            _archiveService = new ArchiveService(_installFilesFolder);
            _iisService = new IISService(_path, _archiveService);
            // Flow instances and the datastore are read from JSON files under the relative Scripts
            // folder.
            _flowInstallationInstancesService = new BrariNia.Services.FlowInstallationInstancesService("Scripts\\FlowInstances.json");
            _downloadService = new BrariNia.Services.DownloadService();
            _flowInstanceService = new BrariNia.Services.FlowInstanceService();
            _servicesService = new BrariNia.Services.ServicesService(_path);
            _themeServiceClient = new BrariNia.Services.ThemeServiceClient();
            _dataStoreService = new BrariNia.Services.DatastoreService("Scripts\\Datastore.json");
            _appSettingsService = new BrariNia.Services.AppSettingsService();
            SolidColorBrush titleColor = new SolidColorBrush(Colors.White);
            try
            {
                // When the theme brush is found it replaces the white default; that brush becomes
                // the title colour given to the view models.
                titleColor = (SolidColorBrush)TryFindResource("ForegroundColorBrush");
            }
            catch
            {
                // ignore - use default white.
            }
            MainViewModel = new BrariNia.ViewModels.MainViewModel(titleColor);
            MainViewModel.ApplicationTitle = "FenraVik" + currentVersionText;
            // The main view model raises requests as events and this window carries them out. The
            // async lambdas return to the raiser at their first await while the operation
            // continues.
            MainViewModel.ValidateInvisionInstallRequested += async (o, s) => await ValidateInvisionInstallAsync();
            MainViewModel.InstallInvisionRequested += async (o, s) => await InstallInvisionAsync();
            MainViewModel.DownloadAndInstall += async (o, s) => await DownloadAndInstall(o, s);
            MainViewModel.InvisionInstallStatusClear += (o, s) => TxtInvisionInstallOutput.Text = string.Empty;
            MainViewModel.UnInstallInvisionRequested += async (o, s) => await UnInstallInvisionRequestedAsync();
            MainViewModel.SelectedProductChanged += SelectedProductChanged;
            MainViewModel.OutputStatusClear += (o, s) => TxtOutput.Text = string.Empty;
            MainViewModel.ConnectFlowToInvision += ConnectFlowToInvision;
            MainViewModel.RequestCancelDownload += MainViewModel_RequestCancelDownload;
            MainViewModel.UpdateSoftware += async (o, s) => await MainViewModel_UpdateSoftware(o, s);
            MainViewModel.CancelSoftwareUpdate += MainViewModel_CancelSoftwareUpdate;
            MainViewModel.InstanceUpgrade += async (s, e) => await InstanceUpgradeAsync(s, e);
            MainViewModel.InstanceBetaUpgrade += async (s, e) => await InstanceDoBetaUpgrade(s, e);
            MainViewModel.CancelLaunch += (s, e) => { MainViewModel.OperationStarted = false; Launch.Visibility = Visibility.Collapsed; };
            MainViewModel.Launch += LaunchSoftware;
            // Points the view model's download link at the latest-release path under the store
            // address.
            MainViewModel.DownloadLatestUri = _storeUri + "systems/invision/download/latest/";
            MainViewModel.SelectedSiteChanged += SelectedSiteChanged;
            MainViewModel.InvisionInstanceSave += InvisionInstanceSave;
            MainViewModel.AvailableSites = _iisService.LoadAvailableSites();

            // Selecting the first IIS site may raise SelectedSiteChanged. The flag makes that
            // handler skip, because the JSON editor has not been filled yet.
            _initializing = true;
            MainViewModel.SelectedSite = MainViewModel.AvailableSites.FirstOrDefault();
            _initializing = false;

            InvisionViewModel = new InvisionViewModel(_archiveService, _iisService, _servicesService);
            InvisionViewModel.ConnectFlowToInvision += async (o, s) => await InvisionViewModel_ConnectFlowToInvision(o, s);
            InvisionViewModel.InvisionInstallStatusClear += (o, s) => TxtInvisionInstallOutput.Text = string.Empty;
            InvisionViewModel.ActivateSpinner += (o, s) => ActivateSpinner(s);
            InvisionViewModel.DeactivateSpinner += (o, s) => DeactivateSpinner();
            InvisionViewModel.InvisionInstallComplete += InvisionInstallComplete;
            FlowViewModel = new FlowViewModel(_storeService, _downloadService, _servicesService, _iisService, _path, _storeUri,
                _flowInstallationInstancesService, _archiveService, _flowInstanceService, titleColor);
            FlowViewModel.ActivateSpinner += FlowViewModel_ActivateSpinner;
            FlowViewModel.DeactivateSpinner += FlowViewModel_DeactivateSpinner;
            FlowViewModel.RequestLaunchMessageDialog += FlowViewModel_RequestLaunchMessageDialog;
            FlowViewModel.ProgressChanged += ProgressChanged;
            FlowViewModel.ActivateDownloadProgress += FlowViewModel_ActivateDownloadProgress;
            FlowViewModel.DeactivateDownloadProgress += FlowViewModel_DeactivateDownloadProgress;

            // Bindings resolve against this window, so the XAML reaches MainViewModel,
            // FlowViewModel and InvisionViewModel through these properties. All three are assigned
            // above this line.
            DataContext = this;
            tabControl.SelectionChanged += async (o, s) => await TabControl_SelectionChanged(o, s);
            AppThemes.SelectionChanged += AppThemes_SelectionChanged;
            // Not awaited. The probe runs in the background and may switch the window to offline
            // mode after the constructor returns.
            CheckOnlineStatusAsync();
            var datastore = _dataStoreService.Load();
            // Instances are kept in case-insensitive name order, e.g. alpha, Beta, gamma.
            // InstallInvisionAsync repeats this sort after each add.
            datastore.InVision.Instances = datastore.InVision.Instances.OrderBy(i => i.instance, StringComparer.OrdinalIgnoreCase).ToObservableCollection();
            MainViewModel.DataStore = datastore;
            // The window starts with the output panel hidden and the tab control spanning three
            // grid rows; AdjustUI toggles this per tab.
            AdjustUI(3, Visibility.Collapsed);
            MainViewModel.CurrentTheme = Session.Theme;
        }

        /// <summary>
        /// Saves edited JSON for an existing instance. The text is parsed with System.Text.Json,
        /// compared with the stored entry of the same name, and checked field by field. Every
        /// problem is collected before one dialog shows them all, so nothing is saved unless every
        /// check passes. On success the version info is recomputed, the datastore is rewritten and
        /// the selection is pointed at the entry in the returned datastore.
        /// </summary>
        private void InvisionInstanceSave(object sender, (string instance, string details) args)
        {
            var errors = new List<Item>();
            InvisionMetaData jsonData;
            try
            {
                jsonData = JsonSerializer.Deserialize<InvisionMetaData>(args.details);
            }
            catch (JsonException e)
            {
                // Unparseable JSON stops here with the parser's message, before any field check.
                LaunchMessagesDialog("Errors", new List<Item> { new Item("json", e.Message), new Item("validationErrors", "Validation errors, not saved.") });
                return;
            }
            // The stored entry is looked up by the name the editor was opened for, not the name in
            // the edited text. A renamed instance is therefore reported by the first comparison.
            var instanceFromDatastore = MainViewModel.DataStore.InVision.Instances.FirstOrDefault(i => i.instance == args.instance);       
            // Instance name, clientName, https and serviceUser are compared with the stored
            // values; any change to them is reported as an error rather than saved.
            if (instanceFromDatastore.instance != jsonData.instance)
            {
                errors.Add(new Item("e1", "Can not change the instance name of an installation."));
            }
            if (instanceFromDatastore.IIS.clientName != jsonData.IIS.clientName)
            {
                errors.Add(new Item("e2", "To change virtual application name (clientName) please use uninstall/install."));
            }
            if (instanceFromDatastore.IIS.https != jsonData.IIS.https)
            {
                errors.Add(new Item("e3", "Https must be specified true or false. This defaults all URLs in the config files to either http or https."));
            }
            if (instanceFromDatastore.General.serviceUser != jsonData.General.serviceUser)
            {
                errors.Add(new Item("e4", "To change service user please use uninstall/install."));
            }
            if (jsonData.Database.databaseServer?.Length < 2)
            {
                errors.Add(new Item("e5", "A database server must be specified."));
            }
            if (string.IsNullOrWhiteSpace(jsonData.Database?.databaseServer))
            {
                errors.Add(new Item("DatabaseServer", "Database server is missing"));
            }
            if (string.IsNullOrWhiteSpace(jsonData.Database?.databaseName))
            {
                errors.Add(new Item("DatabaseName", "Database name is missing"));
            }
            if (string.IsNullOrWhiteSpace(jsonData.General?.serviceUser))
            {
                errors.Add(new Item("ServiceUser", "Service User is missing"));
            }
            if (string.IsNullOrWhiteSpace(jsonData.General?.serviceUserPassword))
            {
                errors.Add(new Item("ServiceUser", "Service User Password is missing"));
            }
            // Service bus names are checked only when the event bus type is AzureServiceBus, in
            // any letter case. Only an empty string counts as missing; a null value is not
            // reported.
            if (string.Equals(jsonData.EventBusSettings?.EventBusType, "AzureServiceBus", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(jsonData.EventBusSettings.AzureServiceBus?.BroadcastTopic, ""))
                {
                    errors.Add(new Item("BroadcastTopic", "Azure BroadcastTopic is missing"));
                }
                if (string.Equals(jsonData.EventBusSettings.AzureServiceBus?.DispatcherQueue, ""))
                {
                    errors.Add(new Item("DispatcherQueue", "Azure DispatcherQueue is missing"));
                }
                if (string.Equals(jsonData.EventBusSettings.AzureServiceBus?.WorkerQueue, ""))
                {
                    errors.Add(new Item("WorkerQueue", "Azure WorkerQueue is missing"));
                }
                if (string.Equals(jsonData.EventBusSettings.AzureServiceBus?.SystemWorkerQueue, ""))
                {
                    errors.Add(new Item("SystemWorkerQueue", "Azure SystemWorkerQueue is missing"));
                }
                if (string.Equals(jsonData.EventBusSettings.AzureServiceBus?.SchedulerQueue, ""))
                {
                    errors.Add(new Item("SchedulerQueue", "Azure SchedulerQueue is missing"));
                }
            }
            // Azure AD fields are checked the same way when that authentication type is chosen.
            if (string.Equals(jsonData.Authentication?.AuthenticationType, "AzureAD", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(jsonData.Authentication?.AzureAD?.Client?.clientId, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Client Id for Web-app missing"));
                }
                if (string.Equals(jsonData.Authentication?.AzureAD?.Client?.clientSecret, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Client Secret for Web-app missing"));
                }
                if (string.Equals(jsonData.Authentication?.AzureAD?.Client?.tenant, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Tenant Id for Web-app missing"));
                }
                // The exposed API scope is required only for versions 2025.7.0 or later, judged
                // from versionInfo by CheckIfVersionRequiresIt.
                if (string.Equals(jsonData.Authentication?.AzureAD?.Client?.scope, "") &&
                    CheckIfVersionRequiresIt(jsonData.General.versionInfo, new Version(2025, 7, 0)))
                {
                    errors.Add(new Item("ClientId", "Exposed API Scope for Web-app missing"));
                }
                if (string.Equals(jsonData.Authentication?.AzureAD?.Designer?.clientId, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Client Id for Designer missing"));
                }
                if (string.Equals(jsonData.Authentication?.AzureAD?.Designer?.redirectUri, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Redirect for Designer missing"));
                }
            }
            // Likewise, the store API key becomes mandatory from version 2026.2.0.
            if (CheckIfVersionRequiresIt(jsonData.General.versionInfo, new Version(2026, 2, 0)) && string.IsNullOrWhiteSpace(jsonData.PelrovanStore.ApiKey))
            {
                errors.Add(new Item("StoreApiKey", "Store API Key is missing"));
            }

            if (errors.Any())
            {
                // The closing item tells the user the edit was discarded.
                errors.Add(new Item("validationErrors", "Validation errors, not saved."));
                LaunchMessagesDialog("Errors", errors);
                return;             
            }
            // Version info is recomputed from the new data rather than taken from the edited text.
            jsonData.General.versionInfo = MainViewModel.GetVersionInfo(jsonData);
            MainViewModel.DataStore = _dataStoreService.UpdateInvisionInstance(jsonData);
            // UpdateInvisionInstance returns a datastore, so the selection is looked up again by
            // name to refer to the entry held there.
            MainViewModel.SelectedInVisionInstance = MainViewModel.DataStore.InVision.Instances.FirstOrDefault(i => i.instance == jsonData.instance);
            // This goes to the general output box, because SetResult sends only a few
            // install-related commands to the install box.
            this.Dispatcher.Invoke(() => { SetResult("InVisionUpgradeChecksSave", "Validated ok, configuration saved."); });
        }

        private void MainViewModel_CancelSoftwareUpdate(object sender, EventArgs e)
        {
            Warning.Visibility = Visibility.Collapsed;
            MainViewModel.ShowSoftwareUpdateNotification = false;
        }

        /// <summary>
        /// Downloads the newer installer named by UpdateChecked into the InstallFiles root, from
        /// StoreUri + installationmanager/ + file. Any non-success result is reported as either
        /// cancelled or an already running download. On success the launch panel is shown and
        /// OperationStarted stays true until the user launches or cancels.
        /// </summary>
        private async Task MainViewModel_UpdateSoftware(object sender, EventArgs e)
        {
            try
            {
                Warning.Visibility = Visibility.Collapsed;
                MainViewModel.ShowSoftwareUpdateNotification = false;

                // Download
                string file = MainViewModel.SoftwareFile;
                string uri = _storeUri + "installationmanager/" + file;
                var result = await DownloadFileAsync(uri, file, _installFilesFolder);
                if (result != Download.Success)
                {
                    LaunchMessagesDialog("Download " + ((result == Download.Cancelled) ? "was cancelled" : "is already running"), new List<Item> { new Item("Info", "Not downloaded") });
                    return;
                }

                MainViewModel.OperationStarted = true;
                Launch.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                LaunchMessagesDialog("Failed downloading", new List<Item> { new Item("Error", ex.Message)});
               
            }
        }

        /// <summary>
        /// Starts the downloaded installer and then ends this process at once. If the start fails,
        /// the error is shown and the application keeps running.
        /// </summary>
        private void LaunchSoftware(object s, EventArgs e)
        {
            try
            {
                Process.Start(Path.Combine(_installFilesFolder,MainViewModel.SoftwareFile));
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LaunchMessagesDialog("Failed launching", new List<Item> { new Item("Error", ex.Message) });
            }
        }

        /// <summary>
        /// Callback from the store's version check. isReady false means the check could not
        /// complete: the description becomes the message and SoftwareCheckSuccess is cleared.
        /// Otherwise an available update stores its version and file and shows the notification.
        /// With no update, the message is emptied and the notification hidden.
        /// </summary>
        private void UpdateChecked((bool isReady, bool available, string description, string version, string file) result)
        {
            if (!result.isReady)
            {
                MainViewModel.SoftwareUpdateNotificationMessage = result.description;
                MainViewModel.SoftwareHasUpdates = result.available;
                MainViewModel.SoftwareCheckSuccess = false;
                return;
            }
            MainViewModel.SoftwareHasUpdates = result.available;
            if (result.available)
            {

                MainViewModel.SoftwareLatestVersion = result.version;
                MainViewModel.SoftwareFile = result.file;
                MainViewModel.SoftwareUpdateNotificationMessage = result.description;
                MainViewModel.ShowSoftwareUpdateNotification = true;
                return;
            }
            MainViewModel.SoftwareUpdateNotificationMessage = string.Empty;
            MainViewModel.ShowSoftwareUpdateNotification = false;
        }

        /// <summary>
        /// Applies the chosen theme, then refreshes colours that were copied out of resources
        /// earlier: the progress bar animation fill and the foreground brush held by both view
        /// models. These refreshes run even when SetTheme reported an error.
        /// </summary>
        private void AppThemes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                if (e.AddedItems[0] is Theme)
                {
                    var theme = (Theme)e.AddedItems[0];
                    string errorMessage = _themeServiceClient.SetTheme(theme);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        LaunchMessagesDialog("Error", new List<Item>() { new Item("error", errorMessage) });
                    }
                    SetProgressBarDownloadColor();
                    try
                    {
                        var color = (SolidColorBrush)this.TryFindResource("ForegroundColorBrush");
                        FlowViewModel.UpdateForegroundColor(color);
                        MainViewModel.UpdateForegroundColor(color);
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }
        }

        private void MainViewModel_RequestCancelDownload(object sender, EventArgs e)
        {
            this._downloadService.CancelDownload();
        }

        private void FlowViewModel_DeactivateDownloadProgress(object sender, EventArgs e)
        {
            Progress.Visibility = Visibility.Collapsed;
        }

        private void FlowViewModel_ActivateDownloadProgress(object sender, EventArgs e)
        {
            Progress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Flow downloads report through the same progress renderer as the window's own downloads.
        /// </summary>
        private void ProgressChanged(object sender, (long? TotalFileSize, long TotalBytesDownloaded, double? ProgressPercentage, string File) args)
        {
            OnProgressChanged(args.TotalFileSize, args.TotalBytesDownloaded, args.ProgressPercentage, args.File);
        }

        /// <summary>
        /// Connects the selected instance to a Flow instance, and the order matters. The app pool
        /// and services are stopped, every appsettings.json is rewritten with the new Flow
        /// settings, and API keys are inserted into the instance database. Only then is everything
        /// started again, so the services come back on the new configuration. Finally the version
        /// info is refreshed, the datastore saved and the selection re-read from it.
        /// </summary>
        private async Task InvisionViewModel_ConnectFlowToInvision(object sender, (FlowInstance FlowInstance, string TenantId) flow)
        {
            ActivateSpinner("ConnectFlowToInvision");
            MainViewModel.SelectedInVisionInstance.Flow = VariablesHelper.GetFlow(flow.FlowInstance.BaseUri, flow.FlowInstance.Name, flow.FlowInstance.SiteNameSuffix, flow.TenantId);
            await StopInstanceAsync(MainViewModel.SelectedInVisionInstance.instance);
            await AlterInstanceConfigurationsAsync(MainViewModel.SelectedInVisionInstance.instance);
            var instance = MainViewModel.SelectedInVisionInstance;
            // A blank database name falls back to pbInVision_ plus the instance name, e.g.
            // instance acme uses pbInVision_acme. AlterInstanceConfigurationsAsync and
            // RunInVisionUpgrade apply the same rule.
            string databaseName = string.IsNullOrWhiteSpace(instance.Database.databaseName) ? "pbInVision_" + instance.instance : instance.Database.databaseName;
            string connectionString = DatabaseConnectionstringHelper.GetConnectionString(instance.Database.databaseUser, instance.Database.databasePassword, instance.Database.databaseServer, databaseName);

            await InvisionViewModel.InsertApiKeysAsync(connectionString);
            await StartInstanceAsync(MainViewModel.SelectedInVisionInstance.instance);

            // Add version info to instance
            MainViewModel.SelectedInVisionInstance.General.versionInfo = MainViewModel.GetVersionInfo(MainViewModel.SelectedInVisionInstance);
            MainViewModel.DataStore = _dataStoreService.UpdateInvisionInstance(MainViewModel.SelectedInVisionInstance);
            MainViewModel.SelectedInVisionInstance = MainViewModel.DataStore.InVision.Instances.FirstOrDefault(i => i.instance == instance.instance);
            // Mirrors the saved Flow instance into the view model after the selection has been
            // re-read.
            MainViewModel.SelectedInVisionInstanceFlowInstance = MainViewModel.SelectedInVisionInstance.Flow.Instance;
            MainViewModel.OperationStarted = false;
            DeactivateSpinner();
        }

        /// <summary>
        /// ChangeAppSettings calls this from worker threads, so the text box update is marshalled
        /// to the UI thread.
        /// </summary>
        private void OnAppSettingsChangeCallback(string message)
        {
            this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", message); });
        }

        /// <summary>
        /// Builds one settings object for the selected instance and writes it into five
        /// appsettings.json files under &lt;path&gt;/InVision/&lt;instance&gt;: Client, plus the
        /// Worker, Dispatcher, SystemWorker and Scheduler service folders. All five writes run
        /// concurrently, and the method completes when all have finished. Each reports through
        /// OnAppSettingsChangeCallback, tagged with its target name. The instance is read from
        /// MainViewModel's selection.
        /// </summary>
        private async Task AlterInstanceConfigurationsAsync(string instanceName)
        {
            var instance = MainViewModel.SelectedInVisionInstance;
            string databaseName = string.IsNullOrWhiteSpace(instance.Database.databaseName) ? "pbInVision_" + instance.instance : instance.Database.databaseName;
            var appSettings = InvisionViewModel.ConstructInvisionAppSettings(instance, DatabaseConnectionstringHelper.GetConnectionString(instance.Database.databaseUser, instance.Database.databasePassword, instance.Database.databaseServer, databaseName));

            await Task.WhenAll(Task.Factory.StartNew(() =>
                _appSettingsService.ChangeAppSettings(Path.Combine(instance.General.path, "InVision", instance.instance, "Client", "appsettings.json"), appSettings, OnAppSettingsChangeCallback, "webapp")
            ),
            Task.Factory.StartNew(async () =>
                _appSettingsService.ChangeAppSettings(Path.Combine(instance.General.path, "InVision", instance.instance, "Services", "Worker", "appsettings.json"), appSettings, OnAppSettingsChangeCallback, "Worker")
            , TaskCreationOptions.LongRunning).Unwrap(),
            Task.Factory.StartNew(async () =>
                _appSettingsService.ChangeAppSettings(Path.Combine(instance.General.path, "InVision", instance.instance, "Services", "Dispatcher", "appsettings.json"), appSettings, OnAppSettingsChangeCallback, "Dispatcher")
            , TaskCreationOptions.LongRunning).Unwrap(),
            Task.Factory.StartNew(async () =>
                _appSettingsService.ChangeAppSettings(Path.Combine(instance.General.path, "InVision", instance.instance, "Services", "SystemWorker", "appsettings.json"), appSettings, OnAppSettingsChangeCallback, "SystemWorker")
            , TaskCreationOptions.LongRunning).Unwrap(),
            Task.Factory.StartNew(async () =>
                _appSettingsService.ChangeAppSettings(Path.Combine(instance.General.path, "InVision", instance.instance, "Services", "Scheduler", "appsettings.json"), appSettings, OnAppSettingsChangeCallback, "Scheduler")
            , TaskCreationOptions.LongRunning).Unwrap()
                );
        }
        /// <summary>
        /// Stops the instance's IIS app pool and its four Windows services side by side. A service
        /// name is a prefix plus the instance name: PBW worker, PBD dispatcher, PBS system worker,
        /// PBSC scheduler; e.g. instance acme gives PBWacme. A failed stop is only written to the
        /// output, never thrown, so callers carry on regardless.
        /// </summary>
        private async Task StopInstanceAsync(string instanceName)
        {
            await Task.WhenAll(Task.Factory.StartNew(() =>
            {
                {
                    // These bodies run on pool threads, so each message goes through
                    // Dispatcher.Invoke, because SetResult writes to text boxes.
                    this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Stopping webapp..."); });
                    if (_iisService.StopAppPool(instanceName ?? ""))
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully stopped webapp"); });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to stop webapp"); });
                    }
                }
            }),
                Task.Factory.StartNew(async () =>
                {
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Stopping worker service..."); });
                        if (await _servicesService.StopServiceAsync("PBW" + instanceName))
                        {
                            this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully stopped worker service"); });
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to stop worker service"); });
                        }
                    }
                }, TaskCreationOptions.LongRunning
                ).Unwrap(),
            Task.Factory.StartNew(async () =>
            {
                {
                    this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Stopping dispatcher service..."); });
                    if (await _servicesService.StopServiceAsync("PBD" + instanceName))
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully stopped dispatcher service"); });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to stop dispatcher service"); });
                    }
                }
            }, TaskCreationOptions.LongRunning).Unwrap(),
            Task.Factory.StartNew(async () =>
            {
                {
                    this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Stopping system worker service..."); });
                    if (await _servicesService.StopServiceAsync("PBS" + instanceName))
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully stopped system worker service"); });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to stop system worker service"); });
                    }
                }
            }, TaskCreationOptions.LongRunning
            ).Unwrap(),
            Task.Factory.StartNew(async () =>
            {
                {
                    this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Stopping scheduler service..."); });
                    if (await _servicesService.StopServiceAsync("PBSC" + instanceName))
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully stopped scheduler service"); });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to stop scheduler service"); });
                    }
                }
            }, TaskCreationOptions.LongRunning).Unwrap()
            );
        }
        /// <summary>
        /// Mirrors StopInstanceAsync: it starts the app pool and the four prefixed services
        /// concurrently, and writes each result to the output without throwing.
        /// </summary>
        private async Task StartInstanceAsync(string instanceName)
        {
            await Task.WhenAll(Task.Factory.StartNew(() =>
            {
                {
                    this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Starting webapp..."); });
                    if (_iisService.StartAppPool(instanceName))
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully started webapp"); });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to start webapp"); });
                    }
                }
            }),
                Task.Factory.StartNew(async () =>
                {
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Starting worker service..."); });
                        if (await _servicesService.StartServiceAsync("PBW" + instanceName, null))
                        {
                            this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully started worker service"); });
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to start worker service"); });
                        }
                    }
                }, TaskCreationOptions.LongRunning
                ).Unwrap(),
            Task.Factory.StartNew(async () =>
            {
                {
                    this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Starting dispatcher service..."); });
                    if (await _servicesService.StartServiceAsync("PBD" + instanceName, null))
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully started dispatcher service"); });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to start dispatcher service"); });
                    }
                }
            }, TaskCreationOptions.LongRunning).Unwrap(),
            Task.Factory.StartNew(async () =>
            {
                {
                    this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Starting system worker service..."); });
                    if (await _servicesService.StartServiceAsync("PBS" + instanceName, null))
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully started system worker service"); });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to start system worker service"); });
                    }
                }
            }, TaskCreationOptions.LongRunning
            ).Unwrap(),
            Task.Factory.StartNew(async () =>
            {
                {
                    this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Starting scheduler service..."); });
                    if (await _servicesService.StartServiceAsync("PBSC" + instanceName, null))
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Successfully started scheduler service"); });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() => { SetResult("ConnectFlowToInvision", "Failed to start scheduler service"); });
                    }
                }
            }, TaskCreationOptions.LongRunning).Unwrap()
            );
        }

        /// <summary>
        /// ApplyTemplate builds the template now, so SetProgressBarDownloadColor can find its
        /// Animation part.
        /// </summary>
        private void DownloadProgress_Loaded(object sender, RoutedEventArgs e)
        {
            _progressBar = (ProgressBar)sender;
            _progressBar.ApplyTemplate();
            SetProgressBarDownloadColor();
        }

        /// <summary>
        /// Colours the progress animation with the theme's DownloadProgressBackgroundColorBrush. It
        /// does nothing until the progress bar has loaded. The fixed RGB brush is kept only when
        /// the lookup throws, for instance when the resource is not a SolidColorBrush.
        /// </summary>
        private void SetProgressBarDownloadColor()
        {
            if (_progressBar != null)
            {
                var animation = _progressBar.Template.FindName("Animation", _progressBar) as Rectangle;
                SolidColorBrush bgBrush = new SolidColorBrush(Color.FromRgb(0, 21, 184));
                try
                {
                    bgBrush = (SolidColorBrush)TryFindResource("DownloadProgressBackgroundColorBrush");
                }
                catch (Exception)
                {
                    // Use default color.
                }
                animation.Fill = bgBrush;
            }
        }

        /// <summary>
        /// Refreshes the Flow list and the default settings before the Flow instance picker opens.
        /// </summary>
        private void ConnectFlowToInvision(object sender, EventArgs e)
        {
            LoadInVisionSettings();
            this.InvisionViewModel.SelectFlowInstance();
        }

        /// <summary>
        /// InFront shows the output panel with the tab control on one row; every other product
        /// hides the panel.
        /// </summary>
        private void SelectedProductChanged(object sender, string e)
        {
            if (string.Equals(e, "InFront"))
            {
                AdjustUI(1, Visibility.Visible);
            }
            else
            {
                AdjustUI(3, Visibility.Collapsed);
            }
        }
        /// <summary>
        /// Entry point for getting an installation package. _system is set first from the system
        /// name (InFront, otherwise InVision), because the download folder depends on it.
        /// installType Older or Beta opens a non-modal select-version window whose callback,
        /// OnVersionSelected, downloads the chosen file. Any other value downloads the first
        /// current release straight away.
        /// </summary>
        private async Task DownloadAndInstall(object sender, (string system, string installType) e)
        {
            try
            {
                _system = PelrovanSystem.InVision;
                string file = string.Empty;

                if (string.Equals("InFront", e.system, StringComparison.OrdinalIgnoreCase))
                {
                    _system = PelrovanSystem.InFront;
                }

                if (string.Equals("Older", e.installType, StringComparison.OrdinalIgnoreCase))
                {
                    // The window's third callback argument is not passed on; the install type
                    // fixed here is forwarded instead.
                    _selectVersionDialogContent = new SelectVersion(_storeService, _system, InstallType.Archive, async (install, system, folder, selectedVersion) =>
                       await OnVersionSelected(install, system, InstallType.Archive, selectedVersion));

                    _dialog = new Window();
                    _dialog.Content = _selectVersionDialogContent;
                    _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    try
                    {
                        _dialog.Background = (SolidColorBrush)this.TryFindResource("BackgroundColorBrush");
                    }
                    catch (Exception)
                    {
                        // Use default color.
                    }
                    _dialog.Title = "Select version";
                    _dialog.Closed += OnSelectVersionDialog_Closed;
                    _dialog.Height = 310;
                    _dialog.Width = 290;
                    // The window is owned by and centred on the main window. Show returns
                    // immediately, so this method ends before a version is picked.
                    _dialog.Owner = Application.Current.MainWindow;
                    _dialog.Show();
                }
                else if (string.Equals("Beta", e.installType, StringComparison.OrdinalIgnoreCase))
                {
                    _selectVersionDialogContent = new SelectVersion(_storeService, _system, InstallType.Beta, async (install, system, folder, selectedVersion) =>
                       await OnVersionSelected(install, system, InstallType.Beta, selectedVersion));

                    _dialog = new Window();
                    _dialog.Content = _selectVersionDialogContent;
                    _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    try
                    {
                        _dialog.Background = (SolidColorBrush)this.TryFindResource("BackgroundColorBrush");
                    }
                    catch (Exception)
                    {
                        // Use default color.
                    }
                    _dialog.Title = "Select version";
                    _dialog.Closed += OnSelectVersionDialog_Closed;
                    _dialog.Height = 300;
                    _dialog.Width = 290;
                    _dialog.Owner = Application.Current.MainWindow;
                    _dialog.Show();
                }
                else
                {
                    try
                    {
                        // The first entry the store returns is taken as the current release. An
                        // empty list becomes an exception, so the catch below shows the no-release
                        // message.
                        var versions = await _storeService.GetSystemVersionsAsync(_system, InstallType.Current);
                        if (!versions.Any())
                        {
                            throw new Exception($"No current releases found for system '{_system}'");
                        }
                        file = versions.First().blobName;
                        var result = await DownloadPackageAsync(_system, InstallType.Current, file, false, true);
                        if (result.Download != Download.Success)
                        {
                            // Download.Running gets its own text; every other non-success,
                            // including a failed verify, is reported as cancelled. The status
                            // message, when present, becomes the title.
                            LaunchMessagesDialog(string.IsNullOrEmpty(result.statusMessage) ? "Not downloaded" : result.statusMessage, new List<Item> { new Item(result.ToString(), result.Download == Download.Running ? "The file was not downloaded, because another download is in progress." : "Operation cancelled.") });
                            return;
                        }
                        this._filename = result.file;
                        // Only the file name is shown; install uses the full path kept in
                        // _filename.
                        MainViewModel.DownloadedInstallation = file;
                        MainViewModel.EnableInVisionValidate = true;
                    }
                    catch (Exception ex)
                    {
                        LaunchMessagesDialog("Information", new List<Item> { new Item("NoUpdate", "No \"current\" release available"), new Item("exception", ex.Message) });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                await OnMessageReceived(ex.Message);
            }
        }

        /// <summary>
        /// Callback from the select-version window. The Closed handler is removed before Close, so
        /// OnSelectVersionDialog_Closed does not also run. When install is true, the selected file
        /// is downloaded and verified through DownloadPackageAsync, which also runs the upgrade if
        /// _upgradeRunning is set. The flag is cleared afterwards in every case.
        /// </summary>
        private async Task OnVersionSelected(bool install, PelrovanSystem system, InstallType installType, string selectedVersion)
        {
            _dialog.Closed -= OnSelectVersionDialog_Closed;
            _dialog.Close();
            _dialog = null;
            if (install)
            {
                MainViewModel.DownloadedInstallation = selectedVersion;
                var result = await DownloadPackageAsync(system, installType, selectedVersion, false, true);
                if (result.Download != Download.Success)
                {
                    LaunchMessagesDialog(string.IsNullOrEmpty(result.statusMessage) ? "Not downloaded" : result.statusMessage, new List<Item> { new Item(result.ToString(), result.Download == Download.Running ? "The file was not downloaded, because another download is in progress." : "Operation cancelled.") });
                }
                this._filename = result.file;
            }
            _upgradeRunning = false;
        }

        /// <summary>
        /// Handles the user closing the window without choosing. Clearing _upgradeRunning abandons
        /// a pending beta upgrade.
        /// </summary>
        private void OnSelectVersionDialog_Closed(object sender, EventArgs e)
        {
            _dialog.Closed -= OnSelectVersionDialog_Closed;
            _dialog = null;
            _upgradeRunning = false;
        }


        /// <summary>
        /// Switches the layout per tab. The Flow tab also sets _system to Flow and loads the Flow
        /// view with the current instances; the new-instance tab mirrors SelectedProductChanged.
        /// The last branch accepts other tabs only when the tab control itself raised the event,
        /// since SelectionChanged also bubbles up from nested selectors such as combo boxes.
        /// </summary>
        private async Task TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems?.Count > 0)
            {
                if (e.AddedItems[0] == TabItemFlow)
                {
                    _system = PelrovanSystem.Flow;
                    AdjustUI(3, Visibility.Collapsed);
                    await this.FlowViewModel.LoadAsync(MainViewModel.DataStore.InVision.Instances);
                }
                else if (e.AddedItems[0] == TabItemNewInstance)
                {
                    if (string.Equals(MainViewModel.SelectedProductToInstall, "InFront"))
                    {
                        AdjustUI(1, Visibility.Visible);
                    }
                    else
                    {
                        AdjustUI(3, Visibility.Collapsed);
                    }
                }
                else if (e.AddedItems[0] == TabItemSettings)
                {
                    AdjustUI(3, Visibility.Collapsed);
                }
                else if (e.OriginalSource is TabControl)
                {
                    AdjustUI(1, Visibility.Visible);
                }
            }
        }
        /// <summary>
        /// Lets the user supply a package from disk instead of downloading it. The copy in
        /// InstallFiles becomes _filename, and only its name is shown.
        /// </summary>
        private void SelectOfflineFile_Click(object sender, RoutedEventArgs e)
        {
            _filename = SelectFile(PelrovanSystem.InVision, true, false);
            if (!string.IsNullOrWhiteSpace(_filename))
            {
                MainViewModel.DownloadedInstallation = Path.GetFileName(_filename);
            }
        }

        /// <summary>
        /// Copies a user-picked zip into InstallFiles/&lt;system&gt;, creating the folder when
        /// needed and overwriting a file of the same name. It returns the new path, or an empty
        /// string when the dialog is cancelled. With install true it also hides the offline panel
        /// and reloads the default settings.
        /// </summary>
        private string SelectFile(PelrovanSystem system, bool install, bool engine)
        {
            string newFilename = "";
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Zip files|*.zip";
            var result = dialog.ShowDialog();
            if (result == true)
            {
                string targetPath = Path.Combine(_installFilesFolder, system.ToString());
                //Create directory if does not exists
                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }
                newFilename = Path.Combine(targetPath, dialog.SafeFileName);
                File.Copy(dialog.FileName, newFilename, true);
                if (install)
                {
                    HideOffline();
                    LoadInVisionSettings();
                }
            }

            return newFilename;
        }

        /// <summary>
        /// Removes an instance in a fixed order. First the IIS virtual application (clientName, or
        /// the instance name when clientName is empty), then the app pool, then the dispatcher,
        /// worker, scheduler and system worker services, and last the InVision/&lt;instance&gt;
        /// folder under the recorded path. Each step runs on a pool thread and streams messages to
        /// the output. It returns true only when the folder deletion returns no error text; an
        /// exception is written out and gives false.
        /// </summary>
        private async Task<bool> UninstallInVision(InvisionMetaData invisionMetaData)
        {
            try
            {
                var instance = invisionMetaData.instance;
                var clientName = invisionMetaData.IIS.clientName;
                var websiteName = invisionMetaData.IIS.websiteName;
                var path = invisionMetaData.General.path;
                if (string.Equals(clientName, ""))
                {
                    clientName = instance;
                }
                await Task.Run(() => _iisService.DeleteWebSiteApplication(websiteName.ToString(), clientName.ToString(), async msg =>
                {
                    await OnMessageReceived(msg);
                }));

                await Task.Run(() => _iisService.DeleteApplicationPool(instance, async msg =>
                {
                    await OnMessageReceived(msg);
                }));

                await Task.Run(() => _servicesService.UnInstall("PBD" + instance, instance + " Distpatcher", async msg =>
                {
                    await OnMessageReceived(msg);
                }));

                await Task.Run(() => _servicesService.UnInstall("PBW" + instance, instance + " Worker", async msg =>
                {
                    await OnMessageReceived(msg);
                }));

                await Task.Run(() => _servicesService.UnInstall("PBSC" + instance, instance + " Scheduler", async msg =>
                {
                    await OnMessageReceived(msg);
                }));

                await Task.Run(() => _servicesService.UnInstall("PBS" + instance, instance + " SystemWorker", async msg =>
                {   
                    await OnMessageReceived(msg);
                }));

                string res = await Task.Run(() => _archiveService.DeleteFolderAndFiles(Path.Combine(path, "InVision", instance)));

                if (string.IsNullOrEmpty(res))
                {
                    return true;
                }

                await OnMessageReceived(res);
            }
            catch (Exception e)
            {
                await OnMessageReceived(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Posts a line to the general output box through the dispatcher, so it can be called from
        /// any thread; the empty command routes it to TxtOutput.
        /// </summary>
        private async Task OnMessageReceived(string msg)
        {
            await this.Dispatcher.InvokeAsync(() => { SetResult(string.Empty, msg); });
        }

        /// <summary>
        /// Probes the store by asking for current releases and discards the result. Any exception
        /// writes the error to the install output, marks the window offline, shows the offline
        /// option and appends (OFFLINE) to the title.
        /// </summary>
        private async Task CheckOnlineStatusAsync()
        {
            try
            {
                await _storeService.GetSystemVersionsAsync(PelrovanSystem.InVision, InstallType.Current);
            }
            catch (Exception e)
            {
                SetResult("InVision", e.ToString());
                _online = false;
                MainViewModel.ShowOffline = true;
                MainViewModel.ApplicationTitle = MainViewModel.ApplicationTitle + " (OFFLINE)";
            }
        }

        /// <summary>
        /// Wraps one download in the busy state and the progress panel, which the finally block
        /// always hides again. It returns the service's status, so callers check for
        /// Download.Success; exceptions propagate unchanged.
        /// </summary>
        private async Task<Download> DownloadFileAsync(string uri, string file, string targetPath)
        {
            try
            {
                MainViewModel.OperationStarted = true;
                Progress.Visibility = Visibility.Visible;
                var res = await _downloadService.DownloadFileAsync(uri, targetPath, file, OnDownloadCallback, OnProgressChanged);
                if (res.Download != Download.Success)
                {
                    return res.Download;
                }

                return Download.Success;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Progress.Visibility = Visibility.Collapsed;
                MainViewModel.OperationStarted = false;
            }
        }

        private void OnProgressChanged((long? TotalFileSize, long TotalBytesDownloaded, double? ProgressPercentage, string File) args)
        {
            OnProgressChanged(args.TotalFileSize, args.TotalBytesDownloaded, args.ProgressPercentage, args.File);
        }
        private void OnDownloadCallback(string message)
        {
            this.Dispatcher.Invoke(() => { SetResult(string.Empty, message); });
        }

        /// <summary>
        /// Makes sure a verified package file is present in InstallFiles/&lt;_system&gt;. A missing
        /// file, or force, triggers a download from StoreUri + systems/ + file, with install and
        /// validate disabled meanwhile; an existing file is only verified. Verification uses
        /// StoreUri + systems/verification/ + file, and a failure returns Cancelled with status
        /// "Verifying failed". After a good verify, a pending upgrade runs before returning. On
        /// success the tuple carries the full local path.
        /// </summary>
        private async Task<(Download Download, string file, string statusMessage)> DownloadPackageAsync(PelrovanSystem system, InstallType installType, string file, bool force, bool mainDownload)
        {
            try
            {
                string targetPath = Path.Combine(_installFilesFolder, _system.ToString());
                string targetFilename = Path.Combine(targetPath, file);
                if (!System.IO.File.Exists(targetFilename) | force)
                {
                    MainViewModel.EnableInVisionInstall = false;
                    MainViewModel.EnableInVisionValidate = false;
                    string url = _storeUri + "systems/" + file;
                    var result = await DownloadFileAsync(url, file, targetPath);
                    if (result != Download.Success)
                    {
                        return (result, string.Empty, string.Empty);
                    }
                    ActivateSpinner("InVision", "Verifying installation file '" + file + "'...");
                    var verifyResult = await _downloadService.VerifyDownloadedFileAsync(_storeUri + "systems/verification/" + file, file, targetFilename, OnDownloadCallback);
                    DeactivateSpinner();
                    if (!verifyResult)
                    {
                        // The message tells the user to delete the bad local copy, because an
                        // existing file is never downloaded again unless force is set.
                        this.Dispatcher.Invoke(() => { SetResult(string.Empty, "The downloaded file is invalid or corrupt." + Environment.NewLine + "If the file '" + targetFilename + "' exists, delete it and try again."); });
                        return (Download.Cancelled, string.Empty, "Verifying failed");
                    }
                    this.Dispatcher.Invoke(() => { SetResult(string.Empty, "Verifyed ok."); });
                    MainViewModel.EnableInVisionInstall = true;
                    MainViewModel.EnableInVisionValidate = true;
                    this._filename = targetFilename;
                    // The upgrade runs inside the download step, so a caller that sets
                    // _upgradeRunning gets download, verify and upgrade in one call.
                    if (_upgradeRunning)
                    {
                        await RunInVisionUpgrade();
                        _upgradeRunning = false;
                    }
                    this.LoadInVisionSettings();
                }
                else
                {
                    ActivateSpinner("InVision", "Verifying installation file '" + file + "'...");
                    var verifyResult = await _downloadService.VerifyDownloadedFileAsync(_storeUri + "systems/verification/" + file, file, targetFilename, OnDownloadCallback);
                    DeactivateSpinner();
                    if (!verifyResult)
                    {
                        this.Dispatcher.Invoke(() => { SetResult(string.Empty, "The downloaded file is invalid or corrupt." + Environment.NewLine + "If the file '" + targetFilename + "' exists, delete it and try again."); });
                        return (Download.Cancelled, string.Empty, "Verifying failed");
                    }
                    this.Dispatcher.Invoke(() => { SetResult(string.Empty, "Verifyed ok."); });
                    LoadInVisionSettings();
                    if (_upgradeRunning)
                    {
                        this._filename = Path.Combine(_installFilesFolder, _system.ToString(), file);
                        await RunInVisionUpgrade();
                        _upgradeRunning = false;
                    }
                }
                return (Download.Success, targetFilename, string.Empty);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Formats download progress in KB, switching to MB when the total exceeds 100000 KB. Both
        /// counts use integer division. For example, 50,000,000 of 250,000,000 bytes at 20.0 %
        /// gives 48828 and 244140 KB, which become 47 MB / 238 MB (20 %). The percentage is
        /// truncated, so 99.9 shows as 99.
        /// </summary>
        private void OnProgressChanged(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage, string file)
        {
            string size = "KB";
            long dl = (totalBytesDownloaded / 1024);
            // A null total stays null, so the unit stays KB and the total prints as empty text.
            long? total = (totalFileSize / 1024); // KB
            if (total > 100000)
            {
                size = "MB";
                dl = dl / 1024;
                total = (total / 1024);
            }
            int progress = int.Parse(Math.Truncate(progressPercentage.Value).ToString());
            DownloadText.Text = "Downloading file '" + file + "'";
            DownloadProgress.Value = progress;
            DownloadProgressText.Text = $"{dl} {size} / {total} {size} ({progress} %)";
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link with the shell's default handler and marks the event handled.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Asks for confirmation, then uninstalls the selected instance with the instance spinner
        /// shown. The datastore entry is removed only when UninstallInVision returns true;
        /// otherwise the output box holds the reasons. The spinner is hidden in every case.
        /// </summary>
        private async Task UnInstallInvisionRequestedAsync()
        {
            if (BrariNia.Modules.Messagebox.MessageBoxView.Show("Confirm", "Are you sure you want to uninstall InVision instance '" + MainViewModel.SelectedInVisionInstance?.instance + "'?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    ActivateSpinner("UninstallInVision");
                    if (await UninstallInVision(MainViewModel.SelectedInVisionInstance))
                    {
                        MainViewModel.DataStore = _dataStoreService.RemoveInvisionInstance(MainViewModel.SelectedInVisionInstance);
                        MainViewModel.SelectedInVisionInstanceVersion = null;
                        LaunchMessagesDialog("Success", new List<Item> { new Item("Success", "Successfully uninstalled InVision.") });
                    }
                }
                catch (Exception e)
                {
                    await OnMessageReceived(e.ToString());
                }
                finally
                {
                    DeactivateSpinner();
                }
            }
        }

        /// <summary>
        /// Online, the first current release from the store is offered for confirmation and passed
        /// on by name. Offline, an empty name makes InstanceUpgradeRun ask for a local file.
        /// Nothing happens without a selected instance.
        /// </summary>
        private async Task InstanceUpgradeAsync(object sender, EventArgs e)
        {
            if (MainViewModel.SelectedInVisionInstance != null)
            {
                if (this._online)
                {
                    try
                    {
                        var versions = await _storeService.GetSystemVersionsAsync(PelrovanSystem.InVision, InstallType.Current);
                        if (versions.Any())
                        {
                            var version = versions.First();
                            if (BrariNia.Modules.Messagebox.MessageBoxView.Show("Confirm", "Are you sure you want to upgrade to latest version (" + version?.blobName + ")?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                await InstanceUpgradeRun(PelrovanSystem.InVision, version.blobName);
                            }
                        }
                        else
                        {
                            BrariNia.Modules.Messagebox.MessageBoxView.Show("Current version not found.");
                        }
                    }
                    catch (Exception ex)
                    {
                        BrariNia.Modules.Messagebox.MessageBoxView.Show("Failed getting current version. Ex=" + ex.Message);
                    }
                }
                else
                {
                    await InstanceUpgradeRun(PelrovanSystem.InVision, string.Empty);
                }
            }
        }

        /// <summary>
        /// Upgrades the selected instance to file. _upgradeRunning is set first, because the online
        /// branch relies on DownloadPackageAsync to start RunInVisionUpgrade after verifying. An
        /// empty file name is resolved to the first current release. Offline, a picked local file
        /// is upgraded directly, and a cancelled pick does nothing.
        /// </summary>
        private async Task InstanceUpgradeRun(PelrovanSystem system, string file)
        {
            try
            {
                _upgradeRunning = true;
                if (this._online)
                {
                    if (string.IsNullOrWhiteSpace(file))
                    {
                        var versions = await _storeService.GetSystemVersionsAsync(PelrovanSystem.InVision, InstallType.Current);
                        if (versions.Any())
                        {
                            var version = versions.First();
                            file = version.blobName;
                        }
                        else
                        {
                            LaunchMessagesDialog("No file", new List<Item> { new Item("NoFile", "No current version found.") });
                            return;
                        }
                    }
                    // force is false, so an earlier downloaded file is verified and reused instead
                    // of being downloaded again.
                    var result = await DownloadPackageAsync(system, InstallType.Current, file, false, false);
                    if (result.Download != Download.Success)
                    {
                        LaunchMessagesDialog(string.IsNullOrEmpty(result.statusMessage) ? "Not downloaded" : result.statusMessage, new List<Item> { new Item(result.ToString(), result.Download == Download.Running ? "The file was not downloaded, because another download is in progress." : "Operation cancelled.") });
                        return;
                    }
                    this._filename = result.file;
                }
                else
                {
                    _filename = SelectFile(system, false, false);
                    if (!string.IsNullOrWhiteSpace(_filename))
                    {
                        await RunInVisionUpgrade(); // File already downloaded.
                    }
                }
            }
            catch (Exception e)
            {
                await OnMessageReceived(e.Message);
            }
            finally
            {
                // Whether it ran, failed or was cancelled, this upgrade is over.
                _upgradeRunning = false;
            }
        }

        /// <summary>
        /// Starts a beta upgrade. After confirmation both flags are set and a select-version window
        /// listing beta releases opens. The upgrade itself runs later, from OnVersionSelected
        /// through DownloadPackageAsync, because _upgradeRunning is true; closing the window
        /// instead clears the flag.
        /// </summary>
        private async Task InstanceDoBetaUpgrade(object sender, EventArgs args)
        {
            if (MainViewModel.SelectedInVisionInstance != null)
            {
                if (MessageBoxView.Show("Beta Upgrade Confirmation", "Are you sure that you want to upgrade to a BETA release?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        _betaUpgrade = true;
                        _upgradeRunning = true;
                        _selectVersionDialogContent = new SelectVersion(_storeService, PelrovanSystem.InVision, InstallType.Beta, async (install, system, folder, selectedVersion) =>
                            await OnVersionSelected(install, system, folder, selectedVersion));
                        _dialog = new Window();
                        _dialog.Content = _selectVersionDialogContent;
                        _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        try
                        {
                            _dialog.Background = (SolidColorBrush)this.TryFindResource("BackgroundColorBrush");
                        }
                        catch (Exception)
                        {
                            // Use default color.
                        }
                        _dialog.Title = "Select version";
                        _dialog.Closed += OnSelectVersionDialog_Closed;
                        _dialog.Height = 310;
                        _dialog.Width = 290;
                        _dialog.Owner = Application.Current.MainWindow;
                        _dialog.Show();
                    }
                    catch (Exception e)
                    {
                        await OnMessageReceived(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Upgrades the selected instance in place from _filename. It requires a configured scope
        /// when the package version is 2025.7.0 or later, and an existing file. It stops everything
        /// and zips the deployment to a backup; only if that succeeds does it delete and unpack,
        /// copy the finance functions dll, save version info, rewrite appsettings, run the database
        /// tool and start again. Any exception is written out and shown in a dialog.
        /// </summary>
        private async Task RunInVisionUpgrade()
        {
            try
            {
                var selectedInVision = MainViewModel.SelectedInVisionInstance;
                if (string.IsNullOrWhiteSpace(selectedInVision.Authentication.AzureAD.Client.scope) &&
                    CheckIfVersionRequiresIt(Path.GetFileName(_filename),new Version(2025,7,0)))
                {
                    throw new Exception("Scope for Exposed API is required. Add to configuration.");
                }
                ActivateSpinner("UpgradeInVision");
                selectedInVision.General.fileName = _filename;
                if (!File.Exists(selectedInVision.General.fileName))
                {
                    throw new Exception("Upgrade file does not exists. Upgrade cancelled.");
                }
                await StopInstanceAsync(selectedInVision.instance);

                // Backups go to InVision/Backup/<instance>.<yyyyMMddHHmm>.zip under the install
                // root. Two upgrades within the same minute therefore target the same name.
                string backupFilePath = Path.Combine(selectedInVision.General.path, "InVision", "Backup", selectedInVision.instance + "." + DateTime.Now.ToString("yyyyMMddHHmm") + ".zip");
                string deploymentPath = Path.Combine(selectedInVision.General.path, "InVision", selectedInVision.instance);
                if (await Task.Run(() => _archiveService.Zip(deploymentPath, backupFilePath, async msg =>
                {
                    await OnMessageReceived(msg);
                })))
                {
                    await OnMessageReceived("Deleting old installation...");
                    await Task.Run(() => _archiveService.DeleteFolderAndFiles(deploymentPath));
                    await OnMessageReceived("Old installation deleted.");
                    await OnMessageReceived("Unpacking new installation...");
                    // The package is read fully into memory and unpacked into the deployment
                    // folder, which was just emptied.
                    var fileBytes = File.ReadAllBytes(selectedInVision.General.fileName);
                    await Task.Run(() => _archiveService.Unzip(deploymentPath, fileBytes, async msg =>
                    {
                        await OnMessageReceived(msg);
                    }));
                    await OnMessageReceived("New installation unpacking finished.");

                    // Copy Pelrovan.Invision.Financial.Functions.dll
                    string sourceFile = Path.Combine(deploymentPath, "Tools", "FinanceEngine", "Pelrovan.Invision.Financial.Functions.dll");
                    string targetFile = Path.Combine(deploymentPath, "Services", "Worker", "Pelrovan.Invision.Financial.Functions.dll");
                    // Copies the finance functions dll from Tools/FinanceEngine into the
                    // Services/Worker folder of the fresh deployment.
                    await Task.Run(() => _archiveService.CopyFile(sourceFile, targetFile, async msg =>
                    {
                        await OnMessageReceived(msg);
                    }));

                    // Version info is refreshed and saved before the appsettings rewrite, which
                    // reads the selected instance from MainViewModel.
                    MainViewModel.SetSelectedInvisionInstanceVersion();
                    MainViewModel.SelectedInVisionInstance.General.versionInfo = MainViewModel.GetVersionInfo(MainViewModel.SelectedInVisionInstance);
                    MainViewModel.DataStore = _dataStoreService.UpdateInvisionInstance(MainViewModel.SelectedInVisionInstance);
                    MainViewModel.SelectedInVisionInstance = MainViewModel.DataStore.InVision.Instances.FirstOrDefault(i => i.instance == selectedInVision.instance);
                    // This must come after unpacking, because the deleted folder was replaced by
                    // the package's own appsettings.json files; it applies the instance's settings
                    // to them again.
                    await AlterInstanceConfigurationsAsync(selectedInVision.instance);
                    await OnMessageReceived("Attempting to upgrade the database...");
                    string pathTools = Path.Combine(deploymentPath, "Tools", "InVisionCli");
                    string mvtPath = Path.Combine(deploymentPath, "Tools", "MVT", "mvt.exe");
                    string databaseName = string.IsNullOrWhiteSpace(selectedInVision.Database.databaseName) ? "pbInVision_" + selectedInVision.instance : selectedInVision.Database.databaseName;
                    var connectionString =
                        DatabaseConnectionstringHelper.GetConnectionString(selectedInVision.Database.databaseUser, selectedInVision.Database.databasePassword, selectedInVision.Database.databaseServer, databaseName);

                    // The database tool runs hidden from Tools/MVT. Its arguments are the
                    // connection string in quotes, with inner double quotes escaped by a
                    // backslash, a full-upgrade flag and the path of the CLI tools.
                    var startInfo = new ProcessStartInfo()
                    {
                        WorkingDirectory = Path.GetDirectoryName(mvtPath),
                        FileName = mvtPath,
                        Arguments = "/connection \"" + connectionString.Replace("\"", "\\\"") + "\" /upgrade-full /clipath \"" + pathTools + "\"",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    int exitCode;
                    using (var proc = new Process { StartInfo = startInfo })
                    {
                        proc.Start();
                        // Waits on the calling thread until the tool exits; its exit code decides
                        // success.
                        proc.WaitForExit();
                        exitCode = proc.ExitCode;
                    }
                    string mvtFilePath = Path.Combine(deploymentPath, "Tools", "MVT", "mvtresult.json");
                    // The tool's JSON report, when written, is echoed to the output before the
                    // exit code is checked.
                    if (File.Exists(mvtFilePath))
                    {
                        string mvtResult = File.ReadAllText(mvtFilePath);
                        await OnMessageReceived(mvtResult);
                    }
                    if (exitCode != 0)
                    {
                        throw new Exception($"Upgrading the database failed (exit code {exitCode}).");
                    }
                    await OnMessageReceived("Upgrading the database completed.");
                    await OnMessageReceived("Starting up the new and upgraded instance...");
                    await StartInstanceAsync(selectedInVision.instance);
                    DeactivateSpinner();
                    LaunchMessagesDialog("Upgrade success", new List<Item> { new Item("success", "Upgrading to '" + Path.GetFileNameWithoutExtension(selectedInVision.General.fileName) + "' succeeded!") });
                }
                else
                {
                    // Reached when Zip reports failure. Nothing has been deleted, and the instance
                    // stays stopped.
                    DeactivateSpinner();
                    LaunchMessagesDialog("Failed upgrading", new List<Item> { new Item("error", "Failed upgrading. Check log for messages.") });
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() => { SetResult("UpgradeInVision", $"Failed upgrading. Ex={ex}"); });
                DeactivateSpinner();
                LaunchMessagesDialog("Failed upgrading", new List<Item> { new Item("error", "Failed upgrading. Ex=" + ex.Message) });
            }
            finally
            {
                // Cleared after every upgrade attempt, whether it succeeded or failed.
                if (_betaUpgrade)
                {
                    this._betaUpgrade = false;
                }
            }
        }

        /// <summary>
        /// Builds the metadata for validate or install from the advanced JSON editor, parsed with
        /// Newtonsoft, plus the form. A non-blank form field overrides the JSON; a blank one leaves
        /// it, and passwords are encrypted before being stored. The Flow block is rebuilt from the
        /// selected Flow instance and tenant text, or emptied when none is selected. A parse
        /// failure returns null with one error item.
        /// </summary>
        private (InvisionMetaData invisionMetaData, IEnumerable<Item> errors) PrepareInVisionData(Operation operation)
        {
            try
            {
                var invisionMetaData = Newtonsoft.Json.JsonConvert.DeserializeObject<InvisionMetaData>(invisionAdvancedJson.Text);
                if (operation == Operation.Validate)
                {
                    invisionMetaData.Flow.TenantId = string.Empty;
                }
                if (InvisionViewModel.SelectedFlowInstance != null)
                {
                    invisionMetaData.Flow = VariablesHelper.GetFlow(InvisionViewModel.SelectedFlowInstance.BaseUri, InvisionViewModel.SelectedFlowInstance.Name, InvisionViewModel.SelectedFlowInstance.SiteNameSuffix, TxtFlowTenantId.Text);
                }
                else
                {
                    // Flow not selected - set to empty
                    invisionMetaData.Flow = VariablesHelper.GetFlow(string.Empty, string.Empty, string.Empty, string.Empty);
                }
                if (!string.IsNullOrWhiteSpace(TxtInvisionNewInstanceName.Text))
                {
                    invisionMetaData.instance = TxtInvisionNewInstanceName.Text;
                }
                if (!string.IsNullOrWhiteSpace(TxtServiceUser.Text))
                {
                    invisionMetaData.General.serviceUser = TxtServiceUser.Text;
                }
                if (!string.IsNullOrWhiteSpace(PwServiceUserPassword.Password))
                {
                    invisionMetaData.General.serviceUserPassword = EncryptPassword.EncryptString(EncryptPassword.ToSecureString(PwServiceUserPassword.Password));
                }
                if (!string.IsNullOrWhiteSpace(Scope.Text))
                {
                    invisionMetaData.Authentication.AzureAD.Client.scope = Scope.Text;
                }
                if (!string.IsNullOrWhiteSpace(TxtDatabaseUser.Text))
                {
                    invisionMetaData.Database.databaseUser = TxtDatabaseUser.Text;
                }
                if (!string.IsNullOrWhiteSpace(PwDatabaseUserPassword.Password))
                {
                    invisionMetaData.Database.databasePassword = EncryptPassword.EncryptString(EncryptPassword.ToSecureString(PwDatabaseUserPassword.Password));
                }
                if (!string.IsNullOrWhiteSpace(TxtDatabaseServer.Text))
                {
                    invisionMetaData.Database.databaseServer = TxtDatabaseServer.Text;
                }
                if (!string.IsNullOrWhiteSpace(TxtDatabaseName.Text))
                {
                    invisionMetaData.Database.databaseName = TxtDatabaseName.Text;
                }
                // The package path and install root always come from this window, replacing
                // whatever the editor held.
                invisionMetaData.General.fileName = _filename;
                invisionMetaData.General.path = _path;
                // The merged result is written back to the editor, so the text the user sees is
                // exactly what validation and install use.
                invisionAdvancedJson.Text = Newtonsoft.Json.JsonConvert.SerializeObject(invisionMetaData, Newtonsoft.Json.Formatting.Indented);
                return (invisionMetaData: invisionMetaData, errors: new List<Item>());
            }
            catch (Exception e)
            {
                return (invisionMetaData: null, errors: new List<Item> { new Item("Failed processing advanced text", e.ToString()) });
            }
        }

        /// <summary>
        /// Builds a non-modal message window in code. Row 0 is left empty, each message fills the
        /// next row and the Ok button takes the last; only the message value is shown, not its key.
        /// Height grows with the count, e.g. four messages give 100 + 4 × 25.5 = 202.
        /// </summary>
        private void LaunchMessagesDialog(string title, IEnumerable<Item> messages)
        {
            var contentGrid = new ScrollViewer();
            var button = new Button
            {
                Content = "Ok",
                Padding = new Thickness(5),
                Width = 80,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            button.Click += ErrorValidationDialogOkbutton_Click;
            int rowCount = 0;
            var grid = new Grid { Margin = new Thickness(10) };
            // GridUnitType.Auto ignores the number passed, so every row sizes to its content.
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(rowCount, GridUnitType.Auto) });
            rowCount++;
            foreach (var message in messages)
            {
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(rowCount, GridUnitType.Auto) });
                TextBlock logText = new TextBlock()
                {
                    Margin = new Thickness(10, 5, 10, 5),
                    FontWeight = FontWeights.Bold
                };
                try
                {
                    logText.Foreground = (SolidColorBrush)this.TryFindResource("ForegroundColorBrush");
                }
                catch (Exception)
                {
                    // Use default color.
                }
                logText.Text = message.value;
                Grid.SetRow(logText, rowCount);
                grid.Children.Add(logText);
                rowCount++;
            }
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(rowCount, GridUnitType.Auto) });
            Grid.SetRow(button, rowCount);
            grid.Children.Add(button);
            contentGrid.Content = grid;
            _errorDialog = new Window();
            _errorDialog.Content = contentGrid;
            _errorDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            try
            {
                _errorDialog.Background = (SolidColorBrush)this.TryFindResource("BackgroundColorBrush");
            }
            catch (Exception)
            {
                // Use default color.                
            }
            _errorDialog.Title = title;
            _errorDialog.Closed += Dialog_Closed;
            _errorDialog.Height = 100 + messages.Count() * 25.5;
            _errorDialog.Width = 550;
            _errorDialog.Owner = Application.Current.MainWindow;
            _errorDialog.Show();
        }
        /// <summary>
        /// Runs on any close, including the title bar button, and clears the stored reference.
        /// </summary>
        private void Dialog_Closed(object sender, EventArgs e)
        {
            _errorDialog?.Close();
            _errorDialog = null;
        }

        private void ErrorValidationDialogOkbutton_Click(object sender, RoutedEventArgs e)
        {
            _errorDialog?.Close();
            _errorDialog = null;
        }

        /// <summary>
        /// Prepends a timestamped line, so the newest message is on top. InVision, InstallInVision
        /// and InVisionCheck go to the install output box; every other command, including an empty
        /// one, goes to the general output.
        /// </summary>
        private void SetResult(string cmd, string result)
        {
            string dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (cmd == "InVision" || cmd == "InstallInVision"
                || cmd == "InVisionCheck")
            {
                TxtInvisionInstallOutput.Text = dt + " " + result + Environment.NewLine + TxtInvisionInstallOutput.Text;
            }
            else
            {
                TxtOutput.Text = dt + " " + result + Environment.NewLine + TxtOutput.Text;
            }
        }

        private void HideOffline()
        {
            MainViewModel.ShowOffline = false;
        }

        /// <summary>
        /// Final pre-install check of prepared metadata. It looks for clashes with existing items
        /// (the instance folder, app pool, virtual application and four prefixed services), then
        /// checks required fields, the Flow tenant when a Flow instance is chosen, event bus and
        /// Azure AD settings, and version-gated fields judged from the downloaded package name.
        /// Lookup failures become error items. The outcome enables or disables Install; Validate is
        /// re-enabled either way.
        /// </summary>
        private void ValidateInvisionVariables(InvisionMetaData invisionMetaData)
        {
            List<Item> errors = new List<Item>();
            if (Directory.Exists(Path.Combine(invisionMetaData.General.path, "Invision", invisionMetaData.instance)))
            {
                errors.Add(new Item("Folder", "Folder '" + invisionMetaData.instance + "' already exists - use another instance name"));
            }
            try
            {
                if (_iisService.ApplicationPoolExists(invisionMetaData.instance))
                {
                    errors.Add(new Item("AppPoolExists", "The application pool '" + invisionMetaData.instance + "' already exists - use another instance name"));
                }
            }
            catch (Exception e)
            {
                errors.Add(new Item("FailedCheckingAppPool", e.Message));
            }
            try
            {
                if (string.IsNullOrWhiteSpace(invisionMetaData.IIS.websiteName))
                {
                    errors.Add(new Item("NoWebSite", "No web site selected for the installation"));

                }
                else
                {
                    // The virtual application is named by clientName, falling back to the instance
                    // name, as in uninstall.
                    var vApp = string.IsNullOrWhiteSpace(invisionMetaData.IIS.clientName) ? invisionMetaData.instance : invisionMetaData.IIS.clientName;
                    if (_iisService.ApplicationExists(invisionMetaData.IIS.websiteName, vApp))
                    {
                        errors.Add(new Item("VirtualAppExists", "The virtual application '" + vApp + "' already exists - use another clientName name"));
                    }
                }

            }
            catch (Exception e)
            {
                errors.Add(new Item("FailedCheckingVirtualApplication", e.Message));
            }
            try
            {
                if (_servicesService.ServiceExists("PBW" + invisionMetaData.instance))
                {
                    errors.Add(new Item("WorkerExists", "The service 'PBW" + invisionMetaData.instance + "' (worker) already exists - use another instance name"));
                }
                if (_servicesService.ServiceExists("PBD" + invisionMetaData.instance))
                {
                    errors.Add(new Item("DispatcherExists", "The service 'PBD" + invisionMetaData.instance + "' (dispatcher) already exists - use another instance name"));
                }
                if (_servicesService.ServiceExists("PBS" + invisionMetaData.instance))
                {
                    errors.Add(new Item("SystemWorkerExists", "The service 'PBS" + invisionMetaData.instance + "' (system worker) already exists - use another instance name"));
                }
                if (_servicesService.ServiceExists("PBSC" + invisionMetaData.instance))
                {
                    errors.Add(new Item("SchedulerExists", "The service 'PBSC" + invisionMetaData.instance + "' (scheduler) already exists - use another instance name"));
                }
            }
            catch (Exception e)
            {
                errors.Add(new Item("FailedCheckingServices", e.Message));
            }

            if (string.IsNullOrWhiteSpace(invisionMetaData.Database?.databaseServer))
            {
                errors.Add(new Item("DatabaseServer", "Database server is missing"));
            }
            if (string.IsNullOrWhiteSpace(invisionMetaData.General?.serviceUser))
            {
                errors.Add(new Item("ServiceUser", "Service User is missing"));
            }
            if (string.IsNullOrWhiteSpace(invisionMetaData.General?.serviceUserPassword))
            {
                errors.Add(new Item("ServiceUser", "Service User Password is missing"));
            }
            if (this.InvisionViewModel.SelectedFlowInstance != null && string.IsNullOrWhiteSpace(this.InvisionViewModel.TenantId))
            {
                errors.Add(new Item("FlowSubscriptionId", "Flow Tenant Id is missing"));
            }
            if (string.Equals(invisionMetaData.EventBusSettings?.EventBusType, "AzureServiceBus", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(invisionMetaData.EventBusSettings.AzureServiceBus?.BroadcastTopic, ""))
                {
                    errors.Add(new Item("BroadcastTopic", "Azure BroadcastTopic is missing"));
                }
                if (string.Equals(invisionMetaData.EventBusSettings.AzureServiceBus?.DispatcherQueue, ""))
                {
                    errors.Add(new Item("DispatcherQueue", "Azure DispatcherQueue is missing"));
                }
                if (string.Equals(invisionMetaData.EventBusSettings.AzureServiceBus?.WorkerQueue, ""))
                {
                    errors.Add(new Item("WorkerQueue", "Azure WorkerQueue is missing"));
                }
                if (string.Equals(invisionMetaData.EventBusSettings.AzureServiceBus?.SystemWorkerQueue, ""))
                {
                    errors.Add(new Item("SystemWorkerQueue", "Azure SystemWorkerQueue is missing"));
                }
                if (string.Equals(invisionMetaData.EventBusSettings.AzureServiceBus?.SchedulerQueue, ""))
                {
                    errors.Add(new Item("SchedulerQueue", "Azure SchedulerQueue is missing"));
                }
            }
            if (string.Equals(invisionMetaData.Authentication?.AuthenticationType, "AzureAD", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(invisionMetaData.Authentication?.AzureAD?.Client?.clientId, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Client Id for Web-app missing"));
                }
                if (string.Equals(invisionMetaData.Authentication?.AzureAD?.Client?.clientSecret, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Client Secret for Web-app missing"));
                }
                if (string.Equals(invisionMetaData.Authentication?.AzureAD?.Client?.tenant, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Tenant Id for Web-app missing"));
                }
                if (string.Equals(invisionMetaData.Authentication?.AzureAD?.Client?.scope, "") &&
                    CheckIfVersionRequiresIt(MainViewModel.DownloadedInstallation, new Version(2025, 7, 0)))
                {
                    errors.Add(new Item("ClientId", "Exposed API Scope for Web-app missing"));
                }
                if (string.Equals(invisionMetaData.Authentication?.AzureAD?.Designer?.clientId, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Client Id for Designer missing"));
                }
                if (string.Equals(invisionMetaData.Authentication?.AzureAD?.Designer?.redirectUri, ""))
                {
                    errors.Add(new Item("ClientId", "Azure AD Redirect for Designer missing"));
                }
            }

            if (CheckIfVersionRequiresIt(MainViewModel.DownloadedInstallation, new Version(2026, 2, 0)) && string.IsNullOrWhiteSpace(invisionMetaData.PelrovanStore.ApiKey))
            {
                errors.Add(new Item("StoreApiKey", "Store API Key is missing"));
            }

            // Entries with blank text are dropped before deciding, so only messages with visible
            // text can block the install.
            errors = errors.Where(i => !string.IsNullOrWhiteSpace(i.value)).ToList();
            if (errors.Any())
            {
                MainViewModel.EnableInVisionInstall = false;
                this.Dispatcher.Invoke(() => { LaunchMessagesDialog("Validation errors", errors); });
            }
            else
            {
                MainViewModel.EnableInVisionInstall = true;
                SetResult("InVision", "Validated ok - ready to install");
            }
            MainViewModel.EnableInVisionValidate = true;
        }

        /// <summary>
        /// Tells whether a version string or package name is at or above testVersion; strings
        /// shorter than 11 characters give false. A plain version parses directly, e.g.
        /// 2025.10.0.12 against 2025.7.0 gives true. Otherwise the text starting one character past
        /// Invision. is taken, .zip is removed and the last dot-separated part is dropped:
        /// X.Invision.v2025.8.0.15.zip gives 2025.8.0.
        /// </summary>
        private bool CheckIfVersionRequiresIt(string strVersion, Version testVersion)
        {
            if (strVersion.Length < 11)
            {
                return false;
            }
            if (!Version.TryParse(strVersion, out var newVersion))
            {
                string verString = strVersion.Substring(strVersion.IndexOf("Invision.") + 10).Replace(".zip", "");
                newVersion = new Version(verString.Substring(0,
                    verString.LastIndexOf(".")));
            }
            if (newVersion >= testVersion)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reloads the Flow instance list sorted by name and resets the advanced JSON editor to
        /// defaults, replacing any manual edits. Ports come from the datastore's NextPort, e.g.
        /// 5000 gives dispatcher 5000, worker 5001 and system worker 5002. The web site defaults to
        /// the first IIS site, or null when there is none.
        /// </summary>
        private void LoadInVisionSettings()
        {
            var instances = _flowInstallationInstancesService.Load();
            this.InvisionViewModel.FlowInstances = instances.OrderBy(f => f.Name).ToObservableCollection<FlowInstance>();
            var metadata = new InvisionMetaData();

            metadata.General.dispatcherPort = MainViewModel.DataStore.InVision.NextPort;
            metadata.General.workerPort = MainViewModel.DataStore.InVision.NextPort + 1;
            metadata.General.systemWorkerPort = MainViewModel.DataStore.InVision.NextPort + 2;
            metadata.IIS.websiteName = MainViewModel.AvailableSites.FirstOrDefault()?.Name;
            invisionAdvancedJson.Text = Newtonsoft.Json.JsonConvert.SerializeObject(metadata, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Round-trips the editor JSON so only the web site name changes; the user's other edits
        /// survive, re-indented.
        /// </summary>
        private void SelectedSiteChanged(object sender, EventArgs e)
        {
            if (!_initializing)
            {
                var data = Newtonsoft.Json.JsonConvert.DeserializeObject<InvisionMetaData>(invisionAdvancedJson.Text);
                data.IIS.websiteName = MainViewModel.SelectedSite.Name;
                invisionAdvancedJson.Text = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            }
        }

        /// <summary>
        /// Installs a new instance from the prepared data. Install and validate are disabled up
        /// front; a preparation error restores validate and shows the errors.
        /// InvisionViewModel.InstallAsync streams progress to the install output and returns the
        /// new instance or null. A returned instance is added to the datastore and the list is
        /// re-sorted by name; exceptions are shown in a dialog.
        /// </summary>
        private async Task InstallInvisionAsync()
        {
            try
            {
                MainViewModel.OperationStarted = true;
                MainViewModel.EnableInVisionInstall = false;
                MainViewModel.EnableInVisionValidate = false;
                var data = PrepareInVisionData(Operation.Install);
                var invisionMetaData = data.invisionMetaData;
                var errors = data.errors;
                if (errors.Any())
                {
                    MainViewModel.OperationStarted = false;
                    MainViewModel.EnableInVisionValidate = true;
                    LaunchMessagesDialog("Install validation errors", errors);
                    return;
                }
                this.Dispatcher.Invoke(() => { SetResult("InstallInVision", "Processed input data, validated ok. Starting script execution..."); });
                var instanceInfo = await InvisionViewModel.InstallAsync(invisionMetaData, OnInvisionInstallCallback);
                if (instanceInfo != null)
                {
                    instanceInfo.General.versionInfo = MainViewModel.GetVersionInfo(instanceInfo);
                    var dataStore = _dataStoreService.AddInvisionInstance(instanceInfo);
                    dataStore.InVision.Instances = dataStore.InVision.Instances.OrderBy(i => i.instance, StringComparer.OrdinalIgnoreCase).ToObservableCollection();
                    MainViewModel.DataStore = dataStore;
                }
                else
                {
                    LaunchMessagesDialog("Install failed", new List<Item> { new Item("error", "Installation failed. Check log for messages.") });
                    MainViewModel.OperationStarted = false; // Just to be certain!
                    MainViewModel.EnableInVisionValidate = true;
                }
            }
            catch (Exception e)
            {
                LaunchMessagesDialog("Install failed", new List<Item> { new Item("InstallException", e.ToString()) });
            }
        }

        /// <summary>
        /// Completion event from InvisionViewModel. Success clears the downloaded package name, so
        /// the next install starts from a new selection, and Install stays disabled until another
        /// validate. The dialog goes through the dispatcher so the event can be raised from a
        /// worker thread.
        /// </summary>
        private void InvisionInstallComplete(object sender, (bool Success, string Message) result)
        {
            if (result.Success)
            {
                MainViewModel.DownloadedInstallation = string.Empty;
            }
            MainViewModel.EnableInVisionValidate = true;
            MainViewModel.EnableInVisionInstall = false;
            this.Dispatcher.Invoke(() => { LaunchMessagesDialog(result.Success ? "Success" : "Failure", new List<Item> { new Item("Message", result.Message) }); });
        }
        private void OnInvisionInstallCallback(string message)
        {
            this.Dispatcher.Invoke(() => { SetResult("InstallInVision", message); });
        }

        /// <summary>
        /// Validation runs in two stages: PrepareInVisionData must parse and merge the input, then
        /// ValidateInvisionVariables checks it. A missing Flow instance is only a warning, and
        /// Validate stays disabled until one of those paths enables it again.
        /// </summary>
        private async Task ValidateInvisionInstallAsync()
        {
            MainViewModel.EnableInVisionValidate = false;
            if (InvisionViewModel.SelectedFlowInstance == null)
            {
                await this.Dispatcher.InvokeAsync(() => { SetResult("InVision", "Warning: No Flow instances has been selected!"); });
            }

            var data = PrepareInVisionData(Operation.Validate);
            var invisionMetaData = data.invisionMetaData;
            if (data.errors.Any())
            {
                MainViewModel.EnableInVisionValidate = true;
                LaunchMessagesDialog("Validation errors", data.errors);
                return;
            }
            ValidateInvisionVariables(invisionMetaData);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Ends the whole process when the main window closes, including any open dialogs and
            // background work.
            Environment.Exit(0);
        }
        private void InVisionTabItem_GotFocus(object sender, RoutedEventArgs e)
        {
            _system = PelrovanSystem.InVision;
        }

        /// <summary>
        /// rowSpan 3 lets the tab control cover the rows of the hidden output panel; rowSpan 1 with
        /// Visible shows the panel below it.
        /// </summary>
        private void AdjustUI(int rowSpan, Visibility visibility)
        {
            Grid.SetRowSpan(tabControl, rowSpan);
            OutputGrid.Visibility = visibility;
        }

        /// <summary>
        /// The update warning appears when the pointer enters the alert icon, and any mouse press
        /// on the window hides it again.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Warning.Visibility = Visibility.Collapsed;
        }

        private void Alert_MouseEnter(object sender, MouseEventArgs e)
        {
            Warning.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Marks an operation as running and shows the spinner that belongs to cmd, with a status
        /// text. Uninstall, connect, InVision and upgrade commands use the instance spinner;
        /// install and check use the install spinner; any other command shows the general spinner.
        /// Names come from _filename, e.g. UpgradeInVision with _filename C:\Files\pkg.zip shows
        /// Upgrading to 'pkg'.... Only the InVision command reads message.
        /// </summary>
        private void ActivateSpinner(string cmd, string message = null)
        {
            MainViewModel.OperationStarted = true;
            if (cmd == "UninstallInVision")
            {
                InvisionInstanceSpinner.Visibility = Visibility.Visible;
                InvisionViewModel.StatusText = "Uninstalling...";
                return;
            }
            if (cmd == "ConnectFlowToInvision")
            {
                InvisionInstanceSpinner.Visibility = Visibility.Visible;
                InvisionViewModel.StatusText = "Connecting Flow to InVision" + (!string.IsNullOrWhiteSpace(_filename) ? " ('" + Path.GetFileNameWithoutExtension(_filename) + "')" : "") + "...";
                return;
            }
            if (cmd == "InVision")
            {
                InvisionInstanceSpinner.Visibility = Visibility.Visible;
                InvisionViewModel.StatusText = message ?? "Working...";
                return;
            }
            if (cmd == "InVisionUpgrade" || cmd == "UpgradeInVision")
            {
                InvisionInstanceSpinner.Visibility = Visibility.Visible;
                InvisionViewModel.StatusText = "Upgrading" + (!string.IsNullOrWhiteSpace(_filename) ? " to '" + Path.GetFileNameWithoutExtension(_filename) + "'" : "") + "...";
                return;
            }
            if (cmd == "InstallInVision" || cmd == "InVisionCheck")
            {
                InvisionInstallSpinner.Visibility = Visibility.Visible;
                InvisionViewModel.StatusText = cmd == "InstallInVision" ? "Installing" + (!string.IsNullOrWhiteSpace(_filename) ? " '" + Path.GetFileNameWithoutExtension(_filename) + "'" : "") + "..." : "Validating...";
                return;
            }
            spinner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides every spinner at once, whichever one was shown, and clears the busy flag and the
        /// status text.
        /// </summary>
        private void DeactivateSpinner()
        {
            MainViewModel.OperationStarted = false;
            spinner.Visibility = Visibility.Collapsed;
            InvisionInstanceSpinner.Visibility = Visibility.Collapsed;
            InvisionInstallSpinner.Visibility = Visibility.Collapsed;
            InvisionViewModel.StatusText = "";
        }

        /// <summary>
        /// Uses the dispatcher so FlowViewModel can raise this from a background thread; the
        /// activate handler sets the spinner directly, so it must be raised on the UI thread.
        /// </summary>
        private void FlowViewModel_DeactivateSpinner(object sender, EventArgs e)
        {
            MainViewModel.OperationStarted = false;
            this.Dispatcher.Invoke(() => { this.FlowSpinner.Visibility = Visibility.Collapsed; });
        }

        private void FlowViewModel_ActivateSpinner(object sender, EventArgs e)
        {
            MainViewModel.OperationStarted = true;
            this.FlowSpinner.Visibility = Visibility.Visible;
        }
        private void FlowViewModel_RequestLaunchMessageDialog(object sender, (string Title, IEnumerable<Item> Messages) request)
        {
            LaunchMessagesDialog(request.Title, request.Messages);
        }
    }
}
