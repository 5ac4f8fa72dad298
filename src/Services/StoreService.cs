/*
 * Queries a store web service for installable versions through one HttpClient bound to the
 * service's base address. GetSystemVersionsAsync returns the version list for a system and install
 * type and throws on an error status. GetLatestInstallationManagerVersionAsync compares the latest
 * installation manager version with the running one and reports the outcome only through its
 * callback.
 */
using BrariNia.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace BrariNia.Services
{
    public class StoreService
    {
        private HttpClient _httpClient;
        public StoreService(string baseUri)
        {
            // Request paths are relative, so baseUri needs a trailing slash for them to be
            // appended rather than replace its last segment.
            _httpClient = new HttpClient { BaseAddress = new Uri(baseUri) };
        }

        internal async Task<List<SystemEntity>?> GetSystemVersionsAsync(PelrovanSystem system, InstallType installType)
        {
            try
            {
                // Enum names form the path, for example systems/X/Full.
                var response = await _httpClient.GetAsync($"systems/{system}/{installType}");
                if (!response.IsSuccessStatusCode)
                {
                    var responseString = string.Empty;
                    var content = await response.Content.ReadAsStringAsync();
                    if (content != null)
                    {
                        // Keeps up to 11 characters from the first "status", matched without case.
                        // A body of {"status":404} gives status":404 in the message.
                        if (content.ToLower()?.Contains("status") == true) responseString = content.Substring(content.ToLower().IndexOf("status"), Math.Min(11, content.Length - content.ToLower().IndexOf("status")));
                    }
                    if (responseString.Length > 15) responseString = responseString.Substring(0, 15);
                    throw new Exception($"Failed getting versions ({response.StatusCode}): {responseString}");
                }
                else
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // A body of null deserializes to null, which is returned as is.
                    var result = JsonSerializer.Deserialize<List<SystemEntity>>(content);
                    return result;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The tuple carries isReady, true when the query succeeded; available, true only when a
        /// newer version exists; then a message, the version and the file name.
        /// </summary>
        internal async Task GetLatestInstallationManagerVersionAsync(Action<(bool isReady, bool available, string description, string version, string file)> callback, string currentVersion)
        {
            try
            {
                var response = await _httpClient.GetAsync("installationmanager/latest");
                if (!response.IsSuccessStatusCode)
                {
                    var responseString = string.Empty;
                    var content = await response.Content.ReadAsStringAsync();
                    if (content != null)
                    {
                        if (content.ToLower()?.Contains("status") == true) responseString = content.Substring(content.ToLower().IndexOf("status"), Math.Min(11, content.Length - content.ToLower().IndexOf("status")));
                    }
                    if (responseString.Length > 15) responseString = responseString.Substring(0, 15);
                    throw new Exception($"Failed getting latest version ({response.StatusCode}): {responseString}");

                }
                else
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<InstallationManagerEntity>(content);

                    // Only a strictly greater version counts as an update; an equal or older one
                    // reports not available.
                    if (Tools.StringToVersionConverter.Convert(result.version) > Tools.StringToVersionConverter.Convert(currentVersion))
                    {
                        callback((true, true, $"Version {result.version} is available. It is highly recommended that you install it.", result.version, result.blobName));
                    }
                    else
                    {
                        callback((true, false, string.Empty, string.Empty, string.Empty));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an error status or a body that does not parse, reports
                // isReady false with the exception message.
                callback((false, false, ex.Message, string.Empty, string.Empty));
            }
        }
    }
}
