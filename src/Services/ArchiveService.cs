/*
 * Moves install files between zip archives and folders. Unzip extracts downloaded bytes into a
 * fresh folder, by default a system\installType\instance path below the install files root. Zip
 * and Compress pack a folder tree into a backup archive, and the copy and delete helpers move or
 * clear installations. Most methods report progress and failures through a callback and return
 * false or an empty string instead of throwing; Compress lets exceptions reach its caller.
 */
using BrariNia.Services;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace BrariNia.Services
{
    public class ArchiveService
    {
        /// <summary>
        /// Root of the default Unzip layout; set once by the constructor.
        /// </summary>
        private readonly string _installFilesFolder;
        public ArchiveService(string installFilesFolder)
        {
            _installFilesFolder = installFilesFolder;
        }

        public string Unzip(PelrovanSystem system, InstallType installType, string instance, byte[] fileBytes, Action<string> onCallback)
        {
            // For example, system X, install type Full and instance A give root\X\Full\A, built
            // from the enum names.
            return Unzip(Path.Combine(_installFilesFolder, system.ToString(), installType.ToString(), instance), fileBytes, onCallback);
        }

        public string Unzip(string targetFolder, byte[] fileBytes, Action<string> onCallback)
        {
            try
            {
                // Previous contents are removed first, so the folder ends up holding only this
                // archive.
                if (Directory.Exists(targetFolder))
                {
                    Directory.Delete(targetFolder, true);
                }
                Directory.CreateDirectory(targetFolder);

                var targetRoot = Path.GetFullPath(targetFolder);
                // The trailing separator keeps the prefix check below from matching a sibling such
                // as C:\app2 when the target is C:\app.
                if (!targetRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    targetRoot += Path.DirectorySeparatorChar;
                }

                using (var stream = new MemoryStream(fileBytes))
                {
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            string outputFilePath = Path.GetFullPath(Path.Combine(targetFolder, entry.FullName));
                            // Each entry is resolved to a full path that must stay under the
                            // target; the second test admits an entry that resolves to the target
                            // itself. An entry such as "../x" throws, and the catch turns that
                            // into an empty result.
                            if (!outputFilePath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(outputFilePath + Path.DirectorySeparatorChar, targetRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException($"Archive entry '{entry.FullName}' is outside the target folder.");
                            }

                            // Folder entries have an empty Name because their FullName ends with
                            // '/'. Only top-level ones such as "bin/", which split into two parts,
                            // are reported.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                if (entry.FullName.Split('/').Length == 2)
                                {
                                    onCallback($"Extracting folder {entry.FullName}");
                                }
                                Directory.CreateDirectory(outputFilePath);
                            }
                            else
                            {
                                // A zip need not list its folders, as the backups Zip writes do not.
                                Directory.CreateDirectory(Path.GetDirectoryName(outputFilePath));
                                // ExtractToFile does not overwrite, so an archive listing the same
                                // file twice fails the whole unzip.
                                entry.ExtractToFile(outputFilePath);
                            }
                        }
                    }
                }

                // Callers tell success from failure by the empty string the catch returns.
                return targetFolder;
            }
            catch (Exception ex)
            {
                onCallback($"Failed unzipping version file. Ex={ex}");
                return string.Empty;
            }
        }

        public bool Zip(string source, string target, Action<string> callback)
        {
            try
            {
                callback("Starting to backup deployment...");

                callback("Compressing files. This may take several minutes...");
                var compressedFilesBytes = Compress(source);

                callback("Compression complete, saving file...");
                var directory = Path.GetDirectoryName(target);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // WriteAllBytes replaces any existing backup at target.
                File.WriteAllBytes(target, compressedFilesBytes);
                callback("Backup complete!");
                return true;
            }
            catch (Exception ex)
            {
                callback($"Failed. Ex={ex}");
                return false;
            }
        }

        public byte[] Compress(string path)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps the stream usable after the archive is disposed. Disposal
                    // writes the zip's central directory, so ToArray must come after it.
                    using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        CompressDirectory(path, archive, "");
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                throw;

            }
        }

        /// <summary>
        /// Adds files before subfolders and names entries relative to the start folder, such as
        /// "a.txt" and "bin/x64/b.dll". A folder with no files gets no entry, so empty folders are
        /// not kept.
        /// </summary>
        private void CompressDirectory(string sourceDir, ZipArchive archive, string parentFolder)
        {
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var entryName = Path.Combine(parentFolder, Path.GetFileName(file));
                archive.CreateEntryFromFile(file, entryName);
            }

            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                var dirName = Path.Combine(parentFolder, Path.GetFileName(dir) + "/");
                CompressDirectory(dir, archive, dirName);
            }
        }

        /// <summary>
        /// Returns an empty string on success, otherwise the text of the first failure. After a
        /// failed first try it waits 3 seconds before each retry. The count runs from 0 to 10,
        /// allowing up to 11 retries, about 33 seconds in all.
        /// </summary>
        public async Task<string> DeleteFolderAndFiles(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
                return string.Empty;
            }
            catch (Exception ex)
            {
                int retries = 0;
                bool deleted = false;
                do
                {
                    try
                    {
                        await Task.Delay(3000);
                        Directory.Delete(folder, true);
                        deleted = true;
                    }
                    catch
                    {
                        retries++;
                    }
                }
                while (retries <= 10 && !deleted);

                if (deleted) return string.Empty;
                return ex.ToString();
            }
        }

        public bool CopyFile(string sourceFile, string targetFile, Action<string> statusCallback)
        {
            try
            {
                // The true argument overwrites an existing target file.
                File.Copy(sourceFile, targetFile, true);
                return true;
            }
            catch (Exception ex)
            {
                statusCallback($"Failed copying source file to target. Ex={ex}");
                return false;
            }
        }

        public async Task<bool> CopyFilesRecursivelyAsync(string sourcePath, string targetPath, Action<string> statusCallback)
        {
            try
            {
                statusCallback("Copying all source files to installation folder...");
                // Target paths replace the source path text with the target path text, so
                // C:\src\a\b.txt becomes C:\dst\a\b.txt. Folders are created before files so each
                // File.Create finds its parent.
                Directory.CreateDirectory(targetPath);
                //Now Create all of the directories
                foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));

                //Copy all the files & Replaces any files with the same name
                foreach (string newPath in Directory.EnumerateFiles(sourcePath, "*.*", SearchOption.AllDirectories))
                {
                    using (FileStream sourceStream = File.Open(newPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // File.Create truncates an existing file, so files with matching names are
                        // replaced.
                        using (FileStream destinationStream = File.Create(Path.Combine(newPath.Replace(sourcePath, targetPath))))
                        {
                            await sourceStream.CopyToAsync(destinationStream);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                statusCallback($"Failed copying source files to target. Ex={ex}");
                return false;
            }

        }
    }
}
