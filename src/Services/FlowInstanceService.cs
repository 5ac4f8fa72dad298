/*
 * Asks a remote service to create a tenant by posting a JSON request and returns the parsed reply.
 * Any failure, including an HTTP error status, is caught and returned as a null result plus a
 * single "exception" message instead of being thrown. Each call builds and disposes its own
 * HttpClient.
 */
using BrariNia.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

namespace BrariNia.Services
{
    public class FlowInstanceService
    {
        public async Task<(CreateTenantResult, List<Item>)> GetTenantId(
            string baseAddress,
            string suffix,
            string subscriptionId,
            string name,
            string adminUserName,
            string adminFullName,
            string adminEmail,
            Func<string, Task> onMessageReceived)
        {
            // Filled only on failure. A successful call returns a new empty list.
            var messages = new List<Item>();

            try
            {
                using var httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri(baseAddress);

                var tenantRequest = new TenantRequest
                {
                    Name = name,
                    AdminEmail = adminEmail,
                    SubscriptionId = subscriptionId,
                    AdminIdentityId = adminUserName,
                    AdminFullName = adminFullName
                };

                // The callback's Task is discarded and not awaited, so the request goes on without
                // waiting for it. This log text uses default serializer options, so it shows
                // PascalCase names, while PostAsJsonAsync below sends camelCase web-default names.
                _ = onMessageReceived("Requesting tenant: " + JsonSerializer.Serialize(tenantRequest));

                // The path is relative to BaseAddress. A suffix of "v2" gives
                // "v2/anaxes/api/tenants". Under standard Uri rules, if the base address has no
                // trailing slash, its last segment is replaced rather than extended.
                var url = !string.IsNullOrWhiteSpace(suffix) ? suffix + "/anaxes/api/tenants" : "anaxes/api/tenants";

                var response = await httpClient.PostAsJsonAsync(url, tenantRequest);

                if (!response.IsSuccessStatusCode)
                {
                    var status = response.StatusCode;
                    var contentString = await response.Content.ReadAsStringAsync();
                    // A non-success status becomes an exception with the status and body text,
                    // which the catch below turns into a message.
                    throw new Exception(string.Format("Failed getting tenant ({0}): {1}", status, contentString));
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                // Default options match property names case-sensitively unless
                // CreateTenantResult's attributes say otherwise.
                var tenant = JsonSerializer.Deserialize<CreateTenantResult>(responseContent);

                return (tenant, new List<Item>());
            }
            catch (Exception ex)
            {
                // ex.ToString keeps the type, message and stack trace in the message text.
                messages.Add(new Item("exception", ex.ToString()));
                return (null, messages);
            }
        }

        /// <summary>
        /// Request body. AdminIdentityId is filled from the adminUserName argument.
        /// </summary>
        private class TenantRequest
        {
            public string Name { get; set; }
            public string AdminEmail { get; set; }
            public string SubscriptionId { get; set; }
            public string AdminIdentityId { get; set; }
            public string AdminFullName { get; set; }
        }
    }
}
