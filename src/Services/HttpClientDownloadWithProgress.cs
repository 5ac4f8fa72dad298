/*
 * Streams one URL into a file and reports progress through an event. StartDownload refuses to
 * start while a run is active, replaces the HttpClient, reads only the headers before streaming
 * the body chunk by chunk to disk, and reports Success or Cancelled. CancelDownload sets a flag
 * that the copy loop checks after each chunk. Dispose releases the current HttpClient.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BrariNia.Services
{
    public class HttpClientDownloadWithProgress : IDisposable
    {
        private readonly string _downloadUrl;
        private readonly string _destinationFilePath;
        /// <summary>
        /// Passed unchanged to every progress event, so a handler can tell which file it refers to.
        /// </summary>
        private readonly string _file;

        private HttpClient _httpClient;
        private bool _cancelled;
        private bool _isRunning;

        public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage, string file);

        public event ProgressChangedHandler ProgressChanged;

        public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath, string file)
        {
            _downloadUrl = downloadUrl;
            _destinationFilePath = destinationFilePath;
            _file = file;
        }

        public async Task<Download> StartDownload()
        {
            try
            {
                // A second call during a run returns Running at once and does not touch the file.
                if (_isRunning) return Download.Running;

                _isRunning = true;
                _cancelled = false;

                // Any client from an earlier run is disposed before a new one is made.
                _httpClient?.Dispose();
                _httpClient = new HttpClient { Timeout = TimeSpan.FromDays(1) };

                // ResponseHeadersRead returns once headers arrive, so the body is read as a stream
                // instead of being buffered in memory first.
                using (var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    await DownloadFileFromHttpResponseMessage(response);

                _isRunning = false;

                // Cancelled is reported when the flag was set during the copy, even though a
                // partial file is left on disk.
                if (_cancelled) return Download.Cancelled;
                return Download.Success;
            }
            catch (Exception)
            {
                // A failed download is over too, so a later start runs again.
                _isRunning = false;
                throw;
            }
        }

        public void CancelDownload()
        {
            _cancelled = true;
            _isRunning = false;
        }

        private async Task DownloadFileFromHttpResponseMessage(HttpResponseMessage response)
        {
            // A 404 gets its own message. Any other failing status throws from
            // EnsureSuccessStatusCode.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new Exception("Version does not exists any more, please upgrade your instance.");
            }

            response.EnsureSuccessStatusCode();

            // Null when the server sends no Content-Length. Progress events then carry no
            // percentage.
            var totalBytes = response.Content.Headers.ContentLength;

            using (var contentStream = await response.Content.ReadAsStreamAsync())
                await ProcessContentStream(totalBytes, contentStream);
        }

        private async Task ProcessContentStream(long? totalDownloadSize, Stream contentStream)
        {
            try
            {

                long totalBytesRead = 0L;
                long readCount = 0L;
                var buffer = new byte[8192];
                var isMoreToRead = true;

                // FileMode.Create truncates an existing file. The final true requests asynchronous
                // file I/O.
                using (var fileStream = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    do
                    {
                        var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                        if (bytesRead == 0)
                        {
                            // At end of stream one last event is raised with the final byte count.
                            // The continue jumps to the loop test, which is now false, so the loop
                            // ends. A cancelled run exits without this final event.
                            isMoreToRead = false;
                            TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                            continue;
                        }

                        await fileStream.WriteAsync(buffer, 0, bytesRead);

                        totalBytesRead += bytesRead;
                        readCount += 1;

                        // Events fire every 100 reads. With an 8192-byte buffer that is at most
                        // 819,200 bytes between events, and less when reads return short chunks.
                        if (readCount % 100 == 0)
                            TriggerProgressChanged(totalDownloadSize, totalBytesRead);

                    } while (isMoreToRead && !_cancelled);
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        private void TriggerProgressChanged(long? totalDownloadSize, long totalBytesRead)
        {
            if (ProgressChanged == null)
                return;

            double? progressPercentage = null;
            if (totalDownloadSize.HasValue)
                progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize.Value * 100, 2);

            ProgressChanged(totalDownloadSize, totalBytesRead, progressPercentage, _file);
        }

        public void Dispose()
        {
            // Only the client is released. Dispose does not set the cancel flag or stop a copy
            // that is running.
            _httpClient?.Dispose();
        }
    }
}
