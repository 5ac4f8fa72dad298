/*
 * Tests the flow instance store, kept in a JSON file, along with the delete and create/upgrade
 * view models that work with it. Each test gets its own temporary file from a new test class
 * instance, so tests do not share stored instances. The Instance helper builds a fully populated
 * instance, and the tests check which of its values survive a store round trip, an update, a
 * removal, or copying into the upgrade form.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using BrariNia;
using BrariNia.Models;
using BrariNia.Modules.CreateFlow;
using BrariNia.Modules.DeleteFlow;
using BrariNia.Services;
using Xunit;

namespace FenraVik.Tests
{
    public class FlowInstancesTests : IDisposable
    {
        /// <summary>
        /// The file name carries a new GUID, so every test object works on a file no other test
        /// touches. File.Delete does not throw when a test never caused the file to be written.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "fenravik-flows-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly FlowInstallationInstancesService _service;

        public FlowInstancesTests()
        {
            _service = new FlowInstallationInstancesService(_file);
        }

        public void Dispose() => File.Delete(_file);

        /// <summary>
        /// The suffix is null only for the name "Main". "Main.test" therefore gets suffix "test",
        /// which the upgrade test expects to see split back out as Site "Main" and SiteSuffix
        /// "test".
        /// </summary>
        private static FlowInstance Instance(string name) => new FlowInstance(name)
        {
            SiteName = "Main",
            SiteNameSuffix = name == "Main" ? null : "test",
            BaseUri = "https://flow.example.test",
            Version = "Flow.1.2.3.zip",
            DefaultTenantId = "t-1",
            Database = new FlowDatabase { DatabaseServerName = "db", DatabaseName = "flow" },
            DatabaseUser = new FlowUser(),
            ServiceUser = new FlowUser { UserName = "svc", EncryptedUserPassword = "", PasswordNotEmpty = true },
            Authorization = new FlowAuthorization { Authority = "https://login", ClientId = "id", ClientSecret = "secret" },
            ServiceBus = new FlowServiceBus { ExecutionQueue = "q", BroadcastTopic = "t" },
            Encryption = new Encryption("key", "iv"),
        };

        [Fact]
        public void AddedInstanceLoadsBackWithItsAppsAndServices()
        {
            // A fresh file path must load as an empty list before anything is added.
            Assert.Empty(_service.Load());
            var instance = Instance("Main");
            instance.Applications.Add(new ApplicationInstance { ApplicationName = "anaxes", ApplicationPoolName = "Main.anaxes" });
            instance.Services.Add(new ServiceInstance { ShortName = "PBFAbaMain", Description = "Pelrovan Flow Main Abafar" });

            _service.Add(instance);

            var loaded = _service.Load().Single();
            Assert.Equal("Main", loaded.Name);
            Assert.Equal("Main.anaxes", loaded.Applications.Single().ApplicationPoolName);
            Assert.Equal("PBFAbaMain", loaded.Services.Single().ShortName);
            // The second Encryption constructor argument comes back as Vector, so the encryption
            // settings survive the round trip too.
            Assert.Equal("iv", loaded.Encryption.Vector);
        }

        [Fact]
        public void UpdateReplacesByNameAndRefusesAnUnknownOne()
        {
            _service.Add(Instance("Main"));
            var upgraded = Instance("Main");
            upgraded.Version = "Flow.1.3.0.zip";

            _service.Update(upgraded);

            Assert.Equal("Flow.1.3.0.zip", _service.Load().Single().Version);
            // Assert.Throws requires exactly System.Exception, not a derived type, when updating a
            // name that was never added.
            Assert.Throws<Exception>(() => _service.Update(Instance("Other")));
        }

        [Fact]
        public void RemoveTakesOnlyThatInstance()
        {
            _service.Add(Instance("Main"));
            _service.Add(Instance("Main.test"));

            // The argument is a separate object with the same name, not the stored one. The
            // returned list and a fresh Load must agree on what is left.
            var left = _service.Remove(Instance("Main"));

            Assert.Equal("Main.test", left.Single().Name);
            Assert.Equal("Main.test", _service.Load().Single().Name);
        }

        [Fact]
        public void DeleteIsOfferedOnlyAfterConfirm()
        {
            RequestDeleteFlowInstanceResponse response = null;
            var vm = new DeleteFlowViewModel(Instance("Main"), "unzipped", r => response = r);
            // The command stays disabled until Confirm is set.
            Assert.False(vm.DeleteCommand.CanExecute(null));

            // DeleteWebsite is never set, so the response must report it as false while
            // DeleteDatabase is true.
            vm.DeleteDatabase = true;
            vm.Confirm = true;
            vm.DeleteCommand.Execute(null);

            Assert.True(response.Delete);
            Assert.True(response.DeleteDatabase);
            Assert.False(response.DeleteWebsite);
            Assert.Equal("Main", response.FlowInstance.Name);
        }

        [Fact]
        public void UpgradeFormKeepsTheInstanceValues()
        {
            var instance = Instance("Main.test");
            _service.Add(instance);
            var folder = Path.GetTempPath();
            // Real services are built on the temp folder, and the collection of existing instances
            // starts empty.
            var vm = new CreateFlowViewModel(new StoreService("http://localhost:1/"), _service, new IISService(folder, new ArchiveService(folder)), new ObservableCollection<FlowInstance>());
            vm.UpgradeModelSet += (s, e) => { };
            (InstallOperation Operation, NewFlowInstanceForm Form) result = default;

            // Passing the stored instance as the last argument is what yields an Upgrade
            // operation. The callback stores the operation and form that the create command
            // produces.
            vm.Load(null, folder, r => result = r, null, instance);
            vm.Form.InstallVersion = "Flow.1.3.0.zip";
            vm.CreateCommand.Execute(null);

            Assert.Equal(InstallOperation.Upgrade, result.Operation);
            // CurrentVersion still reports the stored version even though the form now asks for a
            // newer one.
            Assert.Equal("Flow.1.2.3.zip", vm.CurrentVersion);
            var form = result.Form;
            Assert.Equal(("Main", "test", "Main.test"), (form.Site, form.SiteSuffix, form.InstanceName));
            Assert.Equal(("https", "flow.example.test"), (form.Protocol, form.Host));
            Assert.Equal(("db", "flow", "svc", "q"), (form.Database.DatabaseServerName, form.Database.DatabaseName, form.ServiceUser.UserName, form.ServiceBus.ExecutionQueue));
            Assert.Equal("key", form.Encryption.Key);
            Assert.Equal("t-1", form.DefaultTenantId);
        }
    }
}
