/*
 * Tests GetTenantId against a one-shot HttpListener on a free loopback port. The request must go
 * to {suffix}/anaxes/api/tenants under the base address, with the subscription id in its body. A
 * 200 answer is parsed into the tenant id and API keys with no errors. A 500 answer gives no
 * tenant and one error naming the status and quoting the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrariNia.Services;
using Xunit;

namespace FenraVik.Tests
{
    public class FlowInstanceServiceTests
    {
        /// <summary>
        /// A Flow answering one tenant request on loopback; hands back the path and body it got.
        /// </summary>
        private static async Task<(string path, string body)> AnswerOnceAsync(HttpListener listener, int status, string answer)
        {
            // Only one request is answered; it is awaited after the service call, to hand back
            // what the server received.
            var context = await listener.GetContextAsync();
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.StatusCode = status;
            // Disposing the writer flushes and closes the output stream, which ends the response.
            using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write(answer);
            return (context.Request.Url.AbsolutePath, body);
        }

        private static HttpListener Listen(out string baseAddress)
        {
            // Port 0 lets the system choose a free port. Its number is read, and the port is
            // released for the HttpListener prefix.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            baseAddress = $"http://localhost:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(baseAddress);
            listener.Start();
            return listener;
        }

        [Fact]
        public async Task TenantIsRequestedUnderTheSuffixAndRead()
        {
            using var listener = Listen(out var baseAddress);
            // The answer is started before the call, so the listener is already waiting when the
            // request arrives.
            var flow = AnswerOnceAsync(listener, 200, "{\"tenant\":{\"id\":\"t-42\"},\"apiKeys\":[{\"policyType\":\"Invision\",\"value\":\"k1\"}]}");

            var (tenant, errors) = await new FlowInstanceService().GetTenantId(baseAddress, "test", "sub", "Main.test", "oid", "Admin", "admin@example.test", m => Task.CompletedTask);

            var request = await flow;
            // The suffix "test" gives "/test/anaxes/api/tenants"; the empty suffix below gives
            // "/anaxes/api/tenants" with no doubled slash.
            Assert.Equal("/test/anaxes/api/tenants", request.path);
            Assert.Contains("\"subscriptionId\":\"sub\"", request.body);
            Assert.Empty(errors);
            Assert.Equal("t-42", tenant.tenant.id);
            Assert.Equal("k1", tenant.apiKeys[0].value);
        }

        [Fact]
        public async Task RefusedRequestGivesNoTenantAndTheServersReason()
        {
            using var listener = Listen(out var baseAddress);
            var flow = AnswerOnceAsync(listener, 500, "subscription unknown");

            var (tenant, errors) = await new FlowInstanceService().GetTenantId(baseAddress, "", "sub", "Main", "oid", "Admin", "admin@example.test", m => Task.CompletedTask);

            Assert.Equal("/anaxes/api/tenants", (await flow).path);
            Assert.Null(tenant);
            // The reason shows the status as its enum name, InternalServerError for 500, followed
            // by the body text.
            Assert.Contains("Failed getting tenant (InternalServerError): subscription unknown", Assert.Single(errors).value);
        }
    }
}
