/*
 * Keeps a create-instance form's enabled state in step with user input. The constructor builds the
 * view model, then wires each input control so every edit reruns the duplicate and illegal-name
 * check and asks CreateCommand to requery whether it can run. Password boxes are not bound, so
 * their handlers copy each password into the form as an encrypted string. The view model's
 * UpgradeModelSet event pushes stored encrypted passwords back into the boxes, and the shared
 * _initializing flag keeps that push from being treated as user input.
 */
using BrariNia.Models;
using BrariNia.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrariNia.Modules.CreateFlow
{
    public partial class CreateFlowView : UserControl
    {
        /// <summary>
        /// True only while ViewModel_UpgradeModelSet writes into the password boxes; the password
        /// handlers return early while it is set.
        /// </summary>
        private bool _initializing;

        /// <summary>
        /// Valid only after the constructor assigns DataContext; the cast throws if DataContext is
        /// later replaced with another type.
        /// </summary>
        public CreateFlowViewModel ViewModel => (CreateFlowViewModel)DataContext;

        public CreateFlowView(StoreService storeService, FlowInstallationInstancesService flowInstanceService, IISService iISService, ObservableCollection<FlowInstance> flowInstances)
        {
            InitializeComponent();
            DataContext = new CreateFlowViewModel(storeService, flowInstanceService, iISService, flowInstances);

            // Subscribed after DataContext is set, since the ViewModel property reads it.
            ViewModel.CheckIfCreateIsDisabledRequest += ViewModel_CheckIfCreateIsDisabledRequest;
            ViewModel.UpgradeModelSet += ViewModel_UpgradeModelSet;

            WebSiteNameText.TextChanged += WebSiteNameText_TextChanged;
            WebSites.SelectionChanged += InputChanged;
            Versions.SelectionChanged += InputChanged;
            // PasswordBox offers no bindable Password, so these two boxes get dedicated handlers
            // that store the value themselves.
            ServiceUserPassword.PasswordChanged += ServiceUserPassword_PasswordChanged;
            ServiceUser.TextChanged += InputChanged;
            DatabaseUserPassword.PasswordChanged += DatabaseUserPassword_PasswordChanged;
            DatabaseUser.TextChanged += InputChanged;
            DatabaseServerName.TextChanged += InputChanged;
            DatabaseName.TextChanged += InputChanged;
            Authority.TextChanged += AuthorityChanged;
            ClientId.TextChanged += ClientIdChanged;
            ClientSecret.TextChanged += ClientSecretChanged;
            Suffix.TextChanged += InputChanged;
            ServicebusBroadcastTopic.TextChanged += InputChanged;
            ServicebusExecutionQueue.TextChanged += InputChanged;
            SubscriptionId.TextChanged += InputChanged;
            SubscriptionName.TextChanged += InputChanged;
            SubscriptionOID.TextChanged += InputChanged;
        }

        private void ViewModel_CheckIfCreateIsDisabledRequest(object sender, EventArgs e)
        {
            CheckIfCreateIsDisabled();
        }

        /// <summary>
        /// Shared by the inputs whose changes need only the recheck and the command requery.
        /// </summary>
        private void InputChanged(object sender, EventArgs e)
        {
            CheckIfCreateIsDisabled();
            ViewModel.CreateCommand.RaiseCanExecuteChanged();
        }

        private void CheckIfCreateIsDisabled()
        {
            // Builds the name the new instance would get: site "Default" with suffix "test" gives
            // "Default.test", and an empty suffix gives just "Default".
            var currentInstanceName = ViewModel.SelectedSite?.Name + (string.IsNullOrEmpty(ViewModel.Form.SiteSuffix) ? String.Empty : "." + ViewModel.Form.SiteSuffix);

            // Disabled when an existing instance has exactly that name (ordinal, case-sensitive
            // ==) or the view model reports an illegal site name.
            ViewModel.CreateDisabled = ViewModel.FlowInstances.Any(i => i.Name == currentInstanceName) || ViewModel.IllegalSiteName;
            // The message is set even when creation is enabled; when both conditions hold, the
            // illegal-name text wins over the duplicate text.
            if (ViewModel.IllegalSiteName)
            {
                ViewModel.CreateDisabledMessage = "Illegal site name";
            }
            else
            {
                ViewModel.CreateDisabledMessage = "Instance already exists";
            }
        }

        private void ViewModel_UpgradeModelSet(object sender, EventArgs e)
        {
            // Setting Password raises PasswordChanged, so the flag stops those handlers from
            // re-encrypting the just-loaded value and rerunning the checks.
            _initializing = true;
            ServiceUserPassword.Password = DalvaRen.EncryptPassword.ToInsecureString(DalvaRen.EncryptPassword.DecryptString(ViewModel.Form.ServiceUser.EncryptedUserPassword));
            DatabaseUserPassword.Password = DalvaRen.EncryptPassword.ToInsecureString(DalvaRen.EncryptPassword.DecryptString(ViewModel.Form.DatabaseUser.EncryptedUserPassword));
            _initializing = false;
        }

        private void ClientSecretChanged(object sender, TextChangedEventArgs e)
        {
            CheckIfCreateIsDisabled();
            // The placeholder shows only while the box is empty.
            ViewModel.ShowClientSecretPlaceholder = ClientSecret.Text.Length <= 0;
            ViewModel.CreateCommand.RaiseCanExecuteChanged();
        }
        private void ClientIdChanged(object sender, TextChangedEventArgs e)
        {
            CheckIfCreateIsDisabled();
            ViewModel.ShowClientIdPlaceholder = ClientId.Text.Length <= 0;
            ViewModel.CreateCommand.RaiseCanExecuteChanged();
        }
        private void AuthorityChanged(object sender, TextChangedEventArgs e)
        {
            CheckIfCreateIsDisabled();
            ViewModel.ShowAuthorityPlaceholder = Authority.Text.Length <= 0;
            ViewModel.CreateCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Forwards the website name's binding validation errors to the view model, or clears its
        /// message when there are none.
        /// </summary>
        private void WebSiteNameText_TextChanged(object sender, TextChangedEventArgs e)
        {
            var bindingExpression = BindingOperations.GetBindingExpressionBase(WebSiteNameText, TextBox.TextProperty);
            if (bindingExpression.ValidationErrors != null && bindingExpression != null)
            {
                ViewModel.SetWebSiteErrorMessage(bindingExpression.ValidationErrors);
            }
            else
            {
                ViewModel.ClearWebSiteErrorMessage();
            }
        }

        private void ServiceUserPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_initializing)
            {
                return;
            }
            CheckIfCreateIsDisabled();
            // Set before RaiseCanExecuteChanged, so a requery raised there sees the new value; the
            // encrypted password is written only afterwards.
            ViewModel.Form.ServiceUser.PasswordNotEmpty = ServiceUserPassword.Password.Length > 0;
            ViewModel.CreateCommand.RaiseCanExecuteChanged();
            // The plain text is turned into a SecureString and kept on the form only in encrypted
            // form.
            ViewModel.Form.ServiceUser.EncryptedUserPassword = DalvaRen.EncryptPassword.EncryptString(DalvaRen.EncryptPassword.ToSecureString(ServiceUserPassword.Password));
        }

        private void DatabaseUserPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_initializing)
            {
                return;
            }
            CheckIfCreateIsDisabled();
            ViewModel.Form.DatabaseUser.PasswordNotEmpty = DatabaseUserPassword.Password.Length > 0;
            ViewModel.CreateCommand.RaiseCanExecuteChanged();
            ViewModel.Form.DatabaseUser.EncryptedUserPassword = DalvaRen.EncryptPassword.EncryptString(DalvaRen.EncryptPassword.ToSecureString(DatabaseUserPassword.Password));
        }
    }
}
