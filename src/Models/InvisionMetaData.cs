/*
 * Describes an InVision instance as a tree of settings groups: general service and port data, the
 * IIS site, the database, the event bus, authentication, file storage, monitoring, the store key
 * and the linked Flow instance. Event bus, authentication and file storage each hold a type string
 * next to one nested group per option. Each of these groups is built on construction, whichever
 * type is chosen. The Datastore classes hold the list of saved instances together with a port
 * counter.
 */
using System.Collections.ObjectModel;

namespace BrariNia.Models
{
    /// <summary>
    /// One InVision instance as the install form, the datastore and the saved configuration hold
    /// it. The lower-case names are the JSON names. Every part exists after construction and its
    /// strings start empty.
    /// </summary>
    public class InvisionMetaData
    {
        /// <summary>
        /// The instance name; it starts as an empty string, not null, like every string in these
        /// classes.
        /// </summary>
        public string instance { get; set; } = "";
        public InvisionGeneral General { get; set; } = new();
        public InvisionIIS IIS { get; set; } = new();
        public InvisionDatabase Database { get; set; } = new();
        public InvisionEventBusSettings EventBusSettings { get; set; } = new();
        public InvisionAuthentication Authentication { get; set; } = new();
        public InvisionFileStorage FileStorage { get; set; } = new();
        public InvisionMonitoring Monitoring { get; set; } = new();
        public InvisionPelrovanStore PelrovanStore { get; set; } = new();
        public FlowInstanceInvision Flow { get; set; } = new();
    }

    public class InvisionGeneral
    {
        public string serviceUser { get; set; } = "";
        public string serviceUserPassword { get; set; } = "";
        public string versionInfo { get; set; } = "";
        public string path { get; set; } = "";
        public string fileName { get; set; } = "";
        /// <summary>
        /// The three ports are plain ints and stay 0 until a value is assigned.
        /// </summary>
        public int dispatcherPort { get; set; }
        public int workerPort { get; set; }
        public int systemWorkerPort { get; set; }
    }

    public class InvisionIIS
    {
        public string websiteName { get; set; } = "";
        public string clientName { get; set; } = "";
        /// <summary>
        /// Whether the client site uses https; it is false by default.
        /// </summary>
        public bool https { get; set; }
    }

    public class InvisionDatabase
    {
        public string databaseServer { get; set; } = "";
        public string databaseName { get; set; } = "";
        public string databaseUser { get; set; } = "";
        public string databasePassword { get; set; } = "";
    }

    public class InvisionEventBusSettings
    {
        /// <summary>
        /// Names which of the two groups below applies. Both groups exist from construction, so
        /// reading the unused one never meets null on a new object.
        /// </summary>
        public string EventBusType { get; set; } = "";
        /// <summary>
        /// Azure Service Bus needs only the queue and topic names, so it uses the base class
        /// directly; RabbitMQ adds its connection settings on top.
        /// </summary>
        public InvisionQueues AzureServiceBus { get; set; } = new();
        public InvisionRabbitMQ RabbitMQ { get; set; } = new();
    }

    /// <summary>
    /// The queue and topic names both event buses use.
    /// </summary>
    public class InvisionQueues
    {
        public string BroadcastTopic { get; set; } = "";
        public string DispatcherQueue { get; set; } = "";
        public string WorkerQueue { get; set; } = "";
        public string SystemWorkerQueue { get; set; } = "";
        public string SchedulerQueue { get; set; } = "";
    }

    /// <summary>
    /// Inherits the five queue and topic names and adds host, virtual host, credentials and a retry
    /// count, which defaults to 0.
    /// </summary>
    public class InvisionRabbitMQ : InvisionQueues
    {
        public string HostName { get; set; } = "";
        public string VirtualHost { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public int RetryCount { get; set; }
    }

    public class InvisionAuthentication
    {
        /// <summary>
        /// Names which of the AzureAD, Windows or IBM groups applies.
        /// </summary>
        public string AuthenticationType { get; set; } = "";
        public InvisionAzureAD AzureAD { get; set; } = new();
        public InvisionWindowsAuthentication Windows { get; set; } = new();
        public InvisionIBM IBM { get; set; } = new();
    }

    public class InvisionAzureAD
    {
        /// <summary>
        /// Two registrations: the client one carries a secret, a tenant and a scope; the designer
        /// one only a client id and a redirect URI.
        /// </summary>
        public InvisionAzureADClient Client { get; set; } = new();
        public InvisionAzureADDesigner Designer { get; set; } = new();
    }

    public class InvisionAzureADClient
    {
        public string clientId { get; set; } = "";
        public string clientSecret { get; set; } = "";
        public string tenant { get; set; } = "";
        public string scope { get; set; } = "";
    }

    public class InvisionAzureADDesigner
    {
        public string clientId { get; set; } = "";
        public string redirectUri { get; set; } = "";
    }

    public class InvisionWindowsAuthentication
    {
        public string ADConnectionString { get; set; } = "";
    }

    public class InvisionIBM
    {
        public string Authority { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
    }

    public class InvisionFileStorage
    {
        /// <summary>
        /// Chooses between the blob storage group and the file system group.
        /// </summary>
        public string StorageType { get; set; } = "";
        public InvisionAzureBlobStorage AzureBlobStorage { get; set; } = new();
        public InvisionFileSystem FileSystem { get; set; } = new();
    }

    public class InvisionAzureBlobStorage
    {
        public string ConnectionString { get; set; } = "";
    }

    public class InvisionFileSystem
    {
        public string Path { get; set; } = "";
    }

    public class InvisionMonitoring
    {
        public string ConnectionString { get; set; } = "";
        /// <summary>
        /// SendInterval is kept as text, not as a number or a TimeSpan.
        /// </summary>
        public string SendInterval { get; set; } = "";
        public string DeploymentId { get; set; } = "";
        public string LicenseId { get; set; } = "";
    }

    public class InvisionPelrovanStore
    {
        public string ApiKey { get; set; } = "";
    }

    /// <summary>
    /// The Flow instance an InVision instance talks to, with the addresses VariablesHelper.GetFlow
    /// builds.
    /// </summary>
    public class FlowInstanceInvision
    {
        public string TenantId { get; set; } = "";
        public string Instance { get; set; } = "";
        /// <summary>
        /// The Flow API's metadata and execution endpoints, held as address strings.
        /// </summary>
        public FlowApi Api { get; set; } = new();
        public FlowApp Designer { get; set; } = new();
        public FlowApp Portal { get; set; } = new();
    }

    public class FlowApi
    {
        public string MetadataEndpointAddress { get; set; } = "";
        public string ExecutionEndpointAddress { get; set; } = "";
    }

    public class FlowApp
    {
        public string BaseUri { get; set; } = "";
    }

    /// <summary>
    /// The saved InVision instances. A new store hands out ports from 5000 on.
    /// </summary>
    public class Datastore
    {
        /// <summary>
        /// Groups saved data by product; InVision is the only one here.
        /// </summary>
        public InVisionDatastore InVision { get; set; } = new();
    }

    public class InVisionDatastore
    {
        /// <summary>
        /// An ObservableCollection, so a bound list follows instances as they are added and
        /// removed.
        /// </summary>
        public ObservableCollection<InvisionMetaData> Instances { get; set; } = new();
        /// <summary>
        /// When the saved JSON carries NextPort, that value replaces the starting 5000.
        /// </summary>
        public int NextPort { get; set; } = 5000;
    }
}
