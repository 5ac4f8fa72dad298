/*
 * A dialog view model that lets the user pick one of the Flow instances the InVision view model
 * already holds, plus a tenant. It reports the choice through the callback given to Load. Load
 * must run before either command executes, since both commands call the stored callback. Changing
 * the selection or the tenant re-evaluates whether Connect is enabled.
 */
using BrariNia.Models;
using Prism.Commands;
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace BrariNia.Modules.ConnectFlow
{
    /// <summary>
    /// Picks the Flow instance and tenant that an InVision instance connects to.
    /// </summary>
    public partial class ConnectFlowView : UserControl
    {
        /// <summary>
        /// Casts DataContext, so it is only valid while the view model set in the constructor stays
        /// in place.
        /// </summary>
        public ConnectFlowViewModel ViewModel => (ConnectFlowViewModel)DataContext;

        public ConnectFlowView(InvisionViewModel invisionViewModel)
        {
            InitializeComponent();
            // Shares the InVision view model's collection itself, so instances added there appear
            // in this list.
            DataContext = new ConnectFlowViewModel(invisionViewModel.FlowInstances);
        }
    }

    public class ConnectFlowViewModel : Bindable
    {
        private Action<(bool completed, FlowInstance flowInstance, string tenantId)> _callBack;
        private FlowInstance _selectedFlowInstance;
        private string _tenantId;
        private bool _useDefaultTenantId;

        public ConnectFlowViewModel(ObservableCollection<FlowInstance> flowInstances)
        {
            FlowInstances = flowInstances;
            // Connect needs an instance and a tenant.
            ConnectCommand = new DelegateCommand(() => _callBack((true, _selectedFlowInstance, _tenantId)), () => _selectedFlowInstance != null && !string.IsNullOrWhiteSpace(_tenantId));
            CancelCommand = new DelegateCommand(() => _callBack((false, null, null)));
        }

        public ObservableCollection<FlowInstance> FlowInstances { get; }
        public DelegateCommand ConnectCommand { get; }
        public DelegateCommand CancelCommand { get; }

        public FlowInstance SelectedFlowInstance
        {
            get => _selectedFlowInstance;
            set
            {
                SetProperty(ref _selectedFlowInstance, value);
                // With the default on, each new selection replaces the tenant; clearing the
                // selection sets the tenant to null, which disables Connect.
                if (_useDefaultTenantId)
                {
                    TenantId = value?.DefaultTenantId;
                }
                ConnectCommand.RaiseCanExecuteChanged();
            }
        }

        public string TenantId
        {
            get => _tenantId;
            set
            {
                SetProperty(ref _tenantId, value);
                ConnectCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// On, the tenant is the selected instance's default tenant.
        /// </summary>
        public bool UseDefaultTenantId
        {
            get => _useDefaultTenantId;
            set
            {
                SetProperty(ref _useDefaultTenantId, value);
                // Turning the default off leaves the current tenant as it is.
                if (value)
                {
                    TenantId = _selectedFlowInstance?.DefaultTenantId;
                }
            }
        }

        public void Load(Action<(bool completed, FlowInstance flowInstance, string tenantId)> callBack)
        {
            _callBack = callBack;
        }
    }
}
