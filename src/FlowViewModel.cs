/*
 * View model for a desktop tool that installs, upgrades, uninstalls, starts and stops Flow
 * instances on the local machine. Each instance is a set of IIS web applications and two Windows
 * services, and is recorded in the registry that FlowInstallationInstancesService keeps. Install
 * and upgrade open a CreateFlowView dialog. Its callback then runs CreateOrUpgradeFlowInstance,
 * which downloads, verifies and unzips a version package, prepares the database, builds shared app
 * settings, deploys web apps and services, and either obtains a tenant or runs the upgrade tool.
 * Uninstall goes through a DeleteFlowView dialog or runs directly when forced. Progress reaches
 * the UI through StatusMessage and the spinner and dialog events.
 */
namespace BrariNia;

using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using Prism.Commands;
using BrariNia.Models;
using BrariNia.Modules.CreateFlow;
using BrariNia.Modules.DeleteFlow;
using BrariNia.Services;
using BrariNia.Tools;
using DalvaRen;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Holds the UI state for the instance list and the current selection. Several private fields carry
/// one install or upgrade run from step to step: _form, _newFlowInstance, _unzippedFolder,
/// _databaseConnectionString and _appSettings.
/// </summary>
public sealed class FlowViewModel : Bindable
{

    /// <summary>
    /// The external instances that refer to the selected Flow instance, rebuilt by
    /// SetInVisionFlowInstances. CanUnInstallFlowInstance reads it to block uninstalling an
    /// instance that is still in use.
    /// </summary>
    public List<InvisionFlowInstance> InvisionFlowInstances
    {                           
        get => _invisionFlowInstances;
        set => SetProperty(ref _invisionFlowInstances, value, nameof(InvisionFlowInstances));
    }
    
    public SpinnerAppleViewModel SpinnerViewModel
    {
        get => _spinnerViewModel;
        set => SetProperty(ref _spinnerViewModel, value, nameof(SpinnerViewModel));
    }

    public ObservableCollection<FlowInstance> FlowInstances
    {
        get => _flowInstances;
        set => SetProperty(ref _flowInstances, value, nameof(FlowInstances));
    }

    /// <summary>
    /// Setting the selection refreshes every value that depends on it and then re-queries the four
    /// commands whose CanExecute reads the selection.
    /// </summary>
    public FlowInstance SelectedFlowInstance
    {
        get => _selectedFlowInstance;
        set
        {
            SetProperty(ref _selectedFlowInstance, value, "SelectedFlowInstance");
            if (_selectedFlowInstance != null)
            {
                // Asks IIS for the live state. StartCommand and StopCommand are re-queried below,
                // so their CanExecute sees this value and not the previous instance's.
                IsSelectedFlowInstanceStarted = _iisService.GetIsFlowInstanceStarted(_selectedFlowInstance);
                // Gives "/eu" for suffix "eu" and an empty string when there is no suffix, for
                // building URLs in the view.
                SuffixSubpath = !string.IsNullOrWhiteSpace(_selectedFlowInstance.SiteNameSuffix) ? "/" + _selectedFlowInstance.SiteNameSuffix : string.Empty;
            }
            // Must run before UnInstallFlowCommand is re-queried, because CanUnInstallFlowInstance
            // reads the list this rebuilds. A null selection yields an empty list.
            SetInVisionFlowInstances(SelectedFlowInstance?.Name);
            UnInstallFlowCommand.RaiseCanExecuteChanged();
            UpgradeFlowCommand.RaiseCanExecuteChanged();
            StartCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// Either "/" plus the selected instance's SiteNameSuffix or empty; only updated when a
    /// non-null instance is selected.
    /// </summary>
    public string SuffixSubpath
    {
        get => _suffixSubpath;
        set => SetProperty(ref _suffixSubpath, value, nameof(SuffixSubpath));
    }

    public bool IsSelectedFlowInstanceStarted
    {
        get => _isSelectedFlowInstanceStarted;
        set => SetProperty(ref _isSelectedFlowInstanceStarted, value, nameof(IsSelectedFlowInstanceStarted));
    }

    /// <summary>
    /// Timestamped log text, newest first, built by SetStatusMessageAsync; ClearCommand empties it.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value, nameof(StatusMessage));
    }

    /// <summary>
    /// True while the copy toast is visible; Copy sets it and CloseToast clears it after the
    /// debounce delay.
    /// </summary>
    public bool ShowToast
    {
        get => _showToast;
        set => SetProperty(ref _showToast, value, nameof(ShowToast));
    }

    public string ClipboardMessage
    {
        get => _clipboardMessage;
        set => SetProperty(ref _clipboardMessage, value, nameof(ClipboardMessage));
    }

    public string CopiedToClipboard
    {
        get => _copiedToClipboard;
        set => SetProperty(ref _copiedToClipboard, value, nameof(CopiedToClipboard));
    }

    /// <summary>
    /// Spinner caption set by RaiseActivateSpinner and cleared by RaiseDeactivateSpinner.
    /// </summary>
    public string StatusTextOperation
    {
        get => _statusTextOperation;
        set => SetProperty(ref _statusTextOperation, value, nameof(StatusTextOperation));
    }

    // Commands
    public DelegateCommand InstallFlowCommand { get; set; }
    /// <summary>
    /// Install, uninstall and upgrade are gated by the _canStart* flags, which stay false while one
    /// of this class's dialogs is open, so only one dialog at a time uses the shared _dialog field.
    /// </summary>
    public DelegateCommand UnInstallFlowCommand { get; set; }
    public DelegateCommand UpgradeFlowCommand { get; set; }
    public DelegateCommand StartCommand { get; set; }
    public DelegateCommand StopCommand { get; set; }
    public DelegateCommand ClearCommand { get; set; }
    public DelegateCommand<string> CopyCommand { get; set; }
    public event EventHandler ActivateSpinner;
    /// <summary>
    /// Sets the caption for Create, Delete or Upgrade and then raises ActivateSpinner. Any other
    /// operation leaves the previous caption in place.
    /// </summary>
    private void RaiseActivateSpinner(string instanceName, InstallOperation installOperation)
    {
        if (installOperation == InstallOperation.Create)
        {
            StatusTextOperation = $"Creating '{instanceName}'...";
        }
        else if (installOperation == InstallOperation.Delete)
        {
            StatusTextOperation = $"Deleting '{instanceName}'...";
        }
        else if (installOperation == InstallOperation.Upgrade)
        {
            StatusTextOperation = $"Updating '{instanceName}'...";
        }
        ActivateSpinner?.Invoke(this, EventArgs.Empty);

    }
    public event EventHandler DeactivateSpinner;
    /// <summary>
    /// Clears the caption before hiding the spinner, so a later activation never shows stale text.
    /// </summary>
    private void RaiseDeactivateSpinner()
    {
        StatusTextOperation = string.Empty;
        DeactivateSpinner?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Lets the view show a titled list of Item messages, such as the success or failure notice at
    /// the end of an install run.
    /// </summary>
    public event EventHandler<(string Title,IEnumerable<Item> messages)>? RequestLaunchMessageDialog;
    private void RaiseRequestLaunchMessageDialog(string title, IEnumerable<Item> messages)
    {
        RequestLaunchMessageDialog?.Invoke(this, (title, messages));
    }
    /// <summary>
    /// Download progress forwarded from DownloadService through OnProgress. TotalFileSize and
    /// ProgressPercentage are nullable, so the view must cope with an unknown total.
    /// </summary>
    public event EventHandler<(long? TotalFileSize, long TotalBytesDownloaded, double? ProgressPercentage, string file)>? ProgressChanged;
    private void RaiseProgressChanged(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage,  string file)
    {
        ProgressChanged?.Invoke(this, (totalFileSize, totalBytesDownloaded, progressPercentage, file));
    }
    /// <summary>
    /// Raised around a download only; a cached version file skips both this and
    /// DeactivateDownloadProgress.
    /// </summary>
    public event EventHandler? ActivateDownloadProgress;
    private void RaiseActivateDownloadProgress()
    {
        ActivateDownloadProgress?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler? DeactivateDownloadProgress;
    private void RaiseDeActivateDownloadProgress()
    {
        DeactivateDownloadProgress?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Folder names inside the unzipped package and under the target Flow folder. The four web
    /// names are also passed to IIS as application names; Abafar and Rishi are the two services.
    /// </summary>
    private const string Abafar = "abafar";
    private const string Anaxes = "anaxes";
    private const string Corellia = "corellia";
    private const string Designer = "designer";
    private const string Portal = "portal";
    private const string Rishi = "rishi";


    private readonly FlowInstanceService _flowInstanceService;
    private readonly StoreService _storeService;
    private readonly DownloadService _downloadService;
    private readonly IISService _iisService;
    private readonly FlowInstallationInstancesService _flowInstallationInstancesService;
    private readonly ArchiveService _archiveService;
    private readonly ServicesService _servicesService;

    // State Variables
    private bool _initialized;

    /// <summary>
    /// The single open dialog window, shared by install, upgrade and delete. It is nulled once a
    /// dialog callback finishes with it.
    /// </summary>
    private Window _dialog;
    /// <summary>
    /// Root folder for everything this class touches: the init form file, InstallFiles\Flow version
    /// cache, Flow\&lt;site&gt; deployments and Flow\Backup archives.
    /// </summary>
    private string _path;
    /// <summary>
    /// Base URI of the store. Package downloads use "systems/&lt;version&gt;" below it, and
    /// checksums use "systems/verification/&lt;version&gt;".
    /// </summary>
    private readonly string _storeUri;
    private CreateFlowView _createFlowDialogContent;
    private DeleteFlowView _deleteFlowDialogContent;
    private string _unzippedFolder;
    private string _databaseConnectionString;

    /// <summary>
    /// All three flags start true and are set false together when a dialog opens. They go true
    /// again when the dialog closes or calls back.
    /// </summary>
    private bool _canStartInstall = true;
    private bool _canStartUnInstall = true;
    private bool _canStartUpgrade = true;

    NewFlowInstanceForm _form;
    /// <summary>
    /// Last form submitted from the create/upgrade dialog, persisted to __initForm.txt and used to
    /// prefill the next dialog.
    /// </summary>
    NewFlowInstanceForm _initialForm;
    FlowInstance _newFlowInstance;
    DebounceDispatcher _debouncer;
    /// <summary>
    /// External instance metadata passed to LoadAsync; SetInVisionFlowInstances enumerates it, so
    /// LoadAsync must run before a non-null selection is made.
    /// </summary>
    ObservableCollection<InvisionMetaData>? _instances;
    List<InvisionFlowInstance> _invisionFlowInstances;
    SpinnerAppleViewModel _spinnerViewModel;
    ObservableCollection<FlowInstance> _flowInstances;
    FlowInstance _selectedFlowInstance;
    string _suffixSubpath;
    bool _isSelectedFlowInstanceStarted;
    string _statusMessage;
    bool _showToast;
    string _clipboardMessage;
    string _copiedToClipboard;
    string _statusTextOperation;

    /// <summary>
    /// Configuration overrides as colon-separated keys, rebuilt for each install run and written
    /// into every web app and both services.
    /// </summary>
    List<KeyValuePair<string, object>> _appSettings = new List<KeyValuePair<string, object>>();

    /// <summary>
    /// Wires the services and builds all commands before loading the saved form. The uninstall,
    /// start and stop commands wrap async methods in lambdas, so any exception those methods do not
    /// catch surfaces from the command and not to a caller.
    /// </summary>
    public FlowViewModel(StoreService storeService, DownloadService downloadService, ServicesService servicesService, IISService iisService, string path, string url, FlowInstallationInstancesService flowInstallationInstancesService, ArchiveService archiveService, FlowInstanceService flowInstanceService, SolidColorBrush foreground)
    {
        _storeService = storeService;
        _flowInstanceService = flowInstanceService;
        _downloadService = downloadService;
        _iisService = iisService;
        _path = path;
        _storeUri = url;
        _flowInstallationInstancesService = flowInstallationInstancesService;
        _archiveService = archiveService;
        // Assigned to the field so no change notification fires during construction; LoadAsync
        // later replaces it through the property.
        _flowInstances = new ObservableCollection<FlowInstance>();
        _debouncer = new DebounceDispatcher();
        _showToast = false;
        _servicesService = servicesService;
        // The spinner brush can change later through UpdateForegroundColor.
        SpinnerViewModel = new SpinnerAppleViewModel(1, foreground);
        InstallFlowCommand = new DelegateCommand(InstallFlowInstance, CanInstallFlowInstance);
        UpgradeFlowCommand = new DelegateCommand(UpgradeFlowInstance, CanUpgradeFlowInstance);
        UnInstallFlowCommand = new DelegateCommand(async () => await UnInstallFlowInstance(), CanUnInstallFlowInstance);
        StartCommand = new DelegateCommand(async () => await StartFlowInstance(), CanStartFlowInstance);
        StopCommand = new DelegateCommand(async () => await StopFlowInstance(), CanStopFlowInstance);
        ClearCommand = new DelegateCommand(() => { StatusMessage = string.Empty; });
        CopyCommand = new DelegateCommand<string>(Copy);
        InitializeInitForm();
    }

    /// <summary>
    /// Restores the last submitted form from JSON. A missing, unreadable or invalid file leaves
    /// _initialForm null, so the dialog opens empty.
    /// </summary>
    private void InitializeInitForm()
    {
        try
        {
            string initFormFile = Path.Combine(_path, "__initForm.txt");
            if (File.Exists(initFormFile))
            {
               _initialForm = JsonConvert.DeserializeObject<NewFlowInstanceForm>(File.ReadAllText(initFormFile));
            }
        }
        catch { }
    }

    public void UpdateForegroundColor(SolidColorBrush color)
    {
        SpinnerViewModel.UpdateFillColor(color);
    }

    /// <summary>
    /// Writes _initialForm back as JSON to the same file InitializeInitForm reads. Write errors are
    /// swallowed, so losing the prefill never stops an install.
    /// </summary>
    private void UpdateInitForm()
    {
        try
        {
            string initFormFile = Path.Combine(_path, "__initForm.txt");
            File.WriteAllText(initFormFile, JsonConvert.SerializeObject(_initialForm));
        }
        catch { }
    }

    /// <summary>
    /// Copies text to the clipboard and shows a toast with a shortened preview. Null data shows a
    /// "No data was copied" toast instead.
    /// </summary>
    private void Copy(string data)
    {
        // Resets a visible toast first so that setting ShowToast true below is a real change the
        // view sees again.
        if (_showToast)
        {
            ShowToast = false;
        }
        if (data != null)
        {
            Clipboard.Clear();
            Clipboard.SetText(data);
            ClipboardMessage = $"was copied to clipboard ({DateTime.Now.ToString("HH:mm:ss")})";
            // Previews longer than 68 characters are cut to 65 plus "...": a 70-character value
            // shows its first 65 characters, while a 68-character value shows whole.
            if (data.Length > 68)
            {
                CopiedToClipboard = $"'{data.AsSpan().Slice(0, 65).ToString()}...'";
            }
            else
            {
                CopiedToClipboard = $"'{data}'";
            }
        }
        else
        {
            CopiedToClipboard = "";
            ClipboardMessage = "No data was copied";
        }
        ShowToast = true;
        // Hands CloseToast to the debouncer with 3000 ms, which hides the toast after that delay.
        _debouncer.Debounce(3000, CloseToast);
    }

    private void CloseToast(object obj)
    {
        ShowToast = false;
    }

    /// <summary>
    /// Stores the external metadata and clears the selection on every call. The installed-instance
    /// registry is read only on the first successful call, and any error is logged, not thrown.
    /// </summary>
    public async Task LoadAsync(ObservableCollection<InvisionMetaData>? instances)
    {
        try
        {
           _instances = instances;
           // Going through the property clears InvisionFlowInstances and re-queries the commands
           // for the empty selection.
           SelectedFlowInstance = null;
           if (_initialized)
           {
               return;
           }

           var installedFlowInstances = _flowInstallationInstancesService.Load();
           if (installedFlowInstances!=null)
           {
               // Sorted by name, the same order kept after every add, update and remove.
               FlowInstances = installedFlowInstances.OrderBy(f => f.Name).ToObservableCollection();
           }
           _initialized = true;
        }
        catch (Exception ex)
        {
            await SetStatusMessageAsync($"Failed loading instances. Ex={ex}", true);
        }
    }

    /// <summary>
    /// Collects the entries of _instances whose Flow.Instance equals the given name, ignoring case,
    /// and skips entries with no Flow or a blank Flow.Instance. A null name gives an empty list.
    /// </summary>
    private void SetInVisionFlowInstances(string? flowInstance)
    {
        if (flowInstance != null)
        {
            List<InvisionFlowInstance> flowinstances = new List<InvisionFlowInstance>();
            foreach (var instance in _instances)
            {
                if (!string.IsNullOrWhiteSpace(instance?.Flow?.Instance) && string.Equals(instance.Flow.Instance, flowInstance, StringComparison.OrdinalIgnoreCase))
                {
                    flowinstances.Add(new InvisionFlowInstance(instance.instance, instance.Flow.Instance));
                }
            }

            InvisionFlowInstances = flowinstances;
        }
        else
        {
            InvisionFlowInstances = new List<InvisionFlowInstance>();
        }
    }
    /// <summary>
    /// Opens the create dialog without blocking and disables install, uninstall and upgrade until
    /// it closes or calls back. The dialog's callback drives the actual work through
    /// OnDeployFlowInstanceCallBack.
    /// </summary>
    public void InstallFlowInstance()
    {
        _createFlowDialogContent = new CreateFlowView(_storeService, _flowInstallationInstancesService, _iisService, _flowInstances);
        _dialog = new Window();
        _dialog.Content = _createFlowDialogContent;
        _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _dialog.Title = "Create new Flow instance";
        
        // Passes the saved form for prefill and the callback that closes this dialog and starts
        // the run. No instance is passed, which keeps the dialog in create mode;
        // UpgradeFlowInstance passes the selection.
        _createFlowDialogContent.ViewModel.Load(_storeService,_path, async (callback) => { await OnDeployFlowInstanceCallBack(callback); }, _initialForm);
        
        _createFlowDialogContent.ViewModel.RequestLaunchMessageDialog += CreateFlowViewModel_RequestLaunchMessageDialog;
        _dialog.Closed += OnDeployDialog_Closed;
        _dialog.Height = 910;
        _dialog.Width = 830;
        _dialog.Owner = Application.Current.MainWindow;
        _dialog.Show();
        _canStartInstall = false;
        _canStartUnInstall = false;
        _canStartUpgrade = false;
        InstallFlowCommand.RaiseCanExecuteChanged();
        UnInstallFlowCommand.RaiseCanExecuteChanged();
        UpgradeFlowCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Relays message requests from the dialog's view model unchanged to this view model's
    /// listeners.
    /// </summary>
    private void CreateFlowViewModel_RequestLaunchMessageDialog(object? sender, (string DialogTitle, IEnumerable<Item> messages) request)
    {
        RaiseRequestLaunchMessageDialog(request.DialogTitle, request.messages);
    }

    /// <summary>
    /// Runs when the user closes the dialog without submitting. It detaches itself and re-enables
    /// the three commands.
    /// </summary>
    private void OnDeployDialog_Closed(object? sender, EventArgs e)
    {
        _dialog.Closed -= OnDeployDialog_Closed;
        _canStartInstall = true;
        _canStartUnInstall = true;
        _canStartUpgrade = true;
        InstallFlowCommand.RaiseCanExecuteChanged();
        UnInstallFlowCommand.RaiseCanExecuteChanged();
        UpgradeFlowCommand.RaiseCanExecuteChanged();
    }

    private bool CanInstallFlowInstance()
    {
        return _canStartInstall;
    }

    /// <summary>
    /// Closes and drops the dialog, re-enables the commands, saves the submitted form as the new
    /// prefill, and then runs create or upgrade. Other operations only close the dialog.
    /// </summary>
    private async Task OnDeployFlowInstanceCallBack((InstallOperation InstallOperation, NewFlowInstanceForm? InitialForm) callBack)
    {
        try
        {
            _createFlowDialogContent.ViewModel.RequestLaunchMessageDialog -= CreateFlowViewModel_RequestLaunchMessageDialog;
            // Detached before Close so this dialog's closed handler does not run; the flags are
            // reset here instead.
            _dialog.Closed -= OnDeployDialog_Closed;
            _dialog.Close();
            _createFlowDialogContent = null;
            _dialog = null;

            _canStartInstall = true;
            _canStartUnInstall = true;
            _canStartUpgrade = true;
            InstallFlowCommand.RaiseCanExecuteChanged();
            UnInstallFlowCommand.RaiseCanExecuteChanged();
            UpgradeFlowCommand.RaiseCanExecuteChanged();

            _initialForm = callBack.InitialForm;
            // The form is saved before the install runs, so a failed install still leaves it for
            // the next attempt.
            UpdateInitForm();

            if (callBack.InstallOperation == InstallOperation.Create || callBack.InstallOperation == InstallOperation.Upgrade)
            {
                await CreateOrUpgradeFlowInstance(callBack.InitialForm, callBack.InstallOperation);
            }
        }
        catch (Exception ex)
        {
            await SetStatusMessageAsync(ex.ToString(), true);
        }
    }

    /// <summary>
    /// Runs one create or upgrade end to end and reports progress through StatusMessage. The
    /// spinner is shown at the start, and the finally block hides it on every exit, early returns
    /// included. On any exception it logs, rolls back what it can through a forced uninstall, and
    /// shows a failure dialog.
    /// </summary>
    public async Task CreateOrUpgradeFlowInstance(NewFlowInstanceForm form, InstallOperation installOperation)
    {
        _form = form;
        _newFlowInstance = null;
        _unzippedFolder = null;
        // Becomes true only if the database service reports creating a new database, so rollback
        // drops a database only when this run made it.
        bool databaseCreated = false;
        // The display name is Site, or Site.SiteSuffix when a suffix is given. The instance name
        // below is built the same way, and the services and registry are keyed by it.
        RaiseActivateSpinner(form.Site + (!string.IsNullOrWhiteSpace(form.SiteSuffix) ? "." + form.SiteSuffix : string.Empty), installOperation);
        try
        {
            string flowFolder = Path.Combine(_path, "InstallFiles", "Flow");
            // Packages are cached under InstallFiles\Flow by version name. A cached file skips the
            // download but is still verified below.
            var versionFile = Path.Combine(flowFolder, form.InstallVersion);
            DownloadResult result = new DownloadResult() { Download = Download.Success };
            if (!File.Exists(versionFile))
            {
                RaiseActivateDownloadProgress();
                var storeUri = _storeUri + "systems/" + _form.InstallVersion;
                result = await _downloadService.DownloadFileAsync(storeUri, flowFolder,_form.InstallVersion, async (msg) => { await OnMessageReceived(msg); }, OnProgress);
                RaiseDeActivateDownloadProgress();
                // A null byte array is how a failed download is detected here; the run stops
                // before verifying.
                if (result.Bytes == null)
                {
                    await SetStatusMessageAsync("Version file was not downloaded, Flow deployment canceled.");
                    RaiseDeactivateSpinner();
                    return;
                }
            }
            else
            {
                result.Bytes = File.ReadAllBytes(versionFile);
            }

            SetStatusMessageAsync($"Verifying installation file '{form.InstallVersion}'...");
            // Verification runs against the cached file path in both the cached and the downloaded
            // case.
            var verified = await _downloadService.VerifyDownloadedFileAsync(_storeUri + "systems/verification/" + form.InstallVersion, form.InstallVersion, versionFile, async (msg) => { await SetStatusMessageAsync(msg); });
            if (!verified)
            {
                await SetStatusMessageAsync("The downloaded file is invalid or corrupt." + Environment.NewLine + $"If the file '{versionFile}' exists, delete it and try again.");
                RaiseDeactivateSpinner();
                return;
            }

            // Extracts on a worker thread into a folder keyed by Site or Site\SiteSuffix. An empty
            // result aborts the run.
            _unzippedFolder = await Task.Run(() => _archiveService.Unzip(PelrovanSystem.Flow, _form.InstallType, string.IsNullOrWhiteSpace(_form.SiteSuffix) ? _form.Site : Path.Combine(_form.Site, _form.SiteSuffix), result.Bytes, async (msg) => { await OnMessageReceived(msg); }));

            if (string.IsNullOrEmpty(_unzippedFolder))
            {
                await SetStatusMessageAsync("Failed to extract version file temporary, Flow deployment canceled.");
                RaiseDeactivateSpinner();
                return;
            }

            _databaseConnectionString = string.Empty;
            if (installOperation == InstallOperation.Create)
            {
                // The first file returned from the top level of the unzipped package is handed to
                // the database service as the database package file.
                string[] allfiles = Directory.GetFiles(_unzippedFolder);
                string file = allfiles.FirstOrDefault();
                if(file == null)
                {
                    await SetStatusMessageAsync("Unable to create database, Flow deployment canceled.");
                    return;
                }
                var databaseService = new DatabaseService();
                (var databaseConnectionString,var databaseWasCreated) = await Task.Run(() => databaseService.CreateDatabaseAsync(_form.Database.DatabaseServerName, _form.Database.DatabaseName, _form.DatabaseUser.UserName, _form.DatabaseUser.EncryptedUserPassword,file, async (m) => { await OnMessageReceived(m); }));
                databaseCreated = databaseWasCreated;
                if (string.IsNullOrEmpty(databaseConnectionString))
                {
                    await SetStatusMessageAsync("Unable to create or connect to database, deployment cancelled.");
                    return;
                }
                _databaseConnectionString = databaseConnectionString;
            }
            else if(installOperation == InstallOperation.Upgrade)
            {                
                // Upgrade reuses the existing database, so the connection string is only rebuilt
                // from the stored server, name and credentials.
                _databaseConnectionString = DatabaseConnectionstringHelper.GetConnectionString(_form.DatabaseUser.UserName, _form.DatabaseUser.EncryptedUserPassword, _form.Database.DatabaseServerName, _form.Database.DatabaseName);                
            }
            else return;

            // Built the same way as the spinner caption: site "alpha" with suffix "eu" gives
            // "alpha.eu", and without a suffix just "alpha".
            _newFlowInstance = new FlowInstance(_form.Site + (!string.IsNullOrWhiteSpace(_form.SiteSuffix) ? "." + _form.SiteSuffix : string.Empty));
            _newFlowInstance.SiteName = _form.Site;
            _newFlowInstance.SiteNameSuffix = _form.SiteSuffix;
            _newFlowInstance.Database = _form.Database;
            _newFlowInstance.DatabaseUser = _form.DatabaseUser;
            _newFlowInstance.ServiceUser = _form.ServiceUser;
            _newFlowInstance.Authorization = _form.Authorization;
            _newFlowInstance.ServiceBus = _form.ServiceBus;
            _newFlowInstance.Version = _form.InstallVersion;
            _newFlowInstance.DefaultTenantId = _form.DefaultTenantId;
            _newFlowInstance.Encryption = _form.Encryption;
            _newFlowInstance.ApiKeys = _form.ApiKeys;
            _newFlowInstance.Protocol = _form.Protocol;
            _newFlowInstance.Host = _form.Host;
            
            if (string.IsNullOrWhiteSpace(_newFlowInstance.Encryption?.Key))
            {
                _newFlowInstance.Encryption = EncryptionService.Generate();
            }

            if(installOperation == InstallOperation.Create || (installOperation == InstallOperation.Upgrade && string.IsNullOrWhiteSpace(_newFlowInstance.Encryption?.Key)))
            {
                var aesAlg = Aes.Create();
                // Generate new key and vector for encryption
                _newFlowInstance.Encryption =  new Encryption(Convert.ToBase64String(aesAlg.Key), Convert.ToBase64String(aesAlg.IV));
            }
            
            // Overrides written into every web app and both services. The Flow database string
            // serves both the application and the Serilog sink, and the key and vector come from
            // the instance's final Encryption.
            _appSettings = new List<KeyValuePair<string, object>>
            {
                new("Version:Build", "Production"),
                new("ConnectionStrings:FlowDb", _databaseConnectionString),
                new("Messaging:AzureServiceBus:ExecutionQueue:ConnectionString",_form.ServiceBus.ExecutionQueue),
                new("Messaging:AzureServiceBus:BroadcastTopic:ConnectionString",_form.ServiceBus.BroadcastTopic),
                new("Serilog:WriteTo[0]:Args:connectionString", _databaseConnectionString),
                new("Authorization:OpenIdConnect:Authority", _form.Authorization.Authority),
                new("Authorization:OpenIdConnect:ClientId", _form.Authorization.ClientId),
                new("Authorization:OpenIdConnect:ClientSecret", _form.Authorization.ClientSecret),
                new("ServiceHosting:Infrastructure", "WindowsService"),
                new("ServiceHosting:RunMode", "Continuous"),
                new("Encryption:Configuration", "Local"),
                new("Encryption:Local:Key", _newFlowInstance.Encryption.Key),
                new("Encryption:Local:Vector", _newFlowInstance.Encryption.Vector),
            };

            if (!string.IsNullOrWhiteSpace(form.SiteSuffix))
            {
                // Only suffixed instances get a PathBase, which matches the "/suffix" URLs used
                // for them elsewhere.
                _appSettings.Add(new("Hosting:PathBase", form.SiteSuffix));
            }

            if (installOperation == InstallOperation.Upgrade)
            {
                // The existing registry entry is found by exact, case-sensitive name; without one
                // the upgrade stops quietly.
                var currentInstance = _flowInstances.FirstOrDefault(i => i.Name == _newFlowInstance.Name);
                if (currentInstance == null)
                    return;

                var path = string.IsNullOrWhiteSpace(_newFlowInstance.SiteNameSuffix) ? _newFlowInstance.SiteName : Path.Combine(_newFlowInstance.SiteName, _newFlowInstance.SiteNameSuffix);
                // Backs up the deployed folder before removing it, as
                // Flow\Backup\<Site[\Suffix]>.<yyyyMMddHHmm>.zip. A suffix adds a subfolder under
                // Backup.
                await Task.Run(() => _archiveService.Zip(Path.Combine(_path, "Flow", path), Path.Combine(_path, "Flow", "Backup", $"{path}.{DateTime.Now.ToString("yyyyMMddHHmm")}.zip"), async (msg) => { await SetStatusMessageAsync(msg); }));
                // A forced uninstall in Upgrade mode removes the web apps and the Services and Web
                // folders and stops the services. It keeps the service registrations and registry
                // entry, which CreateServicesAsync then restarts and updates.
                await UnInstallFlowInstance(true, currentInstance, installOperation);
            }

            // This also sets BaseUri, which the tenant request and the upgrade tool URI below both
            // depend on.
            await CreateApplicationsAndServicesAsync(installOperation);

            if (installOperation == InstallOperation.Create)
            {

                (CreateTenantResult tenant, List<Item> errors) = await _flowInstanceService.GetTenantId(_newFlowInstance.BaseUri, _newFlowInstance.SiteNameSuffix, form.SubscriptionId, _newFlowInstance.Name, form.SubscriptionOID, form.SubscriptionName, form.SubscriptionEmail, OnMessageReceived);
                // Tenant id and API keys are saved only when a tenant came back with no errors;
                // each error is logged either way.
                if (tenant?.tenant != null && !errors.Any())
                {
                    _newFlowInstance.DefaultTenantId = tenant.tenant.id;
                    _newFlowInstance.ApiKeys = tenant.apiKeys;
                    _flowInstallationInstancesService.Update(_newFlowInstance);
                    await SetStatusMessageAsync($"Successfully obtained tenant and api-keys from Flow (tenantId: {tenant.tenant.id})");
                }

                foreach (Item error in errors ?? Enumerable.Empty<Item>())
                {
                    await SetStatusMessageAsync($"Error getting tenant: {error.value}", true);
                }
            }
            else if( installOperation == InstallOperation.Upgrade)
            {
                var uri = _newFlowInstance.BaseUri + "/" + (!string.IsNullOrWhiteSpace(_newFlowInstance.SiteNameSuffix) ? _newFlowInstance.SiteNameSuffix + "/" : string.Empty);
                var mvt = Path.Combine(_unzippedFolder, "MVT", "Pelrovan.Flow.ModelVersion", "flowmvt.exe");
                var workingDirectory = Path.GetDirectoryName(mvt);
                // The connection string is quoted because it contains spaces and semicolons. The
                // key, vector and URI are appended without quotes.
                var arguments = "/connection " + QuoteArgument(_databaseConnectionString) + " /upgrade-full /encryptkey " + _newFlowInstance.Encryption.Key + " /encryptvector " + _newFlowInstance.Encryption.Vector + " --service-address " + uri;
                await SetStatusMessageAsync("Starting MVT Tool...");
                try
                {
                    // Output redirection requires UseShellExecute false, and each line arrives
                    // through the handlers below.
                    ProcessStartInfo processStartInfo = new ProcessStartInfo()
                    {
                        WorkingDirectory = workingDirectory,
                        FileName = mvt,
                        Arguments = arguments,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var process = new Process();
                    process.StartInfo = processStartInfo;
                    process.EnableRaisingEvents = true; // enable exit event
                    // Each non-empty stderr line is logged as it arrives; these handlers may run
                    // on pool threads, which SetStatusMessageAsync handles by going through the
                    // dispatcher.
                    process.ErrorDataReceived += async (sender, e) =>
                    {
                        if (!String.IsNullOrEmpty(e.Data))
                        {
                            await SetStatusMessageAsync($"Error running MVT: '{e.Data}'...");
                        }
                    };
                    process.OutputDataReceived += async (sender, e) =>
                    {
                        if (!String.IsNullOrEmpty(e.Data))
                        {
                            await SetStatusMessageAsync($"MVT Output: '{e.Data}'...");
                        }
                    };

                    // The async line reads must start after Start, otherwise the handlers receive
                    // nothing.
                    process.Start();
                    process.BeginErrorReadLine();
                    process.BeginOutputReadLine();
                    // The wait runs off the calling thread, so the status output still shows. Any
                    // failure to start or run the tool is only logged.
                    await Task.Run(() => process.WaitForExit());
                }
                catch (Exception ex)
                {
                    await SetStatusMessageAsync($"Exception running MVT: '{ex}'...");
                }
                // The tool's outcome is judged only by whether this results file exists, not by
                // its exit code.
                var resultsFile = Path.Combine(_unzippedFolder, "MVT", "Pelrovan.Flow.ModelVersion", "mvtresult.json");
                await SetStatusMessageAsync($"Checking for results file '{resultsFile}'...");
                if (File.Exists(resultsFile))
                {
                    var message = File.ReadAllText(resultsFile);
                    await SetStatusMessageAsync($"Flow Instance upgraded: {message}");
                }
                else
                {
                    await SetStatusMessageAsync($"No MVT resultsfile found and no upgrade was performed on Flow Instance {_newFlowInstance.Name}");
                }
            }

            // The extracted package is removed only on success; the cached version file stays for
            // reuse.
            await Task.Run(()=>_archiveService.DeleteFolderAndFiles(_unzippedFolder));

            RaiseRequestLaunchMessageDialog("Success", new List<Item> { new Item("InstallSuccess", $"Flow instance '{_newFlowInstance.Name}' {(installOperation == InstallOperation.Create ? "installed": "upgraded")} successfully.") });
        }
        catch (Exception ex)
        {
            await SetStatusMessageAsync($"Failed to {installOperation.ToString().ToLower()} Flow Instance '{_form.InstanceName}'! {ex}", true);
            await SetStatusMessageAsync("Rolling back...",true);
            // If the failure came before the instance object was built, nothing has been deployed
            // yet, so only the failure dialog is shown.
            if (_newFlowInstance != null)
            {
                // Forced, so no dialog. The database is dropped only if this run created it, and
                // the site itself is kept.
                await UnInstallFlowInstance(true, _newFlowInstance, installOperation, databaseCreated, false, _unzippedFolder);
            }
            RaiseRequestLaunchMessageDialog("Failure", new List<Item> { new Item("InstallFailure", $"Flow instance '{_newFlowInstance?.Name ?? _form.InstanceName}' {installOperation.ToString().ToLower()} failed.") });
        }
        finally
        {
            RaiseDeactivateSpinner();
        }
    }

    /// <summary>
    /// Wraps a value in double quotes for a Windows command line. Backslashes before a quote are
    /// doubled plus one more to escape the quote, and backslashes at the end are doubled before the
    /// closing quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". Null gives
    /// "".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var builder = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value ?? string.Empty)
        {
            if (ch == '\\')
            {
                // Backslashes are only counted here, since how many to write depends on the
                // character that follows them.
                backslashes++;
                continue;
            }
            // Backslashes before an ordinary character are written unchanged.
            builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            builder.Append(ch);
        }
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    private void OnProgress((long? TotalFileSize, long TotalBytesDownloaded, double? ProgressPercentage, string File) progress)
    {
        RaiseProgressChanged(progress.TotalFileSize, progress.TotalBytesDownloaded, progress.ProgressPercentage, progress.File);
    }

    /// <summary>
    /// Sets BaseUri from the form's protocol and host, then deploys the web applications and then
    /// the services, all from the shared run fields.
    /// </summary>
    public async Task CreateApplicationsAndServicesAsync(InstallOperation installOperation)
    {
        _newFlowInstance.BaseUri = _form.Protocol+"://"+_form.Host;
        _newFlowInstance = await CreateWebApplicationsAsync(_newFlowInstance, _form, _unzippedFolder, _databaseConnectionString, _appSettings);
        await CreateServicesAsync(installOperation);
    }

    /// <summary>
    /// Deploys both services in the same steps: copy the files, patch appsettings.json, then
    /// install them (create) or start them (upgrade). Failed copies or installs throw to trigger
    /// rollback; a failed start is only left unreported. It ends by replacing the instance's
    /// service list and saving it.
    /// </summary>
    private async Task CreateServicesAsync(InstallOperation installOperation)
    {
        AppSettingsService asService = new AppSettingsService();
        SecurityService security = new SecurityService();

        // Upgrade skips the right grant, because the service account already has it from the
        // original install.
        if (installOperation != InstallOperation.Upgrade)
        {
            try
            {
                security.GrantUserLogonAsAService(_form.ServiceUser.UserName);
                await SetStatusMessageAsync("Granted logon as a service successfully!", true);
            }
            catch (Exception)
            {
                // After the first failure it retries up to ten more times, 3 seconds apart, so at
                // most 11 attempts over about 30 seconds. If all fail it only asks for a manual
                // fix and carries on.
                bool granted = false;
                int retries = 1;
                while (retries < 11 && !granted)
                {
                    try
                    {
                        await SetStatusMessageAsync($"Failed granting logon as a service, retrying ({retries}) ...", true);
                        await Task.Delay(3000);
                        security.GrantUserLogonAsAService(_form.ServiceUser.UserName);
                        granted = true;
                    }
                    catch
                    {
                        retries++;
                    }
                }

                if (!granted)
                {
                    await SetStatusMessageAsync("Unable to grant logon as a services - log on to the service manually.", true);
                }
            }
        }

        var abafarPath = Path.Combine(_unzippedFolder, Abafar);

        // Services go to Flow\Site[\SiteSuffix]\Services\<name>. UnInstallFlowInstanceAsync
        // deletes that same Services folder.
        var abafarTargetPath = Path.Combine(_path, "Flow", string.IsNullOrWhiteSpace(_form.SiteSuffix) ? _form.Site : Path.Combine(_form.Site, _form.SiteSuffix), "Services", Abafar);
        if (!await _archiveService.CopyFilesRecursivelyAsync(abafarPath, abafarTargetPath, async (msg) => { await OnMessageReceived(msg); }))
        {
            throw new Exception("Failed to publish Abafar.");
        }

        // The last argument is a per-service name built from the form's instance name, such as
        // "<InstanceName>.Abafar".
        await Task.Run(()=>(asService.ChangeAppSettings(Path.Combine(abafarTargetPath, "appsettings.json"), _appSettings, async (msg) => { await SetStatusMessageAsync(msg); }, _form.InstanceName + ".Abafar")));

        var abafarExePath = Path.Combine(abafarTargetPath, "Abafar.exe");
        // Service names are prefixed to the instance name, so each instance gets its own pair;
        // UnInstallFlowInstanceAsync later uses these stored names.
        var abafarShortName = "PBFAba" + _newFlowInstance.Name;
        var abafarDisplayName = "Pelrovan Flow " + _newFlowInstance.Name + " Abafar";

        if (installOperation == InstallOperation.Upgrade)
        {
            if (await _servicesService.StartServiceAsync(abafarShortName, async (msg) => { await OnMessageReceived(msg); }))
            {
                await SetStatusMessageAsync($"Service '{abafarDisplayName}' successfully started.", true);
            }
        }
        else
        {
            // The service account password is decrypted only for this install call.
            if (!await _servicesService.InstallAsync(abafarShortName, abafarDisplayName, _form.ServiceUser.UserName, EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(_form.ServiceUser.EncryptedUserPassword)), abafarExePath, async (msg) => { await OnMessageReceived(msg); }))
            {
                throw new Exception("Failed to install Abafar.");
            }
        }

        var rishiPath = Path.Combine(_unzippedFolder, Rishi);
        var rishiTargetPath = Path.Combine(_path, "Flow", string.IsNullOrWhiteSpace(_form.SiteSuffix) ? _form.Site : Path.Combine(_form.Site, _form.SiteSuffix), "Services", Rishi);
        if (!await _archiveService.CopyFilesRecursivelyAsync(rishiPath, rishiTargetPath, async (msg) => { await OnMessageReceived(msg); }))
        {
            throw new Exception("Failed to publish Rishi.");
        }

        await Task.Run(()=>(asService.ChangeAppSettings(Path.Combine(rishiTargetPath, "appsettings.json"), _appSettings, async (msg) => { await SetStatusMessageAsync(msg); }, _form.InstanceName + ".Rishi")));

        var rishiExePath = Path.Combine(rishiTargetPath, "Rishi.exe");
        var rishiShortName = "PBFRis" + _newFlowInstance.Name;
        var rishiDisplayName = "Pelrovan Flow " + _newFlowInstance.Name + " Rishi";

        if (installOperation == InstallOperation.Upgrade)
        {
            if (await _servicesService.StartServiceAsync(rishiShortName, async (msg) => { await OnMessageReceived(msg); }))
            {
                await SetStatusMessageAsync($"Service '{rishiDisplayName}' successfully started.", true);
            }
        }
        else
        {
            if (!await _servicesService.InstallAsync(rishiShortName, rishiDisplayName, _form.ServiceUser.UserName, EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(_form.ServiceUser.EncryptedUserPassword)), rishiExePath, async (msg) => { await OnMessageReceived(msg); }))
            {
                throw new Exception("Failed to install Rishi.");
            }
        }

        // Replaces any earlier list, so the registry always holds exactly these two services after
        // a run.
        _newFlowInstance!.Services = new ObservableCollection<ServiceInstance>()
        {
            new ServiceInstance(){ShortName=abafarShortName, Description=abafarDisplayName??""},
            new ServiceInstance(){ShortName=rishiShortName, Description=rishiDisplayName??""},
        };
        if (installOperation == InstallOperation.Upgrade)
        {
            // The service's returned collection is re-sorted on the next statement so the list
            // keeps its name order.
            FlowInstances = _flowInstallationInstancesService.Update(_newFlowInstance);
        }
        else
        {
            FlowInstances = _flowInstallationInstancesService.Add(_newFlowInstance);
        }
        FlowInstances = _flowInstances.OrderBy(f => f.Name).ToObservableCollection();
        await SetStatusMessageAsync($"Flow Instance '{_newFlowInstance.Name}' successfully installed!", true);
    }

    private async Task<(string connectionString, bool databaseCreated)> CreateDatabaseAsync(NewFlowInstanceForm form, string unzippedFolder)
    {
        try
        {
            string connectionString = string.Empty;
            string userName = form.DatabaseUser.UserName;

            if (string.IsNullOrWhiteSpace(userName))
            {
                connectionString = "Data Source=" + form.Database.DatabaseServerName + ";Initial Catalog=" + form.Database.DatabaseName + ";Integrated Security=True;MultipleActiveResultSets=true;TrustServerCertificate=True;Max Pool Size=500;";
            }
            else
            {
                string password = EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(form.DatabaseUser.EncryptedUserPassword));
                connectionString = "Data Source=" + form.Database.DatabaseServerName + ";Initial Catalog=" + form.Database.DatabaseName + ";Integrated Security=False;User ID=" + form.DatabaseUser.UserName + ";Password=" + password + ";MultipleActiveResultSets=true;TrustServerCertificate=True;Max Pool Size=500;";
            }

            bool exists = false;
            try
            {
                using SqlConnection connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
                exists = true;
            }
            catch { }

            if (exists)
            {
                await SetStatusMessageAsync("Database already exists, we're using it.", true);
                return new(connectionString, false);
            }

            await SetStatusMessageAsync($"Creating database '{form.Database.DatabaseName}'...");

            string[] allfiles = Directory.GetFiles(unzippedFolder);
            string file = allfiles.FirstOrDefault();
            if (file == null)
            {
                return new(string.Empty, false);
            }

            await Task.Run(() =>
            {
                using (var source = Microsoft.SqlServer.Dac.BacPackage.Load(file))
                {
                    var services = new Microsoft.SqlServer.Dac.DacServices(@"Server=" + form.Database.DatabaseServerName + ";Database=" + form.Database.DatabaseName + ";TrustServerCertificate=True;Max Pool Size=500;Trusted_Connection=True;MultipleActiveResultSets=true");
                    services.ImportBacpac(source, form.Database.DatabaseName, new Microsoft.SqlServer.Dac.DacImportOptions());
                }
            });

            await SetStatusMessageAsync($"Successfully created database '{form.Database.DatabaseName}'.");
            return new(connectionString, true);
        }
        catch (Exception ex)
        {
            await SetStatusMessageAsync($"Failed creating database. Ex={ex}", true);
            return new(string.Empty, false);
        }
    }

    /// <summary>
    /// Deploys the four web applications one after another, in the order the constants list them.
    /// Each gets its own folder under Flow\Site[\Suffix]\Web. Every returned ApplicationInstance is
    /// appended to the instance, and uninstall later walks those to remove apps and pools.
    /// </summary>
    private async Task<FlowInstance> CreateWebApplicationsAsync(FlowInstance flowInstance, NewFlowInstanceForm form, string unzippedFolder, string databaseConnectionString, List<KeyValuePair<string, object>> appSettings)
    {
        string folder = Path.Combine(_path, "Flow", string.IsNullOrWhiteSpace(form.SiteSuffix) ? form.Site : Path.Combine(form.Site, form.SiteSuffix), "Web", Anaxes);
        ApplicationInstance applicationInstance = await _iisService.CreateFlowWebAppAsync(form.Site, Anaxes, async (msg) => { await OnMessageReceived(msg); }, Path.Combine(unzippedFolder, Anaxes), appSettings, form.ServiceUser.UserName, form.ServiceUser.EncryptedUserPassword, form.SiteSuffix, folder);
        flowInstance.Applications.Add(applicationInstance);
        folder = Path.Combine(_path, "Flow", string.IsNullOrWhiteSpace(form.SiteSuffix) ? form.Site : Path.Combine(form.Site, form.SiteSuffix), "Web", Corellia);
        applicationInstance = await _iisService.CreateFlowWebAppAsync(form.Site, Corellia, async (msg) => { await OnMessageReceived(msg); }, Path.Combine(unzippedFolder, Corellia), appSettings, form.ServiceUser.UserName, form.ServiceUser.EncryptedUserPassword, form.SiteSuffix, folder);
        flowInstance.Applications.Add(applicationInstance);
        folder = Path.Combine(_path, "Flow", string.IsNullOrWhiteSpace(form.SiteSuffix) ? form.Site : Path.Combine(form.Site, form.SiteSuffix), "Web", Designer);
        applicationInstance = await _iisService.CreateFlowWebAppAsync(form.Site, Designer, async (msg) => { await OnMessageReceived(msg); }, Path.Combine(unzippedFolder, Designer), appSettings, form.ServiceUser.UserName, form.ServiceUser.EncryptedUserPassword, form.SiteSuffix, folder);
        flowInstance.Applications.Add(applicationInstance);
        folder = Path.Combine(_path, "Flow", string.IsNullOrWhiteSpace(form.SiteSuffix) ? form.Site : Path.Combine(form.Site, form.SiteSuffix), "Web", Portal);
        applicationInstance = await _iisService.CreateFlowWebAppAsync(form.Site, Portal, async (msg) => { await OnMessageReceived(msg); }, Path.Combine(unzippedFolder, Portal), appSettings, form.ServiceUser.UserName, form.ServiceUser.EncryptedUserPassword, form.SiteSuffix, folder);
        flowInstance.Applications.Add(applicationInstance);

        return flowInstance;
    }

    /// <summary>
    /// The progress callback handed to the services; each message goes to the status log.
    /// </summary>
    private async Task OnMessageReceived(string message)
    {
        await SetStatusMessageAsync(message);
    }

    private bool CanUpgradeFlowInstance()
    {
        return _selectedFlowInstance != null && _canStartUpgrade;
    }

    /// <summary>
    /// Same as InstallFlowInstance but passes the selected instance to prefill the dialog. The same
    /// callback then runs CreateOrUpgradeFlowInstance.
    /// </summary>
    private void UpgradeFlowInstance()
    {
        _createFlowDialogContent = new CreateFlowView(_storeService, _flowInstallationInstancesService, _iisService, _flowInstances);
        _dialog = new Window();
        _dialog.Content = _createFlowDialogContent;
        _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _dialog.Title = "Upgrade Flow instance";

        _createFlowDialogContent.ViewModel.Load(_storeService, _path, async (callback) => { await OnDeployFlowInstanceCallBack(callback); }, _initialForm, _selectedFlowInstance);

        _createFlowDialogContent.ViewModel.RequestLaunchMessageDialog += CreateFlowViewModel_RequestLaunchMessageDialog; 
        _dialog.Closed += OnDeployDialog_Closed;
        _dialog.Height = 750;
        _dialog.Width = 720;
        _dialog.Owner = Application.Current.MainWindow;
        _dialog.Show();
        _canStartInstall = false;
        _canStartUnInstall = false;
        _canStartUpgrade = false;
        InstallFlowCommand.RaiseCanExecuteChanged();
        UnInstallFlowCommand.RaiseCanExecuteChanged();
        UpgradeFlowCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Without force it opens the delete dialog, which lets the user choose database and site
    /// deletion, and gates the commands as the install dialog does. With force it uninstalls at
    /// once with the given options and shows no dialog.
    /// </summary>
    public async Task UnInstallFlowInstance(bool force, FlowInstance? flowInstance, InstallOperation installOperation, bool deleteDatabase = false, bool deleteWebsite = false, string? unzipFolder = "")
    {
        if (!force)
        {
            _deleteFlowDialogContent = new DeleteFlowView(flowInstance,unzipFolder, async (callback) => { await OnDeleteFlowInstanceCallBack(callback); });
            _dialog = new Window();
            _dialog.Content = _deleteFlowDialogContent;
            _dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _dialog.Title = "Delete Flow instance";
            _dialog.Height = 300;
            _dialog.Width = 720;
            _dialog.Owner = Application.Current.MainWindow;
            _dialog.Closed += OnDeleteDialog_Closed;
            _dialog.Show();
            _canStartInstall = false;
            _canStartUnInstall = false;
            _canStartUpgrade = false;
            InstallFlowCommand.RaiseCanExecuteChanged();
            UnInstallFlowCommand.RaiseCanExecuteChanged();
            UpgradeFlowCommand.RaiseCanExecuteChanged();
        }
        else
        {
            await UnInstallFlowInstanceAsync(flowInstance,deleteDatabase , deleteWebsite , installOperation, unzipFolder);
        }
    }

    /// <summary>
    /// Runs when the delete dialog is closed; it detaches itself and re-enables the three commands.
    /// </summary>
    private void OnDeleteDialog_Closed(object? sender, EventArgs e)
    {
        _dialog.Closed -= OnDeleteDialog_Closed;
        _canStartInstall = true;
        _canStartUnInstall = true;
        _canStartUpgrade = true;
        InstallFlowCommand.RaiseCanExecuteChanged();
        UnInstallFlowCommand.RaiseCanExecuteChanged();
        UpgradeFlowCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Closes the delete dialog, re-enables the commands, and uninstalls only if the user
    /// confirmed, with the database and website choices taken from the response.
    /// </summary>
    private async Task OnDeleteFlowInstanceCallBack(RequestDeleteFlowInstanceResponse callBack)
    {
        _dialog.Close();
        _deleteFlowDialogContent = null;
        _dialog = null;

        _canStartInstall = true;
        _canStartUnInstall = true;
        _canStartUpgrade = true;
        InstallFlowCommand.RaiseCanExecuteChanged();
        UnInstallFlowCommand.RaiseCanExecuteChanged();
        UpgradeFlowCommand.RaiseCanExecuteChanged();

        if (callBack.Delete)
        {
            await UnInstallFlowInstanceAsync(callBack.FlowInstance, callBack.DeleteDatabase, callBack.DeleteWebsite, InstallOperation.Delete, callBack.UnzipFolder);
        }
    }

    /// <summary>
    /// Command entry point that always asks through the dialog for the selected instance.
    /// </summary>
    private async Task UnInstallFlowInstance()
    {
        await UnInstallFlowInstance(false, _selectedFlowInstance, InstallOperation.Delete, false, false, "");
    }

    /// <summary>
    /// Allowed only with a selection, no open dialog, and no external instance whose FlowInstance
    /// matches the selected name, ignoring case.
    /// </summary>
    private bool CanUnInstallFlowInstance()
    {
        bool running = false;
        if (_invisionFlowInstances!=null)
        {
            running = _invisionFlowInstances.Any(i => string.Equals(i.FlowInstance, SelectedFlowInstance?.Name, StringComparison.OrdinalIgnoreCase));
        }

        return _selectedFlowInstance != null && _canStartUnInstall && !running;
    }

    /// <summary>
    /// Removes an instance's IIS applications and pools, its services and its Services and Web
    /// folders. Optionally it also drops the database and the site. Errors are logged, not thrown,
    /// so callers always continue.
    /// </summary>
    public async Task UnInstallFlowInstanceAsync(FlowInstance? flowInstance, bool deleteDatabase, bool deleteWebsite, InstallOperation installOperation, string? unzipFolder = "")
    {
        var removeName = flowInstance.Name;
        // During an upgrade the caller owns the spinner and its caption, so this method leaves
        // both alone.
        if (installOperation != InstallOperation.Upgrade)
        {
            RaiseActivateSpinner(flowInstance.Name,installOperation);
        }
        try
        {
            if (deleteDatabase)
            {
                // DeleteDatabaseAsync logs its own errors, so a failed drop does not stop the rest
                // of the uninstall.
                await DeleteDatabaseAsync(flowInstance.Database.DatabaseServerName, flowInstance.Database.DatabaseName);
            }
            foreach (ApplicationInstance? application in flowInstance.Applications)
            {   
                // Each application is removed from the site before its application pool is
                // deleted.
                await Task.Run(() => _iisService.DeleteWebSiteApplication(flowInstance.SiteName, application.ApplicationName, async (msg) => { await OnMessageReceived(msg); }));
                await Task.Run(() => _iisService.DeleteApplicationPool(application.ApplicationPoolName, async (msg) => { await OnMessageReceived(msg); }));
            }

            if (deleteWebsite)
            {
                await Task.Run(() => _iisService.DeleteWebSite(flowInstance.SiteName, async (msg) => { await OnMessageReceived(msg); }));
            }
            foreach (ServiceInstance? service in flowInstance.Services)
            {
                // Upgrade only stops services so their registrations survive for
                // CreateServicesAsync to restart; other operations uninstall them.
                if (installOperation == InstallOperation.Upgrade)
                {
                    await Task.Run(()=>_servicesService.StopServiceAsync(service.ShortName));
                }
                else
                {
                    await Task.Run(()=>_servicesService.UnInstall(service.ShortName, service.Description, async (msg) => { await OnMessageReceived(msg); }));
                }
            }

            var path = string.IsNullOrWhiteSpace(flowInstance.SiteNameSuffix) ? flowInstance.SiteName : Path.Combine(flowInstance.SiteName, flowInstance.SiteNameSuffix);
            // Only the instance's own folders go: an instance without suffix shares its site
            // folder with the suffixed instances of the same site.
            await Task.Run(() => _archiveService.DeleteFolderAndFiles(Path.Combine(_path, "Flow", path, "Services")));
            await Task.Run(() => _archiveService.DeleteFolderAndFiles(Path.Combine(_path, "Flow", path, "Web")));
            await SetStatusMessageAsync($"Flow Instance '{flowInstance.Name}' successfully uninstalled!", true);

            // Upgrade keeps the registry entry, which CreateServicesAsync later updates in place.
            if (installOperation != InstallOperation.Upgrade)
            {
                FlowInstances = _flowInstallationInstancesService.Remove(flowInstance);
                FlowInstances = _flowInstances.OrderBy(f => f.Name).ToObservableCollection();
            }
        }
        catch (Exception ex)
        {
            await SetStatusMessageAsync($"Failed to uninstall Flow Instance '{removeName}'! {ex}", true);
        }
        finally
        {
            if (installOperation != InstallOperation.Upgrade)
            {
                RaiseDeactivateSpinner();
            }
        }
    }

    /// <summary>
    /// Drops a database through SMO if the server lists one whose name matches exactly, case
    /// included. A missing database is only logged, as is any failure.
    /// </summary>
    private async Task DeleteDatabaseAsync(string serverName, string databaseName)
    {
        try
        {
            await SetStatusMessageAsync($"Deleting database '{databaseName}'...", true);
            Server server = new Server(serverName);
            bool exists = false;
            foreach (Database db in server.Databases)
            {
                if (string.Equals(db.Name, databaseName))
                {
                    exists = true;
                    break;
                }
            }
            if (!exists)
            {
                await SetStatusMessageAsync($"Database '{databaseName}' not found on server.", true);
                return;
            }
            // Ends all sessions on the database first so the drop is not refused for open
            // connections.
            server.KillAllProcesses(databaseName);
            var dbToDelete = new Database(server, databaseName);
            dbToDelete.SetState(SqlSmoState.ToBeDropped);
            dbToDelete.Drop();
            await SetStatusMessageAsync($"Successfully deleted database '{databaseName}'.", true);
        }
        catch (Exception ex)
        {
            await SetStatusMessageAsync($"Failed deleting database '{databaseName}'. Ex={ex}", true);
        }
    }

    private bool CanStartFlowInstance()
    {
        return _selectedFlowInstance != null && !_isSelectedFlowInstanceStarted;
    }

    /// <summary>
    /// Starts the IIS side and then the services. The started flag follows the IIS result only, and
    /// the services are started even when IIS reports not started.
    /// </summary>
    private async Task StartFlowInstance()
    {
        try
        {
            var isIIsStarted = await _iisService.StartInstanceAsync(_selectedFlowInstance);
            // A separate ServicesService is built from _path here, apart from the injected
            // _servicesService.
            ServicesService service = new ServicesService(_path);
            await service.StartInstanceAsync(_selectedFlowInstance);
            IsSelectedFlowInstanceStarted = isIIsStarted;
            StartCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            await SetStatusMessageAsync($"Flow Instance '{_selectedFlowInstance.Name}' successfully started!", true);
        }
        catch (Exception ex)
        {
            await SetStatusMessageAsync($"Failed to start Flow Instance: {ex}", true);
        }
    }

    private bool CanStopFlowInstance()
    {
        return _selectedFlowInstance != null && _isSelectedFlowInstanceStarted;
    }

    /// <summary>
    /// Stops IIS and the services and then marks the instance stopped without checking either
    /// result.
    /// </summary>
    private async Task StopFlowInstance()
    {
        try
        {
            _iisService.StopInstance(_selectedFlowInstance);
            ServicesService service = new ServicesService(_path);
            await service.StopInstanceAsync(_selectedFlowInstance);
            
            IsSelectedFlowInstanceStarted = false;
            StartCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            await SetStatusMessageAsync($"Flow Instance '{_selectedFlowInstance.Name}' successfully stopped!", true);
        }
        catch (Exception ex)
        {
            await SetStatusMessageAsync($"Failed to stop Flow Instance: {ex}", true);
        }
    }

    /// <summary>
    /// Runs the update through the application dispatcher, so callers on any thread can log safely.
    /// With prepend each message goes on top with a "yyyy-MM-dd HH:mm:ss" timestamp, keeping the
    /// newest entry first.
    /// </summary>
    private async Task SetStatusMessageAsync(string message, bool prepend = true)
    {
        await Task.Run(() =>
        {
            Application.Current.Dispatcher.Invoke(() =>
                {
                    string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    if (prepend)
                    {
                        StatusMessage = date + " " + message + Environment.NewLine + StatusMessage;
                    }
                    else
                    {
                        StatusMessage = date + " " + message + Environment.NewLine;
                    }
                });
        });
    }
}
