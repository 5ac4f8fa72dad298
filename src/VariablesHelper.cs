/*
 * Builds an instance's flow connection settings from a single base URI by deriving four endpoint
 * addresses that share one prefix.
 */
using BrariNia.Models;
using System.Windows;
using System.Text.Json;
using DalvaRen;
using Newtonsoft.Json;
using Microsoft.Web.Administration;
using System.Windows.Interop;

namespace BrariNia
{
    public static class VariablesHelper
    {
        public static FlowInstanceInvision GetFlow(string baseUri, string instanceName, string siteNameSuffix, string tenantId)
        {
            // Each address is baseUri, a slash, then the suffix with its own slash if present,
            // then a fixed segment ending in a slash. Base srv with suffix test gives
            // srv/test/anaxes/, and a blank suffix gives srv/anaxes/. A blank baseUri makes all
            // four addresses empty.
            var apiEndpoint = !string.IsNullOrWhiteSpace(baseUri) ? $"{baseUri}/{(string.IsNullOrWhiteSpace(siteNameSuffix) ? string.Empty : siteNameSuffix + "/")}anaxes/" : string.Empty;
            var hostEndpoint = !string.IsNullOrWhiteSpace(baseUri) ? $"{baseUri}/{(string.IsNullOrWhiteSpace(siteNameSuffix) ? string.Empty : siteNameSuffix + "/")}corellia/" : string.Empty;
            var designerBaseUri = !string.IsNullOrWhiteSpace(baseUri) ? $"{baseUri}/{(string.IsNullOrWhiteSpace(siteNameSuffix) ? string.Empty : siteNameSuffix + "/")}designer/" : string.Empty;
            var portalBaseUri = !string.IsNullOrWhiteSpace(baseUri) ? $"{baseUri}/{(string.IsNullOrWhiteSpace(siteNameSuffix) ? string.Empty : siteNameSuffix + "/")}portal/" : string.Empty;

            // The anaxes address becomes the metadata endpoint and the corellia address the
            // execution endpoint, while tenantId and instanceName pass through unchanged.
            return new FlowInstanceInvision
            {
                TenantId = tenantId,
                Api = new FlowApi
                {
                    ExecutionEndpointAddress = hostEndpoint,
                    MetadataEndpointAddress = apiEndpoint
                },
                Designer = new FlowApp
                {
                    BaseUri = designerBaseUri
                },
                Portal = new FlowApp
                {
                    BaseUri = portalBaseUri
                },
                Instance = instanceName
            };
        }
    }
}
