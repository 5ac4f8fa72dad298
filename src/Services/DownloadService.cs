/*
 * Downloads a version file into a local folder and checks it against hash text fetched from a
 * server. DownloadFileAsync keeps the progress callback and the active
 * HttpClientDownloadWithProgress in fields. That lets OnProgressChanged forward its events and
 * lets CancelDownload reach it while it runs, so one instance serves one download at a time.
 */
using BrariNia.Models;
using BrariNia.Tools;
using System;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Threading.Tasks;

namespace BrariNia.Services
{
    public class DownloadService
    {
        private Action<(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage, string file)> _onProgress;
        private HttpClientDownloadWithProgress _client;
        public DownloadService()
        {
        }

        public async Task<DownloadResult> DownloadFileAsync(string uri, string targetFolder, string file, Action<string> onCallback, Action<(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage, string file)> onProgress)
        {
            var result = Download.Success;
            _onProgress = onProgress;
            try
            {
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                DirectoryInfo dInfo = new DirectoryInfo(targetFolder);
                // Grants the local Users group read and execute on the folder, added to the
                // folder's existing access list.
                FileSystemAccessRule fsa = new FileSystemAccessRule("Users", FileSystemRights.ReadAndExecute, AccessControlType.Allow);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(fsa);
                dInfo.SetAccessControl(dSecurity);

                var targetFilename = Path.Combine(targetFolder, file);
                using (_client = new HttpClientDownloadWithProgress(uri, targetFilename, file))
                {
                    _client.ProgressChanged += OnProgressChanged;
                    // Sends a zero progress report before the transfer starts.
                    _onProgress((0, 0, 0, file));
                    result = await _client.StartDownload();
                }

                // Cleared after disposal, so a later CancelDownload does nothing.
                _client = null;
                onCallback("Version file downloaded successfully.");
                // A result other than Success deletes any partial file and returns no bytes. On
                // success the whole file is read into memory.
                if (result != Download.Success)
                {
                    if (File.Exists(targetFilename)) File.Delete(targetFilename);
                    return new DownloadResult { Download = result, Bytes = null };
                }

                return new DownloadResult { Download = result, Bytes = File.ReadAllBytes(targetFilename) };
            }
            catch (Exception ex)
            {
                onCallback($"{ex}");
                // After being reported, the exception still reaches the caller.
                throw;
            }
        }

        public async Task<string> GetVerificationForDownloadAsync(string uri, string file, Action<string> onCallback)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient { BaseAddress = new Uri(uri) })
                {
                    HttpResponseMessage response = await httpClient.GetAsync(uri);
                    // The body text is returned as sent; VerifyDownloadedFileAsync compares it
                    // with the local hash.
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                onCallback($"{ex}");
                throw;
            }
        }

        public void CancelDownload()
        {
            if (_client != null) _client.CancelDownload();
        }

        private void OnProgressChanged(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage, string file)
        {
            if (_onProgress != null) _onProgress((totalFileSize, totalBytesDownloaded, progressPercentage, file));
        }

        /// <summary>
        /// True only when the fetched text equals Utils.CalculateMd5 of the local file exactly,
        /// case included, so the server must send the same format. Any error yields false.
        /// </summary>
        public async Task<bool> VerifyDownloadedFileAsync(string uri, string file, string downloadedFile, Action<string> callback)
        {
            try
            {
                var result = await GetVerificationForDownloadAsync(uri, file, callback);
                var downloaded = Utils.CalculateMd5(downloadedFile);
                return result == downloaded;
            }
            catch (Exception ex)
            {
                callback($"{ex}");
                return false;
            }

        }

    }
}
