/*
 * Shows a confirmation for deleting one flow instance and reports the user's answer through a
 * callback. The view builds its view model from the instance, the unzip folder and the callback.
 * The view model exposes the two delete options and a Confirm flag. Either command hands the
 * callback a response carrying those values and a Delete flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BrariNia.Models;
using Prism.Commands;

namespace BrariNia.Modules.DeleteFlow
{
    /// <summary>
    /// Interaction logic for DeleteFlowView.xaml
    /// </summary>
    public partial class DeleteFlowView : UserControl
    {

        public DeleteFlowViewModel ViewModel
        {
            // Casts DataContext on each read, so it throws if DataContext is later replaced by an
            // object of another type.
            get => (DeleteFlowViewModel)DataContext;
        }
        public DeleteFlowView(FlowInstance flowInstance, string unzipFolder, Action<RequestDeleteFlowInstanceResponse> callBack)
        {
            InitializeComponent();
            DataContext = new DeleteFlowViewModel(flowInstance, unzipFolder, callBack);
        }
    }

    public class DeleteFlowViewModel : Bindable
    {
        private Action<RequestDeleteFlowInstanceResponse> _callBack;
        private FlowInstance _instance;
        private string _unzipFolder;
        public DeleteFlowViewModel(FlowInstance instance, string unzipFolder, Action<RequestDeleteFlowInstanceResponse> callBack)
        {
            Title = "Are your sure you want to delete instance '" + instance.Name + "'?";
            // The can-execute lambda reads the field directly, so Delete stays disabled until
            // Confirm is set to true.
            this.DeleteCommand = new DelegateCommand(this.Delete, () => { return this._confirm; });
            this.CancelCommand = new DelegateCommand(this.Cancel);
            _unzipFolder = unzipFolder;
            _instance = instance;
            _callBack = callBack;
        }
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public bool DeleteDatabase { get => _deleteDatabase; set => SetProperty(ref _deleteDatabase, value); }
        public bool DeleteWebsite { get => _deleteWebsite; set => SetProperty(ref _deleteWebsite, value); }

        private bool _confirm;
        /// <summary>
        /// The command does not watch this property, so raising CanExecuteChanged is what makes
        /// bound buttons requery and enable or disable Delete.
        /// </summary>
        public bool Confirm { get => _confirm; set { SetProperty(ref _confirm, value); DeleteCommand.RaiseCanExecuteChanged(); } }

        private void Delete()
        {
            _callBack(new RequestDeleteFlowInstanceResponse()
            { Delete = true, DeleteDatabase = _deleteDatabase, DeleteWebsite = _deleteWebsite, FlowInstance = _instance, UnzipFolder = _unzipFolder });
        }
        private void Cancel()
        {
            // Cancel still carries the chosen option values, so the receiver must check Delete
            // before acting on DeleteDatabase or DeleteWebsite.
            _callBack(new RequestDeleteFlowInstanceResponse()
            { Delete = false, DeleteDatabase = _deleteDatabase, DeleteWebsite = _deleteWebsite, FlowInstance = _instance, UnzipFolder = _unzipFolder });
        }

        public DelegateCommand DeleteCommand { get; set; }
        public DelegateCommand CancelCommand { get; set; }
        private string _title;
        private bool _deleteDatabase;
        private bool _deleteWebsite;
    }
}
