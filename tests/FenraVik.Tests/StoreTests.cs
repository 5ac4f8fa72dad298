/*
 * Tests StoreService, HttpClientDownloadWithProgress and DownloadService against a
 * StoreServer.Store that serves a temporary package folder on loopback. StoreFixture is shared
 * through IClassFixture, so the store starts once for the whole class and is disposed with its
 * folder at the end. Each test still gets its own temporary download file. The fixture places two
 * InVision packages in Current: a three-byte one for hashing and a 4 MiB one for progress and
 * cancellation. It also adds two installation manager executables for the update check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrariNia;
using BrariNia.Services;
using StoreServer;
using Xunit;

namespace FenraVik.Tests
{
    /// <summary>
    /// The store stand-in on a free loopback port, serving a folder of packages made here.
    /// </summary>
    public sealed class StoreFixture : IDisposable
    {
        /// <summary>
        /// The GUID keeps concurrent fixtures from sharing a store folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "fenravik-store-" + Guid.NewGuid().ToString("N"));
        public string Uri { get; }
        private readonly Store _store;

        public StoreFixture()
        {
            var current = Directory.CreateDirectory(Path.Combine(Folder, "InVision", "Current")).FullName;
            // These three bytes are later copied and hashed by the verification test.
            File.WriteAllBytes(Path.Combine(current, "Pelrovan.Invision.2025.7.0.1.zip"), new byte[] { 1, 2, 3 });
            // A fixed seed gives identical content on every run, and 4 MiB makes the download
            // large enough to cancel partway through.
            var big = new byte[4 * 1024 * 1024];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(current, "Pelrovan.Invision.2025.10.0.2.zip"), big);
            var manager = Directory.CreateDirectory(Path.Combine(Folder, "installationmanager")).FullName;
            // Two versions give the update check something to compare against the caller's
            // version.
            File.WriteAllBytes(Path.Combine(manager, "FenraVik.1.2.0.0.exe"), new byte[] { 9 });
            File.WriteAllBytes(Path.Combine(manager, "FenraVik.1.1.0.0.exe"), new byte[] { 8 });

            // Binding to port 0 lets the OS pick a free port, which is read back and released so
            // Store can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Uri = $"http://localhost:{port}/";
            _store = new Store(Folder, Uri);
            _store.Start();
        }

        public void Dispose()
        {
            _store.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class StoreTests : IClassFixture<StoreFixture>, IDisposable
    {
        private readonly StoreFixture _store;
        /// <summary>
        /// GetTempFileName creates an empty file for each test, and Dispose deletes it.
        /// </summary>
        private readonly string _download = Path.GetTempFileName();

        public StoreTests(StoreFixture store)
        {
            _store = store;
        }

        public void Dispose() => File.Delete(_download);

        [Theory]
        [InlineData("1.0.0.0", true)]
        [InlineData("1.2.0.0", false)]
        public async Task UpdateCheckOffersOnlyANewerVersion(string currentVersion, bool offered)
        {
            (bool isReady, bool available, string description, string version, string file) result = default;

            // The result arrives through the callback, which fills the local tuple; isReady marks
            // that the check finished.
            await new StoreService(_store.Uri).GetLatestInstallationManagerVersionAsync(r => result = r, currentVersion);

            Assert.True(result.isReady);
            Assert.Equal(offered, result.available);
            Assert.Equal(offered ? "FenraVik.1.2.0.0.exe" : "", result.file);
        }

        [Fact]
        public async Task VersionsComeNewestFirst()
        {
            var versions = await new StoreService(_store.Uri).GetSystemVersionsAsync(PelrovanSystem.InVision, InstallType.Current);

            // A plain descending string sort would put 2025.7 first, so this proves the versions
            // are ordered numerically.
            Assert.Equal(new[] { "Pelrovan.Invision.2025.10.0.2.zip", "Pelrovan.Invision.2025.7.0.1.zip" }, versions.Select(v => v.blobName));
        }

        [Fact]
        public async Task StoreErrorNamesItsStatus()
        {
            // The fixture has no Flow or Beta folder, so the store answers 404.
            var error = await Assert.ThrowsAsync<Exception>(() => new StoreService(_store.Uri).GetSystemVersionsAsync(PelrovanSystem.Flow, InstallType.Beta));

            // The message carries the status name followed by a fragment of the response body.
            Assert.Equal("Failed getting versions (NotFound): status\":404", error.Message);
        }

        [Fact]
        public async Task DownloadWritesTheFileAndReportsProgress()
        {
            var progress = new List<double?>();
            // The third argument is the file name passed back through ProgressChanged.
            using var download = new HttpClientDownloadWithProgress(_store.Uri + "systems/Pelrovan.Invision.2025.10.0.2.zip", _download, "package");
            download.ProgressChanged += (total, bytes, percentage, file) => progress.Add(percentage);

            Assert.Equal(Download.Success, await download.StartDownload());

            Assert.Equal(File.ReadAllBytes(Path.Combine(_store.Folder, "InVision", "Current", "Pelrovan.Invision.2025.10.0.2.zip")), File.ReadAllBytes(_download));
            // The final progress report must be exactly 100 percent.
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public async Task CancelledDownloadStopsEarly()
        {
            using var download = new HttpClientDownloadWithProgress(_store.Uri + "systems/Pelrovan.Invision.2025.10.0.2.zip", _download, "package");
            // Cancelling on the very first progress report means the written file must stay below
            // the full 4 MiB.
            download.ProgressChanged += (total, bytes, percentage, file) => download.CancelDownload();

            Assert.Equal(Download.Cancelled, await download.StartDownload());
            Assert.True(new FileInfo(_download).Length < 4 * 1024 * 1024);
        }

        [Fact]
        public async Task MissingPackageTellsToUpgrade()
        {
            // No blob with this name exists in the store folder.
            using var download = new HttpClientDownloadWithProgress(_store.Uri + "systems/Gone.1.0.zip", _download, "Gone.1.0.zip");

            var error = await Assert.ThrowsAsync<Exception>(() => download.StartDownload());
            Assert.Equal("Version does not exists any more, please upgrade your instance.", error.Message);
            // A failed download is not left running: a second start tries again.
            error = await Assert.ThrowsAsync<Exception>(() => download.StartDownload());
            Assert.Equal("Version does not exists any more, please upgrade your instance.", error.Message);
        }

        [Fact]
        public async Task DownloadedFileIsVerifiedAgainstTheStoreHash()
        {
            var messages = new List<string>();
            // Copies the intact package, so its hash matches the one the verification endpoint
            // returns.
            File.Copy(Path.Combine(_store.Folder, "InVision", "Current", "Pelrovan.Invision.2025.7.0.1.zip"), _download, true);
            var verification = _store.Uri + "systems/verification/Pelrovan.Invision.2025.7.0.1.zip";

            Assert.True(await new DownloadService().VerifyDownloadedFileAsync(verification, "Pelrovan.Invision.2025.7.0.1.zip", _download, messages.Add));
            // Changing a single byte must make verification fail.
            File.WriteAllBytes(_download, new byte[] { 1, 2, 4 });
            Assert.False(await new DownloadService().VerifyDownloadedFileAsync(verification, "Pelrovan.Invision.2025.7.0.1.zip", _download, messages.Add));
            // Neither a match nor a mismatch writes anything to the message callback.
            Assert.Empty(messages);
        }
    }
}
