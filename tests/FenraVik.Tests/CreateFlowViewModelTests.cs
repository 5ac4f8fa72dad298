/*
 * Tests when CreateFlowViewModel enables CreateCommand and what choosing an IIS site does to its
 * form. For Create, the form must be complete and also carry four subscription fields; for
 * Upgrade, the complete form suffices, but the site name "portal" disables it. Picking a site
 * bound with upper-case HTTPS copies its protocol and host into the form without an SSL warning.
 * The view model gets a store address on localhost port 1, a new GUID-named instances file, and
 * the IIS stub's shared sites.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using BrariNia;
using BrariNia.Models;
using BrariNia.Modules.CreateFlow;
using BrariNia.Services;
using Microsoft.Web.Administration;
using Xunit;

namespace FenraVik.Tests
{
    public class CreateFlowViewModelTests
    {
        private static CreateFlowViewModel NewViewModel()
        {
            var folder = Path.GetTempPath();
            // The GUID file name keeps tests from sharing instance records. The file is never
            // deleted here.
            return new CreateFlowViewModel(new StoreService("http://localhost:1/"), new FlowInstallationInstancesService(Path.Combine(folder, Guid.NewGuid() + ".json")),
                new IISService(folder, new ArchiveService(folder)), new ObservableCollection<FlowInstance>());
        }

        /// <summary>
        /// Fills every field checked below except the four subscription ones.
        /// </summary>
        private static NewFlowInstanceForm CompleteForm() => new NewFlowInstanceForm("")
        {
            Site = "Main",
            InstanceName = "Main",
            InstallVersion = "Flow.1.2.3.zip",
            ServiceUser = new FlowUser { UserName = "svc", PasswordNotEmpty = true },
            Database = new FlowDatabase { DatabaseServerName = "db", DatabaseName = "flow" },
            Authorization = new FlowAuthorization { Authority = "https://login", ClientId = "id", ClientSecret = "secret" },
            ServiceBus = new FlowServiceBus { ExecutionQueue = "q", BroadcastTopic = "t" },
        };

        [Fact]
        public void CreateIsEnabledOnlyForACompleteForm()
        {
            var vm = NewViewModel();
            Assert.False(vm.CreateCommand.CanExecute(null));

            vm.InstallOperation = InstallOperation.Create;
            vm.Form = new NewFlowInstanceForm("");
            Assert.False(vm.CreateCommand.CanExecute(null));

            vm.Form = CompleteForm();
            // Complete but without subscription data, so Create stays disabled.
            Assert.False(vm.CreateCommand.CanExecute(null));

            vm.Form.SubscriptionId = "sub";
            vm.Form.SubscriptionOID = "oid";
            vm.Form.SubscriptionName = "Admin";
            vm.Form.SubscriptionEmail = "admin@example.test";
            Assert.True(vm.CreateCommand.CanExecute(null));

            // Clearing one nested field disables the command again, so CanExecute must re-check
            // the form on each call.
            vm.Form.Database.DatabaseName = "";
            Assert.False(vm.CreateCommand.CanExecute(null));
        }

        [Fact]
        public void UpgradeNeedsThePrerequisitesAlone()
        {
            var vm = NewViewModel();
            vm.InstallOperation = InstallOperation.Upgrade;
            vm.Form = CompleteForm();
            Assert.True(vm.CreateCommand.CanExecute(null));

            // Only the site name changes; the test requires Upgrade to refuse "portal".
            vm.Form.Site = "portal";
            Assert.False(vm.CreateCommand.CanExecute(null));
        }

        [Fact]
        public void SiteWithAnUpperCaseHttpsBindingGivesTheFormItsProtocolAndHost()
        {
            // The stub keeps one static site list for every ServerManager and throws on a
            // duplicate name. The GUID suffix lets repeated runs add the site. From
            // "*:443:flow.example.test", the binding's Host is the part after the last colon.
            var site = new ServerManager().Sites.Add("Secure" + Guid.NewGuid().ToString("N"), "HTTPS", "*:443:flow.example.test", Path.GetTempPath());
            var vm = NewViewModel();
            vm.Form = new NewFlowInstanceForm("");

            vm.SelectedSite = site;

            Assert.Equal("HTTPS", vm.Form.Protocol);
            Assert.Equal("flow.example.test", vm.Form.Host);
            Assert.False(vm.DisplaySSLWarning);
        }
    }
}
