/*
 * Backs the main window. It holds the bindable state for product and version selection, the
 * selected instance and its details, theme, software updates and site choice. Each button command
 * is turned into a plain event that the window's code handles, so the view model does no
 * installing itself. Setters cascade: picking a product clears the downloaded installation, which
 * decides which install panel shows. Picking an instance serializes its details, reads its
 * installed version from disk and re-evaluates the commands that need a selection.
 */
using Newtonsoft.Json;
using Prism.Commands;
using BrariNia.Models;
using BrariNia.Services;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Media;

namespace BrariNia.ViewModels
{
    /// <summary>
    /// Change notification comes from Bindable.SetProperty. Several setters below run side effects
    /// after it even when the value did not change.
    /// </summary>
    public class MainViewModel : Bindable
    {
        private string _applicationTitle = "FenraVik";
        private SpinnerAppleViewModel _progressSpinner;
        private SpinnerAppleViewModel _spinnerViewModel;
        private SpinnerAppleViewModel _invisionInstanceSpinner;
        private ObservableCollection<string> _productsToInstall;
        private string _selectedProductToInstall;
        
        private ObservableCollection<string> _productVersionsToInstall;
        private string _selectedProductVersionToInstall;
        /// <summary>
        /// Path or name of the fetched installer; its blankness controls both install panels.
        /// </summary>
        private string _downloadedInstallation;
        private bool _showInVisionInstall;
        private bool _showInFrontInstall;
        private bool _showOffline;
        private bool _enableInVisionInstall;
        /// <summary>
        /// Validation starts enabled, while installing starts disabled until something enables it.
        /// </summary>
        private bool _enableInVisionValidate = true;
        private bool _operationStarted;

        private string _selectedInVisionInstanceVersion;
        private string _selectedInVisionInstanceFlowInstance;
        /// <summary>
        /// Null means no instance is selected, which disables the uninstall, both upgrade and the
        /// save commands.
        /// </summary>
        private InvisionMetaData _selectedInvisionInstance;
        private Datastore _dataStore;
        private string _selectedInvisionInstanceDetails;
        
        private Theme _currentTheme;
        /// <summary>
        /// Before any update check runs, the software counts as up to date and the check as
        /// successful, so no warning shows.
        /// </summary>
        private bool _softwareHasUpdates = false;
        private bool _softwareCheckSuccess = true;
        private bool _showSoftwareUpdateNotification = false;
        private string _softwareUpdateNotificationMessage;
        private string _downloadLatestUri;
        private string _softwareFile;

        private ObservableCollection<Microsoft.Web.Administration.Site> _availableSites;
        private Microsoft.Web.Administration.Site _selectedSite;
        private string _scope;

        public string ApplicationTitle
        {
            get => _applicationTitle;
            set => SetProperty(ref _applicationTitle, value);
        }

        public SpinnerAppleViewModel ProgressSpinner
        {
            get => _progressSpinner;
            set => SetProperty(ref _progressSpinner, value);
        }

        public SpinnerAppleViewModel SpinnerViewModel
        {
            get => _spinnerViewModel;
            set => SetProperty(ref _spinnerViewModel, value);
        }

        public SpinnerAppleViewModel InvisionInstanceSpinner
        {
            get => _invisionInstanceSpinner;
            set => SetProperty(ref _invisionInstanceSpinner, value);
        }

        public ObservableCollection<string> ProductsToInstall
        {
            get => _productsToInstall;
            set => SetProperty(ref _productsToInstall, value);
        }

        public string SelectedProductToInstall
        {
            get => _selectedProductToInstall;
            set
            {
                // SelectedProductChanged fires on every assignment, even a repeated value. It
                // fires before the download is cleared, so handlers still see the old
                // DownloadedInstallation.
                SetProperty(ref _selectedProductToInstall, value);
                RaiseSelectedProductChanged(_selectedProductToInstall);
                // Clearing the download hides both install panels until a new download is set for
                // this product.
                DownloadedInstallation = string.Empty;
            }
        }

        public ObservableCollection<string> ProductVersionsToInstall
        {
            get => _productVersionsToInstall;
            set => SetProperty(ref _productVersionsToInstall, value);
        }

        public string SelectedProductVersionToInstall
        {
            get => _selectedProductVersionToInstall;
            set => SetProperty(ref _selectedProductVersionToInstall, value);
        }

        public string DownloadedInstallation
        {
            get => _downloadedInstallation;
            set
            {
                SetProperty(ref _downloadedInstallation, value);
                // Each panel shows only when a download is set and the selected product equals
                // that panel's product string exactly. With a blank download, or any other product
                // name, both stay hidden.
                if (!string.IsNullOrWhiteSpace(_downloadedInstallation))
                {
                    ShowInVisionInstall = _selectedProductToInstall == "InVision";
                    ShowInFrontInstall = _selectedProductToInstall == "InFront";
                }
                else
                {
                    ShowInVisionInstall = false;
                    ShowInFrontInstall = false;
                }
            }
        }

        public bool ShowInVisionInstall
        {
            get => _showInVisionInstall;
            set => SetProperty(ref _showInVisionInstall, value);
        }

        public bool ShowInFrontInstall
        {
            get => _showInFrontInstall;
            set => SetProperty(ref _showInFrontInstall, value);
        }

        public bool ShowOffline
        {
            get => _showOffline;
            set => SetProperty(ref _showOffline, value);
        }

        public bool EnableInVisionInstall
        {
            get => _enableInVisionInstall;
            set => SetProperty(ref _enableInVisionInstall, value);
        }

        public bool EnableInVisionValidate
        {
            get => _enableInVisionValidate;
            set => SetProperty(ref _enableInVisionValidate, value);
        }

        public bool OperationStarted
        {
            get => _operationStarted;
            set => SetProperty(ref _operationStarted, value);
        }
       
        public string SelectedInVisionInstanceVersion
        {
            get => _selectedInVisionInstanceVersion;
            set => SetProperty(ref _selectedInVisionInstanceVersion, value);
        }

        public string SelectedInVisionInstanceFlowInstance
        {
            get => _selectedInVisionInstanceFlowInstance;
            set => SetProperty(ref _selectedInVisionInstanceFlowInstance, value);
        }

        public InvisionMetaData SelectedInVisionInstance
        {
            get => _selectedInvisionInstance;
            set
            {
                SetProperty(ref _selectedInvisionInstance, value);
                // The details pane shows the instance as indented JSON; clearing the selection
                // empties it.
                SelectedInVisionInstanceDetails = _selectedInvisionInstance != null
                    ? System.Text.Json.JsonSerializer.Serialize(_selectedInvisionInstance, new JsonSerializerOptions() { WriteIndented = true})
                    : string.Empty;
                // The flow instance is shown only when the instance has a non-blank tenant id. A
                // missing Flow, a blank id or no selection all clear it.
                if (!string.IsNullOrWhiteSpace(_selectedInvisionInstance?.Flow?.TenantId))
                {
                    SelectedInVisionInstanceFlowInstance = _selectedInvisionInstance.Flow.Instance;
                }
                else
                {
                    SelectedInVisionInstanceFlowInstance = null;
                }
                // Reading the version dereferences the instance's General path, so it is only
                // attempted for a non-null selection.
                if (_selectedInvisionInstance != null)
                {
                    SetSelectedInvisionInstanceVersion();
                }
                else
                {
                    SelectedInVisionInstanceVersion = null;
                }

                // These commands decide CanExecute from the selection, so they are told to
                // re-query; without this their buttons keep their previous enabled state.
                InvisionInstanceSaveCommand.RaiseCanExecuteChanged();
                UnInstallInvisionCommand.RaiseCanExecuteChanged();
                InstanceUpgradeCommand.RaiseCanExecuteChanged();
                InstanceBetaUpgradeCommand.RaiseCanExecuteChanged();
            }
        }

        public Datastore DataStore
        {
            get => _dataStore;
            set
            {
                SetProperty(ref _dataStore, value);
                // Refreshes the details text only when the selected instance still exists in the
                // new store by its instance name, from the matching entry of the new store.
                var selected = _dataStore?.InVision.Instances.FirstOrDefault(i => i.instance == _selectedInvisionInstance?.instance);
                if (selected != null)
                {
                    SelectedInVisionInstanceDetails = System.Text.Json.JsonSerializer.Serialize(selected, new JsonSerializerOptions() { WriteIndented = true });
                }
            }
        }

        public string SelectedInVisionInstanceDetails
        {
            get => _selectedInvisionInstanceDetails;
            set => SetProperty(ref _selectedInvisionInstanceDetails, value);

        }

        public Theme CurrentTheme
        {
            get => _currentTheme;
            set
            {
                // The session theme is written only when SetProperty reports an actual change.
                if (SetProperty(ref _currentTheme, value))
                {
                    Session.Theme = value;
                }
            }
        }

        public bool SoftwareHasUpdates
        {
            get => _softwareHasUpdates;
            set => SetProperty(ref _softwareHasUpdates, value);
        }

        public bool SoftwareCheckSuccess
        {
            get => _softwareCheckSuccess;
            set => SetProperty(ref _softwareCheckSuccess, value);
        }

        public bool ShowSoftwareUpdateNotification
        {
            get => _showSoftwareUpdateNotification;
            set => SetProperty(ref _showSoftwareUpdateNotification, value);
        }

        public string SoftwareUpdateNotificationMessage
        {
            get => _softwareUpdateNotificationMessage;
            set => SetProperty(ref _softwareUpdateNotificationMessage, value);
        }
        public string DownloadLatestUri
        {
            get => _downloadLatestUri;
            set => SetProperty(ref _downloadLatestUri, value);
        }

        public ObservableCollection<Microsoft.Web.Administration.Site> AvailableSites
        {
            get => _availableSites;
            set => SetProperty(ref _availableSites, value);
        }

        public Microsoft.Web.Administration.Site SelectedSite
        {
            get => _selectedSite;
            set
            {
                SetProperty(ref _selectedSite, value);
                // Raised on every assignment, including the same site again or null.
                RaiseSelectedSiteChanged();
            }
        }

        public string Scope
        {
            get => _scope;
            set => SetProperty(ref _scope, value);
        }
        
        /// <summary>
        /// Plain auto-property: assigning it raises no change notification from here.
        /// </summary>
        public string SoftwareLatestVersion { get; set; }
        public string SoftwareFile
        {
            get => _softwareFile;
            set => SetProperty(ref _softwareFile, value);
        }

        public DelegateCommand ValidateInvisionInstallCommand { get; set; }
        public DelegateCommand InstallInvisionCommand { get; set; }
        public DelegateCommand ToggleCommand { get; set; }
        public DelegateCommand DownloadAndInstallCommand { get; set; }
        public DelegateCommand InvisionInstallStatusClearCommand { get; set; }
        public DelegateCommand UnInstallInvisionCommand { get; set; }
        public DelegateCommand OutputStatusClearCommand { get; set; }
        public DelegateCommand ConnectFlowToInvisionCommand { get; set; }
        public DelegateCommand CancelDownloadCommand { get; set; }
        
        public DelegateCommand UpdateSoftwareCommand { get; set; }

        public DelegateCommand CancelSoftwareUpdateCommand { get; set; }

        public DelegateCommand InstanceUpgradeCommand { get; set; }
        public DelegateCommand InstanceBetaUpgradeCommand { get; set; }

        public DelegateCommand CancelLaunchCommand { get; set; }
        public DelegateCommand LaunchCommand { get; set; }
        public DelegateCommand InvisionInstanceSaveCommand { get; set; }

        /// <summary>
        /// Creates three spinners sharing the brush, fills the fixed product and version lists and
        /// picks their first entries, then wires every command to its raise method.
        /// </summary>
        public MainViewModel(SolidColorBrush color)
        {
            SpinnerViewModel = new SpinnerAppleViewModel(2, color);
            InvisionInstanceSpinner = new SpinnerAppleViewModel(1, color);
            ProgressSpinner = new SpinnerAppleViewModel(0.75, color);
            
            ProductsToInstall = new ObservableCollection<string>
            {
                "InVision",
                "InFront"
            };
            // Set through the property, so the change event and the download reset run here too.
            // No handler can be attached yet, and the null-conditional raise makes the event a
            // no-op.
            this.SelectedProductToInstall = "InVision";
            ProductVersionsToInstall = new ObservableCollection<string>
            {
                "Latest",
                "Beta",
                "Older"
            };
            this.SelectedProductVersionToInstall = "Latest";

            ValidateInvisionInstallCommand = new DelegateCommand(RaiseValidateInvisionInstall);
            InstallInvisionCommand = new DelegateCommand(RaiseInstallInvision);
            DownloadAndInstallCommand = new DelegateCommand(RaiseDownloadAndInstall);
            InvisionInstallStatusClearCommand = new DelegateCommand(RaiseInvisionInstallStatusClear);
            // Uninstall, both upgrades and save are enabled only while an instance is selected;
            // every other command is always executable.
            UnInstallInvisionCommand = new DelegateCommand(RaiseUnInstallInvision, CanRaiseUnInstallInvision);
            OutputStatusClearCommand = new DelegateCommand(RaiseOutputStatusClear);
            ConnectFlowToInvisionCommand = new DelegateCommand(RaiseConnectFlowToInvision);
            CancelDownloadCommand = new DelegateCommand(RaiseRequestCancelDownload);
            UpdateSoftwareCommand = new DelegateCommand(RaiseUpdateSoftware);
            CancelSoftwareUpdateCommand = new DelegateCommand(RaiseCancelSoftwareUpdate);
            InstanceUpgradeCommand = new DelegateCommand(RaiseInstanceUpgrade, CanRaiseInstanceUpgrade);
            InstanceBetaUpgradeCommand = new DelegateCommand(RaiseInstanceBetaUpgrade, CanRaiseInstanceBetaUpgrade);
            CancelLaunchCommand = new DelegateCommand(RaiseCancelLaunch);
            LaunchCommand = new DelegateCommand(RaiseLaunch);
            // The save command is created last, and it uses the same selection test as the
            // uninstall and upgrade commands.
            InvisionInstanceSaveCommand = new DelegateCommand(RaiseInvisionInstanceSave, () => _selectedInvisionInstance != null);
        }

        /// <summary>
        /// Recolors all three spinners with the given brush so they stay consistent with each
        /// other.
        /// </summary>
        public void UpdateForegroundColor(SolidColorBrush color)
        {
            SpinnerViewModel.UpdateFillColor(color);
            InvisionInstanceSpinner.UpdateFillColor(color);
            ProgressSpinner.UpdateFillColor(color);
        }
        public void SetSelectedInvisionInstanceVersion()
        {
            Version instanceVersion = new Version("2.7.0.0");
            var corePathName = Path.Combine(_selectedInvisionInstance.General.path,"InVision",_selectedInvisionInstance.instance,"Client","Pelrovan.Invision.Server.Core.dll");
            if (File.Exists(corePathName))
            {
                var pattern = @"^(\d+\.)(\d+\.)(\d+\.)(\d+)";
                Match m = Regex.Match(System.Diagnostics.FileVersionInfo.GetVersionInfo(corePathName).ProductVersion, pattern);
                if (m.Success)
                {
                    instanceVersion = new Version(m.Value);
                }
            }
            SelectedInVisionInstanceVersion = instanceVersion.ToString();
        }

        /// <summary>
        /// Same lookup and fallback as SetSelectedInvisionInstanceVersion, but for any given
        /// instance and returned as text instead of stored. The instance and its General must not
        /// be null.
        /// </summary>
        public string GetVersionInfo(InvisionMetaData instance)
        {
            Version instanceVersion = new Version("2.7.0.0");
            var corePathName = Path.Combine(instance.General.path, "InVision", instance.instance, "Client", "Pelrovan.Invision.Server.Core.dll");
            if (File.Exists(corePathName))
            {
                var pattern = @"^(\d+\.)(\d+\.)(\d+\.)(\d+)";
                Match m = Regex.Match(System.Diagnostics.FileVersionInfo.GetVersionInfo(corePathName).ProductVersion, pattern);
                if (m.Success)
                {
                    instanceVersion = new Version(m.Value);
                }
            }
            return instanceVersion.ToString();
        }

        /// <summary>
        /// Each raise method forwards its command to a public event. With no subscriber, ?.Invoke
        /// does nothing, so a click has no effect until the window attaches a handler.
        /// </summary>
        public event EventHandler ValidateInvisionInstallRequested;
        private void RaiseValidateInvisionInstall()
        {
            ValidateInvisionInstallRequested?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler InstallInvisionRequested;
        private void RaiseInstallInvision()
        {
            InstallInvisionRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Carries the current product and version choice, for example the first product with
        /// "Latest", so handlers need not read the properties.
        /// </summary>
        public event EventHandler<(string, string)> DownloadAndInstall;
        private void RaiseDownloadAndInstall() 
        {
            DownloadAndInstall?.Invoke(this, (_selectedProductToInstall, _selectedProductVersionToInstall));
        }

        public event EventHandler InvisionInstallStatusClear;
        private void RaiseInvisionInstallStatusClear()
        {
            InvisionInstallStatusClear?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Its command is only enabled with an instance selected, so handlers can rely on
        /// SelectedInVisionInstance.
        /// </summary>
        public event EventHandler UnInstallInvisionRequested;
        private void RaiseUnInstallInvision()
        {
            UnInstallInvisionRequested?.Invoke(this, EventArgs.Empty);
        }
        private bool CanRaiseUnInstallInvision()
        {
            return _selectedInvisionInstance != null;
        }

        /// <summary>
        /// Raised from the SelectedProductToInstall setter rather than a command, with the newly
        /// assigned product as the argument.
        /// </summary>
        public event EventHandler<string> SelectedProductChanged;
        private void RaiseSelectedProductChanged(string product)
        {
            SelectedProductChanged?.Invoke(this, product);
        }

        public event EventHandler OutputStatusClear;
        private void RaiseOutputStatusClear()
        {
            OutputStatusClear?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ConnectFlowToInvision;
        private void RaiseConnectFlowToInvision()
        {
            ConnectFlowToInvision?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Only signals the request; stopping the download is up to the subscriber.
        /// </summary>
        public event EventHandler RequestCancelDownload;
        private void RaiseRequestCancelDownload()
        {
            RequestCancelDownload?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler UpdateSoftware;
        private void RaiseUpdateSoftware()
        {
            UpdateSoftware?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler CancelSoftwareUpdate;
        private void RaiseCancelSoftwareUpdate()
        {
            CancelSoftwareUpdate?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both upgrade events carry no arguments. Handlers read the selected instance, which the
        /// commands require to be set.
        /// </summary>
        public event EventHandler InstanceUpgrade;
        private void RaiseInstanceUpgrade()
        {
            InstanceUpgrade?.Invoke(this, EventArgs.Empty);
        }
        private bool CanRaiseInstanceUpgrade()
        {
            return _selectedInvisionInstance != null;
        }
        public event EventHandler InstanceBetaUpgrade;
        private void RaiseInstanceBetaUpgrade()
        {
            InstanceBetaUpgrade?.Invoke(this, EventArgs.Empty);
        }
        private bool CanRaiseInstanceBetaUpgrade()
        {
            return _selectedInvisionInstance != null;
        }

        /// <summary>
        /// Cancel and launch are separate events, so a handler can tell the two buttons apart.
        /// </summary>
        public event EventHandler CancelLaunch;
        private void RaiseCancelLaunch()
        {
            CancelLaunch?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Launch;
        private void RaiseLaunch()
        {
            Launch?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised by the SelectedSite setter, not by a command.
        /// </summary>
        public event EventHandler SelectedSiteChanged;
        private void RaiseSelectedSiteChanged()
        {
            SelectedSiteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends the selected instance's name and the current details text. That text can be edited
        /// through its bound property, so it may differ from the serialized instance. The command
        /// is enabled only with a selection, keeping _selectedInvisionInstance non-null when it is
        /// clicked.
        /// </summary>
        public event EventHandler<(string, string)> InvisionInstanceSave;
        private void RaiseInvisionInstanceSave()
        {
            InvisionInstanceSave?.Invoke(this, (_selectedInvisionInstance.instance, _selectedInvisionInstanceDetails));
        }
    }

}
