/*
 * Tests ArchiveService in a fresh GUID-named temp folder that Dispose deletes recursively. A
 * deployment tree zipped to a backup and unpacked elsewhere must give back the same files and
 * contents. CopyFile must report true for an existing source and false for a missing one. Unzip
 * must refuse an entry whose path climbs out of the target folder: it returns an empty string,
 * writes nothing there and reports why.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BrariNia.Services;
using Xunit;

namespace FenraVik.Tests
{
    public class ArchiveServiceTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenravik-zip-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly ArchiveService _archive;
        private readonly List<string> _messages = new();

        public ArchiveServiceTests()
        {
            _archive = new ArchiveService(Path.Combine(_folder, "InstallFiles"));
        }

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void BackupZipUnpacksToTheSameFilesAndTheFinanceDllIsCopied()
        {
            var deployment = Path.Combine(_folder, "InVision", "prod");
            Directory.CreateDirectory(Path.Combine(deployment, "Tools", "FinanceEngine"));
            Directory.CreateDirectory(Path.Combine(deployment, "Services", "Worker"));
            File.WriteAllText(Path.Combine(deployment, "Tools", "FinanceEngine", "Functions.dll"), "dll");
            File.WriteAllText(Path.Combine(deployment, "Services", "Worker", "appsettings.json"), "{}");
            // The Backup folder is never created here, so the test also requires Zip to succeed
            // without it.
            var backup = Path.Combine(_folder, "InVision", "Backup", "prod.202612130000.zip");

            Assert.True(_archive.Zip(deployment, backup, _messages.Add));
            // Unzip takes the archive as bytes and returns the folder it unpacked into, which the
            // asserts below read from.
            var restored = _archive.Unzip(Path.Combine(_folder, "restored"), File.ReadAllBytes(backup), _messages.Add);

            Assert.Equal("dll", File.ReadAllText(Path.Combine(restored, "Tools", "FinanceEngine", "Functions.dll")));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(restored, "Services", "Worker", "appsettings.json")));
            Assert.True(_archive.CopyFile(Path.Combine(restored, "Tools", "FinanceEngine", "Functions.dll"), Path.Combine(restored, "Services", "Worker", "Functions.dll"), _messages.Add));
            // A missing source must give false rather than throw.
            Assert.False(_archive.CopyFile(Path.Combine(restored, "missing.dll"), Path.Combine(restored, "Services", "Worker", "missing.dll"), _messages.Add));
        }

        [Fact]
        public void EntryOutsideTheFolderIsRefused()
        {
            using var stream = new MemoryStream();
            // leaveOpen is true so that disposing the archive writes its directory while the
            // stream stays readable for ToArray.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                // Unpacked into _folder/target, this entry would land at _folder/escaped.txt,
                // which is the file checked as absent below.
                using var writer = new StreamWriter(zip.CreateEntry("../escaped.txt").Open());
                writer.Write("x");
            }

            Assert.Equal(string.Empty, _archive.Unzip(Path.Combine(_folder, "target"), stream.ToArray(), _messages.Add));

            Assert.False(File.Exists(Path.Combine(_folder, "escaped.txt")));
            Assert.Contains("is outside the target folder", _messages[_messages.Count - 1]);
        }
    }
}
