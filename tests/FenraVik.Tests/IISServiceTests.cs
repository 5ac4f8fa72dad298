/*
 * Checks IISService against the local IIS configuration. Each test gets its own temporary folder
 * and a freshly named site, both set up in the constructor, and the folder is deleted afterwards.
 * CreateAnaxesAsync builds a small package and turns it into a Flow web app. The tests then read
 * the saved configuration back through ServerManager to check the pool identity, the pool
 * assignment and the rewritten settings. Later tests stop, start and delete that app, and give an
 * InVision client folder its own pool named after the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrariNia.Models;
using BrariNia.Services;
using DalvaRen;
using Microsoft.Web.Administration;
using Xunit;

namespace FenraVik.Tests
{
    public class IISServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenravik-iis-" + Guid.NewGuid().ToString("N"));
        private readonly IISService _iis;
        /// <summary>
        /// The GUID suffix keeps site and pool names apart from those of other test runs.
        /// </summary>
        private readonly string _site = "Site" + Guid.NewGuid().ToString("N");

        public IISServiceTests()
        {
            // The ArchiveService is rooted under the same temporary folder, so anything it writes
            // goes away with it.
            _iis = new IISService(_folder, new ArchiveService(Path.Combine(_folder, "InstallFiles")));
            // The site must exist before any test, because both the Flow and InVision calls add
            // applications to it.
            _iis.CreateOrGetWebSite(_site, "flow.example.test");
        }

        public void Dispose()
        {
            // The recursive delete removes the package, Flow and InVision folders that the tests
            // created.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes a package holding a dll and an appsettings.json with an empty FlowDb entry. It
        /// then creates the anaxes app from it with one settings override, the svc account and an
        /// encrypted password. The suffix shapes the app and pool names, as the theory below shows.
        /// </summary>
        private async Task<ApplicationInstance> CreateAnaxesAsync(string suffix, List<string> messages)
        {
            var source = Directory.CreateDirectory(Path.Combine(_folder, "package", "anaxes")).FullName;
            File.WriteAllText(Path.Combine(source, "appsettings.json"), "{\"ConnectionStrings\":{\"FlowDb\":\"\"}}");
            File.WriteAllText(Path.Combine(source, "Anaxes.dll"), "dll");
            // A package file that another reader holds open is still copied.
            using var reader = File.OpenRead(Path.Combine(source, "Anaxes.dll"));
            // The colon path addresses the nested FlowDb entry, which the first test reads back as
            // "Data Source=db".
            var settings = new List<KeyValuePair<string, object>> { new("ConnectionStrings:FlowDb", "Data Source=db") };
            // The password goes in encrypted, but the pool test reads plain "pw", so the service
            // must decrypt it before assigning it.
            var password = EncryptPassword.EncryptString(EncryptPassword.ToSecureString("pw"));
            // The target folder under Flow/site/Web/anaxes is where the copied files and patched
            // settings end up.
            return await _iis.CreateFlowWebAppAsync(_site, "anaxes", messages.Add, source, settings, "svc", password, suffix, Path.Combine(_folder, "Flow", _site, "Web", "anaxes"));
        }

        /// <summary>
        /// With an empty suffix the app lives at /anaxes and its pool is the site name plus
        /// ".anaxes". With "test" the app nests as test/anaxes and the pool becomes the site name
        /// plus ".test.anaxes".
        /// </summary>
        [Theory]
        [InlineData("", "anaxes", ".anaxes")]
        [InlineData("test", "test/anaxes", ".test.anaxes")]
        public async Task FlowWebAppGetsItsPoolCopiedFilesAndSettings(string suffix, string applicationName, string poolEnd)
        {
            var app = await CreateAnaxesAsync(suffix, new List<string>());

            Assert.Equal(applicationName, app.ApplicationName);
            Assert.Equal(_site + poolEnd, app.ApplicationPoolName);
            Assert.True(_iis.ApplicationExists(_site, applicationName));
            // A new ServerManager reads the stored configuration, so this checks what the service
            // committed.
            var pool = new ServerManager().ApplicationPools[app.ApplicationPoolName];
            Assert.Equal("svc", pool.ProcessModel.UserName);
            Assert.Equal("pw", pool.ProcessModel.Password);
            // Applications are keyed by their path, which is why the name needs a leading slash.
            Assert.Equal(app.ApplicationPoolName, new ServerManager().Sites[_site].Applications["/" + applicationName].ApplicationPoolName);
            Assert.Contains("Data Source=db", File.ReadAllText(Path.Combine(_folder, "Flow", _site, "Web", "anaxes", "appsettings.json")));
        }

        [Fact]
        public async Task FlowInstanceStopsStartsAndIsDeleted()
        {
            var messages = new List<string>();
            var instance = new FlowInstance(_site) { SiteName = _site };
            instance.Applications.Add(await CreateAnaxesAsync("", messages));
            // A newly created app counts as started without an explicit start call.
            Assert.True(_iis.GetIsFlowInstanceStarted(instance));

            _iis.StopInstance(instance);
            Assert.False(_iis.GetIsFlowInstanceStarted(instance));
            Assert.True(await _iis.StartInstanceAsync(instance));
            Assert.True(_iis.GetIsFlowInstanceStarted(instance));

            var app = instance.Applications.Single();
            _iis.DeleteWebSiteApplication(_site, app.ApplicationName, messages.Add);
            _iis.DeleteApplicationPool(app.ApplicationPoolName, messages.Add);
            Assert.False(_iis.ApplicationExists(_site, app.ApplicationName));
            Assert.False(_iis.ApplicationPoolExists(app.ApplicationPoolName));
            // Once the pool is gone, the instance no longer reports as started.
            Assert.False(_iis.GetIsFlowInstanceStarted(instance));
            // Deleting a pool that is already gone does not throw; it reports through the message
            // callback instead.
            _iis.DeleteApplicationPool(app.ApplicationPoolName, messages.Add);
            Assert.StartsWith("No application pool", messages.Last());
        }

        [Fact]
        public async Task InvisionClientRunsUnderTheInstanceWithItsSettings()
        {
            var client = Directory.CreateDirectory(Path.Combine(_folder, "InVision", "prod", "Client")).FullName;
            File.WriteAllText(Path.Combine(client, "appsettings.json"), "{}");
            var settings = new List<KeyValuePair<string, object>> { new("ConnectionStrings:InvisionModel", "Data Source=db") };
            // Confirms the pool is absent at first, so the later assert proves it was created
            // rather than reused.
            Assert.False(_iis.ApplicationPoolExists("prod" + _site));

            // Here the application name and the pool name are the same string, and the password is
            // empty.
            await _iis.CreateInvisionWebAppAsync(_site, "prod" + _site, m => { }, settings, "svc", "", client);

            Assert.True(_iis.ApplicationPoolExists("prod" + _site));
            Assert.True(_iis.ApplicationExists(_site, "prod" + _site));
            Assert.Equal("prod" + _site, new ServerManager().Sites[_site].Applications["/prod" + _site].ApplicationPoolName);
            // Settings are rewritten inside the client folder itself, unlike the Flow case, which
            // writes to a separate target.
            Assert.Contains("Data Source=db", File.ReadAllText(Path.Combine(client, "appsettings.json")));
        }
    }
}
