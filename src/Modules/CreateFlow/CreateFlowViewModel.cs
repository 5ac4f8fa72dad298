/*
 * Drives a form that creates a new flow installation on an IIS site or upgrades an existing one,
 * and hands the result back through a callback. Load must run first: it stores the callback, reads
 * the IIS sites, and builds the shared Form either from a selected instance (upgrade) or from an
 * initial form (create). The property setters copy each selection into Form and refresh dependent
 * state. Picking a site copies protocol and host from its bindings, preferring https. A new site
 * can be made inline through IISService, after which the sites are reread and the new one is
 * selected. Create and Cancel report the operation and Form through the callback.
 */
using Microsoft.Web.Administration;
using Prism.Commands;
using BrariNia.Models;
using BrariNia.Modules.Messagebox;
using BrariNia.Modules.SelectVersionModule;
using BrariNia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace BrariNia.Modules.CreateFlow;
public sealed class CreateFlowViewModel : Bindable
{
    readonly FlowInstallationInstancesService _flowInstanceService;
    readonly IISService _iISService;
    /// <summary>
    /// Assigned by Load; Create and Cancel call it without a null check, so they need Load to have
    /// run.
    /// </summary>
    Action<(InstallOperation, NewFlowInstanceForm)> _callBack;
    public ObservableCollection<FlowInstance> FlowInstances { get; private set; }

    InstallOperation _installOperation;
    public InstallOperation InstallOperation
    {
        get => _installOperation;
        set => SetProperty(ref _installOperation, value);
    }

    string _currentVersion;
    public string CurrentVersion
    {
        get => _currentVersion;
        set => SetProperty(ref _currentVersion, value);
    }

    string _message;
    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// Starts at Current; in create mode Load overwrites it from the form's own install type.
    /// </summary>
    InstallType _selectedInstallType = InstallType.Current;
    public InstallType SelectedInstallType
    {
        get => _selectedInstallType;
        set
        {
            // Form must already exist here. LoadInstallVersions is started without awaiting, so
            // InstallVersions and SelectedInstallVersion are replaced later, when the store
            // answers, after this setter has returned.
            SetProperty(ref _selectedInstallType, value);
            Form!.InstallType = _selectedInstallType;
            LoadInstallVersions();
            CreateCommand.RaiseCanExecuteChanged();
        }
    }

    ObservableCollection<string> _installVersions;
    public ObservableCollection<string> InstallVersions
    {
        get => _installVersions;
        set => this.SetProperty(ref _installVersions, value);
    }

    string _selectedInstallVersion;
    public string SelectedInstallVersion
    {
        get => _selectedInstallVersion;
        set
        {
            this.SetProperty(ref _selectedInstallVersion, value);
            Form!.InstallVersion = _selectedInstallVersion;
        }
    }

    NewFlowInstanceForm _form;
    public NewFlowInstanceForm Form
    {
        get => _form;
        set => SetProperty(ref _form, value);
    }

    ObservableCollection<Site> _availableSites;
    public ObservableCollection<Site> AvailableSites
    {
        get => _availableSites;
        set => SetProperty(ref _availableSites, value);
    }

    Site _selectedSite;
    public Site SelectedSite
    {
        get => _selectedSite;
        set
        {
            this.SetProperty(ref _selectedSite, value);
            // Both the instance name and the site take the site name, and both become null when
            // the selection is cleared.
            this.Form!.InstanceName = value?.Name;
            this.Form!.Site = value?.Name;

            if (value != null)
            {
                // The https binding is found ignoring case, so "HTTPS" counts too.
                if (this._selectedSite.Bindings.Any(b => string.Equals(b.Protocol, "https", StringComparison.OrdinalIgnoreCase)))
                {
                    // An https binding clears the warning, and the form takes that binding's
                    // protocol and host.
                    DisplaySSLWarning = false;
                    var binding = this._selectedSite.Bindings.FirstOrDefault(b => string.Equals(b.Protocol, "https", StringComparison.OrdinalIgnoreCase));
                    Form!.Protocol = binding!.Protocol;
                    Form!.Host = binding!.Host;
                }
                else
                {
                    // While a new site is being entered, a site without https changes neither the
                    // warning nor the form's protocol and host.
                    if (!_createWebSiteEnabled)
                    {
                        DisplaySSLWarning = true;

                        // Falls back to the first binding of any protocol; a site with no bindings
                        // leaves no protocol and host.
                        var binding = this._selectedSite.Bindings.FirstOrDefault();
                        Form!.Protocol = binding?.Protocol;
                        Form!.Host = binding?.Host;
                    }
                }
            }
            else
            {
                // Clearing the selection hides the warning.
                DisplaySSLWarning = false;
            }
        }
    }

    bool _displaySSLWarning;
    public bool DisplaySSLWarning
    {
        get => _displaySSLWarning;
        set => this.SetProperty(ref _displaySSLWarning, value);
    }

    IEnumerable<string>? _allSites;
    public IEnumerable<string>? AllSites
    {
        get => _allSites;
        set => this.SetProperty(ref _allSites, value);
    }

    bool _createWebSiteEnabled;
    public bool CreateWebSiteEnabled
    {
        get => _createWebSiteEnabled;
        set
        {
            // Turning new-site mode on hides the warning. Turning it off shows the warning again
            // only if the selected site has no https binding; the form's protocol and host stay as
            // they were.
            this.SetProperty(ref _createWebSiteEnabled, value);

            if (value)
            {
                DisplaySSLWarning = false;
                return;
            }

            if (this._selectedSite != null)
            {
                if (!this._selectedSite.Bindings.Any(b => string.Equals(b.Protocol, "https", StringComparison.OrdinalIgnoreCase)))
                {
                    DisplaySSLWarning = true;
                }
            }
        }
    }

    bool _showWebSiteHostPlaceholder;
    public bool ShowWebSiteHostPlaceholder
    {
        get => _showWebSiteHostPlaceholder;
        set => this.SetProperty(ref _showWebSiteHostPlaceholder, value);
    }

    bool _showWebSiteNamePlaceholder;
    public bool ShowWebSiteNamePlaceholder
    {
        get => _showWebSiteNamePlaceholder;
        set => this.SetProperty(ref _showWebSiteNamePlaceholder, value);
    }

    /// <summary>
    /// These three start shown, unlike the web-site placeholders, which start hidden.
    /// </summary>
    bool _showAuthorityPlaceholder = true;
    public bool ShowAuthorityPlaceholder
    {
        get => _showAuthorityPlaceholder;
        set => this.SetProperty(ref _showAuthorityPlaceholder, value);
    }

    bool _showClientIdPlaceholder = true;
    public bool ShowClientIdPlaceholder
    {
        get => _showClientIdPlaceholder;
        set => this.SetProperty(ref _showClientIdPlaceholder, value);
    }

    bool _showClientSecretPlaceholder = true;
    public bool ShowClientSecretPlaceholder
    {
        get => _showClientSecretPlaceholder;
        set => this.SetProperty(ref _showClientSecretPlaceholder, value);
    }

    string? _newWebSiteHost;
    public string? NewWebSiteHost
    {
        get => _newWebSiteHost;
        set
        {
            this.SetProperty(ref _newWebSiteHost, value);
            // The placeholder shows only while the host is empty and new-site mode is on.
            ShowWebSiteHostPlaceholder = string.IsNullOrEmpty(this._newWebSiteHost) && _createWebSiteEnabled;
        }
    }

    string? _newWebSiteName;
    public string? NewWebSiteName
    {
        get => _newWebSiteName;
        set
        {
            this.SetProperty(ref _newWebSiteName, value);
            ShowWebSiteNamePlaceholder = string.IsNullOrEmpty(this._newWebSiteName) && _createWebSiteEnabled;
            this.SaveWebSiteCommand.RaiseCanExecuteChanged();
        }
    }

    string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        set => this.SetProperty(ref _errorMessage, value);
    }

    FlowInstance? _selectedFlowInstance;
    public FlowInstance? SelectedFlowInstance
    {
        get => _selectedFlowInstance;
        set => this.SetProperty(ref _selectedFlowInstance, value);
    }

    bool _createDisabled;
    public bool CreateDisabled
    {
        get => _createDisabled;
        set => this.SetProperty(ref _createDisabled, value);
    }

    string _createDisabledMessage;
    public string CreateDisabledMessage
    {
        get => _createDisabledMessage;
        set => this.SetProperty(ref _createDisabledMessage, value);
    }

    readonly StoreService _storeService;

    public event EventHandler? UpgradeModelSet;
    /// <summary>
    /// This is invoked without a null check, so a handler must be attached before Load runs, since
    /// both of Load's paths raise it.
    /// </summary>
    void RaiseUpgradeModelSet() => UpgradeModelSet!.Invoke(this, EventArgs.Empty);

    public event EventHandler<(string Title, IEnumerable<Item> Messages)>? RequestLaunchMessageDialog;
    /// <summary>
    /// The null-conditional call means a missing handler silently drops the dialog.
    /// </summary>
    void RaiseRequestLaunchMessageDialog(string title, IEnumerable<Item> messages) => RequestLaunchMessageDialog?.Invoke(this, (title, messages));

    public event EventHandler? CheckIfCreateIsDisabledRequest;
    void RaiseCheckIfCreateIsDisabledRequest() => CheckIfCreateIsDisabledRequest?.Invoke(this, EventArgs.Empty);

    public bool IllegalSiteName
    {
        // True only when the site name exactly matches one of the four reserved names, with an
        // ordinal, case-sensitive comparison, and no suffix is given. For example, "portal" with
        // an empty suffix is illegal, while "Portal", or "portal" with a suffix, is not.
        get => (string.Equals(this._form.Site, "anaxes") || string.Equals(this._form.Site, "corellia") || string.Equals(this._form.Site, "designer") || string.Equals(this._form.Site, "portal")) && string.IsNullOrWhiteSpace(this._form.SiteSuffix);
    }

    /// <summary>
    /// Each read returns a new array, so callers can change it without affecting later reads.
    /// </summary>
    public char[] InvalidSiteNameCharacters => new char[] { '\\', '/', '?', ';', ':', '@', '&', '=', '+', '$', ',', '|', '"', '<', '>' };

    public DelegateCommand CreateCommand { get; set; }
    public DelegateCommand CancelCommand { get; set; }
    public DelegateCommand CreateWebSiteCommand { get; set; }
    public DelegateCommand CancelWebSiteCommand { get; set; }
    public DelegateCommand SaveWebSiteCommand { get; set; }
    public DelegateCommand RefreshVersionsCommand { get; set; }

    /// <summary>
    /// CreateCommand is enabled by CanCreate. The others have no predicate, so they are always
    /// enabled.
    /// </summary>
    public CreateFlowViewModel(StoreService storeService, FlowInstallationInstancesService flowInstanceService, IISService iISService, ObservableCollection<FlowInstance> flowInstances)
    {
        FlowInstances = flowInstances;
        CreateCommand = new DelegateCommand(Create, CanCreate);
        CancelCommand = new DelegateCommand(Cancel);
        CreateWebSiteCommand = new DelegateCommand(CreateWebSite);
        CancelWebSiteCommand = new DelegateCommand(CancelNewWebSite);
        SaveWebSiteCommand = new DelegateCommand(SaveWebSite);
        RefreshVersionsCommand = new DelegateCommand(async () =>
        {
            await LoadInstallVersions();
        });

        _storeService = storeService;
        _flowInstanceService = flowInstanceService;
        _iISService = iISService;
    }

    /// <summary>
    /// The typed name and host are kept; only the mode and its placeholders are switched off.
    /// </summary>
    private void CancelNewWebSite()
    {
        CreateWebSiteEnabled = false;
        ShowWebSiteHostPlaceholder = false;
        ShowWebSiteNamePlaceholder = false;
    }

    /// <summary>
    /// The sites are loaded before either branch, so SelectedSite can be matched against
    /// AvailableSites below.
    /// </summary>
    internal void Load(StoreService storeService, string path, Action<(InstallOperation Operation, NewFlowInstanceForm Form)> callBack, NewFlowInstanceForm initialForm, FlowInstance? selectedFlowInstance = null)
    {
        _callBack = callBack;
        LoadSites();

        if (selectedFlowInstance != null)
        {
            InstallOperation = InstallOperation.Upgrade;

            SelectedFlowInstance = selectedFlowInstance;

            // The index of "://" splits BaseUri. Protocol takes the text before it, and Host takes
            // the text after it up to the first "/", so a port stays with the host. Only missing
            // values are filled, and the passed instance itself is changed.
            var protocolEndIndex = selectedFlowInstance.BaseUri.IndexOf("://");

            if (string.IsNullOrWhiteSpace(selectedFlowInstance.Protocol) && protocolEndIndex > -1)
            {
                selectedFlowInstance.Protocol = selectedFlowInstance.BaseUri.Substring(0, selectedFlowInstance.BaseUri.IndexOf("://"));
            }

            if (string.IsNullOrWhiteSpace(selectedFlowInstance.Host) && protocolEndIndex > -1)
            {
                selectedFlowInstance.Host = selectedFlowInstance.BaseUri.Substring(protocolEndIndex + 3).Split('/')[0];
            }

            // This path returns without setting SelectedSite or SelectedInstallType, so no version
            // list is loaded for an upgrade here.
            Form = new NewFlowInstanceForm(path, selectedFlowInstance!);
            CurrentVersion = selectedFlowInstance!.Version;

            RaiseUpgradeModelSet();
            return;
        }

        //Create
        InstallOperation = InstallOperation.Create;
        Form = initialForm != null ? initialForm! : new NewFlowInstanceForm(path);

        if(!string.IsNullOrWhiteSpace(Form.Site))
        {
            // The match is by exact name. Sites already used by an instance are not in
            // AvailableSites, so such a site is not found; the selection then becomes null, which
            // clears the form's instance name and site.
            SelectedSite = _availableSites.FirstOrDefault(s => s.Name == Form.Site);
        }

        // This must follow the Form assignment, because the setter writes into Form, starts the
        // version load and re-evaluates CreateCommand.
        SelectedInstallType = Form.InstallType;

        RaiseUpgradeModelSet();
    }

    /// <summary>
    /// Each dot-separated part is left-padded to three digits so that string order matches numeric
    /// order. For example, "1.10.2" becomes "001010002" and "1.9.15" becomes "001009015", so the
    /// descending sort lists 1.10.2 first. Parts longer than three digits are not padded. Two
    /// versions with the same padded key, such as "1.2" and "1.02", make Dictionary.Add throw,
    /// which the catch below reports.
    /// </summary>
    async Task LoadInstallVersions()
    {
        try
        {
            var versions = await _storeService.GetSystemVersionsAsync(PelrovanSystem.Flow, _selectedInstallType);

            var dic = new Dictionary<string, SystemEntity>();

            foreach (var item in versions)
            {
                var version = String.Empty;

                foreach (var s in item.version.Split('.'))
                {
                    version += s.PadLeft(3, '0');
                }

                dic.Add(version, item);
            }

            versions = dic.OrderByDescending(v => v.Key)
                .Select(v => v.Value)
                .ToList();

            InstallVersions = versions.Select(s => s.blobName).ToObservableCollection();
            // The first entry is the newest version, and an empty list selects null.
            SelectedInstallVersion = _installVersions.FirstOrDefault()!;
        }
        catch (Exception ex)
        {
            // Any failure keeps the previous list and selection.
            MessageBoxView.Show("Failed loading versions from store. Ex=" + ex.Message);
        }
    }

    void Refresh()
    {
        LoadSites();
    }

    void LoadSites()
    {
        // Sites whose name equals an existing instance's name are left out of AvailableSites, but
        // AllSites still lists every site.
        var existingInstances = _flowInstanceService.Load();

        var webSites = new ServerManager().Sites;

        AvailableSites = webSites.Where(s => !existingInstances.Any(fi => fi.Name == s.Name)).OrderBy(s => s.Name).ToObservableCollection();
        AllSites = webSites.Select(s => s.Name).OrderBy(s => s);
    }

    void CreateWebSite()
    {
        // The mode is switched on first, so the two empty assignments below see it and show both
        // placeholders.
        CreateWebSiteEnabled = true;
        NewWebSiteName = string.Empty;
        NewWebSiteHost = string.Empty;
    }

    void SaveWebSite()
    {
        try
        {
            // A name or host that is still null is passed as it stands.
            _iISService.CreateOrGetWebSite(_newWebSiteName!, _newWebSiteHost!);

            // The sites are reread so the new site can be found, and the mode is switched off
            // before selecting, because the SelectedSite setter fills protocol and host only when
            // new-site mode is off.
            Refresh();

            CreateWebSiteEnabled = false;

            // If an existing instance already uses this name, the site is filtered out and nothing
            // is selected.
            var newWebSite = AvailableSites!.FirstOrDefault(ws => ws.Name == _newWebSiteName);

            if (newWebSite == null)
            {
                return;
            }

            Form!.InstanceName = newWebSite.Name;
            SelectedSite = newWebSite;
            RaiseCheckIfCreateIsDisabledRequest();
        }
        catch (Exception ex)
        {
            // If the failure came before the mode was switched off, the new-site entry stays open.
            RaiseRequestLaunchMessageDialog("Failure", new List<Item>() { new Item("Failure", $"Failed creating web site. {ex.Message}") });
        }
    }

    /// <summary>
    /// Any missing prerequisite disables Create. An upgrade needs only the prerequisites, while a
    /// create also needs the subscription fields.
    /// </summary>
    bool CanCreate()
    {
        // The command asks as soon as the view binds it, before Load has set a form.
        if (_form == null) return false;

        // All four subscription fields must be non-blank.
        var isSubscriptionIdValid = !string.IsNullOrWhiteSpace(_form.SubscriptionId) &&
            !string.IsNullOrWhiteSpace(_form.SubscriptionOID)
            && !string.IsNullOrWhiteSpace(_form.SubscriptionName) &&
            !string.IsNullOrWhiteSpace(_form.SubscriptionEmail);

        // Any missing prerequisite disables Create. An upgrade needs the prerequisites alone; a
        // create also needs the subscription fields.
        return !(string.IsNullOrEmpty(_form!.InstanceName) ||
            !_form.ServiceUser.IsInitialized() ||
            !_form.Database.IsInitialized() ||
            !_form.Authorization.IsInitialized() ||
            !_form.ServiceBus.IsInitialized()
            || string.IsNullOrEmpty(this._form.InstallVersion)
            || this._createDisabled
            || this.IllegalSiteName)
            && (this.InstallOperation != InstallOperation.Create || isSubscriptionIdValid);
    }

    void Create()
    {
        // The callback receives the current operation, so the same command serves both Create and
        // Upgrade.
        _callBack((_installOperation, _form));
    }

    void Cancel()
    {
        this._callBack((InstallOperation.Cancel, this._form));
    }

    internal void SetWebSiteErrorMessage(ReadOnlyCollection<ValidationError> validationErrors)
    {
        // Only the first error is shown. An empty collection leaves ErrorMessage unchanged.
        var firstValidationError = validationErrors.FirstOrDefault();

        if (firstValidationError is not null)
        {
            ErrorMessage = firstValidationError.ErrorContent?.ToString();
        }
    }

    internal void ClearWebSiteErrorMessage()
    {
        this.ErrorMessage = null;
    }
}
