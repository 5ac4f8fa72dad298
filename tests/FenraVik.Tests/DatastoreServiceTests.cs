/*
 * Tests DatastoreService against Scripts/Datastore.json in a per-test temp folder. Loading a
 * missing file creates it as an empty store whose NextPort is 5000. Each added instance raises
 * NextPort by three, and instances load sorted by name. Saved fields read back unchanged; update
 * replaces the matching instance and throws for an unknown name; remove drops only the named one.
 * Most tests call Load first through Started.
 */
using System;
using System.IO;
using System.Linq;
using BrariNia.Models;
using BrariNia.Services;
using Xunit;

namespace FenraVik.Tests
{
    public class DatastoreServiceTests : IDisposable
    {
        /// <summary>
        /// The folder is not created here; the first Load must create it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenravik-ds-" + Guid.NewGuid().ToString("N"));
        private readonly DatastoreService _service;

        public DatastoreServiceTests()
        {
            _service = new DatastoreService(Path.Combine(_folder, "Scripts", "Datastore.json"));
        }

        /// <summary>
        /// The main window loads the store at start, before any change.
        /// </summary>
        private DatastoreService Started()
        {
            _service.Load();
            return _service;
        }

        public void Dispose()
        {
            // The check is needed because Directory.Delete throws on a missing folder.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        private static InvisionMetaData Instance(string name)
        {
            var instance = new InvisionMetaData { instance = name };
            // The test relies on General, Flow and Database being non-null on a new
            // InvisionMetaData.
            instance.General.path = @"D:\Apps";
            instance.Flow.TenantId = "tenant-" + name;
            return instance;
        }

        [Fact]
        public void MissingFileLoadsAsAnEmptyStoreFromPort5000()
        {
            var datastore = _service.Load();

            Assert.Empty(datastore.InVision.Instances);
            Assert.Equal(5000, datastore.InVision.NextPort);
            Assert.True(File.Exists(Path.Combine(_folder, "Scripts", "Datastore.json")));
        }

        [Fact]
        public void AddedInstancesMoveThePortsByThreeAndStaySorted()
        {
            Started().AddInvisionInstance(Instance("prod"));
            var datastore = _service.AddInvisionInstance(Instance("Acme"));

            // Two adds move NextPort from 5000 to 5003, then to 5006.
            Assert.Equal(5006, datastore.InVision.NextPort);
            // Load rereads the file, so this proves both the save and the order: "Acme" before
            // "prod".
            Assert.Equal(new[] { "Acme", "prod" }, _service.Load().InVision.Instances.Select(i => i.instance));
        }

        [Fact]
        public void InstanceReadsBackAsSaved()
        {
            Started().AddInvisionInstance(Instance("prod"));

            var loaded = _service.Load().InVision.Instances.Single();
            Assert.Equal(@"D:\Apps", loaded.General.path);
            Assert.Equal("tenant-prod", loaded.Flow.TenantId);
        }

        [Fact]
        public void UpdateReplacesTheInstanceAndRefusesAnUnknownOne()
        {
            Started().AddInvisionInstance(Instance("prod"));
            var changed = Instance("prod");
            changed.Database.databaseServer = "sql01";

            _service.UpdateInvisionInstance(changed);

            Assert.Equal("sql01", _service.Load().InVision.Instances.Single().Database.databaseServer);
            // Assert.Throws wants exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => _service.UpdateInvisionInstance(Instance("test")));
        }

        [Fact]
        public void RemoveTakesOnlyThatInstance()
        {
            Started().AddInvisionInstance(Instance("prod"));
            _service.AddInvisionInstance(Instance("test"));

            // A fresh object with the same name is passed, so removal must match by name, not by
            // reference.
            _service.RemoveInvisionInstance(Instance("prod"));

            Assert.Equal("test", _service.Load().InVision.Instances.Single().instance);
        }
    }
}
