using System.Collections.Generic;

namespace BrariNia.Models
{
    /// <summary>
    /// Answers of the store and of Flow, read with default System.Text.Json options: these
    /// lower-case names are the wire names.
    /// </summary>
    public class SystemEntity
    {
        public string blobName { get; set; }
        public string version { get; set; }
    }

    public class InstallationManagerEntity
    {
        public string version { get; set; }
        public string blobName { get; set; }
    }

    public class CreateTenantResult
    {
        public CreatedTenant tenant { get; set; }
        public List<ApiKey> apiKeys { get; set; }
    }

    public class CreatedTenant
    {
        public string id { get; set; }
    }

    public class DownloadResult
    {
        public Download Download { get; set; }
        public byte[] Bytes { get; set; }
    }

    /// <summary>
    /// An InVision instance that is connected to a Flow instance.
    /// </summary>
    public class InvisionFlowInstance
    {
        public InvisionFlowInstance(string instance, string flowInstance)
        {
            Instance = instance;
            FlowInstance = flowInstance;
        }

        public string Instance { get; }
        public string FlowInstance { get; }
    }

    public class RequestDeleteFlowInstanceResponse
    {
        public bool Delete { get; set; }
        public bool DeleteDatabase { get; set; }
        public bool DeleteWebsite { get; set; }
        public FlowInstance FlowInstance { get; set; }
        public string UnzipFolder { get; set; }
    }
}
