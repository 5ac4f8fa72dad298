/*
 * Holds the data models of Flow instances: the saved instance record, with its IIS applications
 * and services, and the create or upgrade form that can be filled from such a record. The form's
 * second constructor copies each part of the instance. It puts a new empty part in place of any
 * null database, user, authorization or service bus, so code reading the form can call
 * IsInitialized on every part without a null check. Each part's IsInitialized reports whether its
 * required values are filled. For a user, this means a name plus the PasswordNotEmpty flag, not
 * the encrypted text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrariNia.Models
{
    /// <summary>
    /// One installed Flow instance as Scripts\FlowInstances.json keeps it. Its name is the site
    /// name, or "site.suffix" when the instance lives under a suffix of a shared site.
    /// </summary>
    public class FlowInstance
    {
        /// <summary>
        /// Only Name is set here; every other property stays null until assigned, except
        /// Applications and Services, which start as empty collections.
        /// </summary>
        public FlowInstance(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string SiteName { get; set; }
        public string SiteNameSuffix { get; set; }
        public string BaseUri { get; set; }
        public string Protocol { get; set; }
        public string Host { get; set; }
        public string Version { get; set; }
        public string DefaultTenantId { get; set; }
        public FlowDatabase Database { get; set; }
        public FlowUser DatabaseUser { get; set; }
        public FlowUser ServiceUser { get; set; }
        public FlowAuthorization Authorization { get; set; }
        public FlowServiceBus ServiceBus { get; set; }
        public Encryption Encryption { get; set; }
        public List<ApiKey> ApiKeys { get; set; }
        public ObservableCollection<ApplicationInstance> Applications { get; set; } = new();
        public ObservableCollection<ServiceInstance> Services { get; set; } = new();
    }

    public class ApplicationInstance
    {
        /// <summary>
        /// The application's path in its site without the leading slash: "suffix/anaxes" or
        /// "anaxes".
        /// </summary>
        public string ApplicationName { get; set; }
        /// <summary>
        /// The pool this application runs in; IISService starts, stops and checks the instance
        /// through these pool names.
        /// </summary>
        public string ApplicationPoolName { get; set; }
    }

    public class ServiceInstance
    {
        public string ShortName { get; set; }
        public string Description { get; set; }
    }

    public class Encryption
    {
        /// <summary>
        /// Both values are taken as given; EncryptionService.Generate supplies them as Base64 text
        /// of a new AES key and IV.
        /// </summary>
        public Encryption(string key, string vector)
        {
            Key = key;
            Vector = vector;
        }

        public string Key { get; set; }
        public string Vector { get; set; }
    }

    public class ApiKey
    {
        /// <summary>
        /// The lower-case names match the wire names, since CreateTenantResult.apiKeys reads a list
        /// of these with default System.Text.Json options.
        /// </summary>
        public string policyType { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// The create or upgrade dialog's form. A create form starts empty; the upgrade form starts
    /// with the values of the instance it upgrades.
    /// </summary>
    public class NewFlowInstanceForm
    {
        /// <summary>
        /// The JsonConstructor attribute makes Newtonsoft.Json build a saved form through this
        /// constructor; the property initializers run first, and the JSON values then replace them
        /// through the setters.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public NewFlowInstanceForm(string path)
        {
        }

        /// <summary>
        /// InstallType, InstallVersion and the subscription fields are not copied from the
        /// instance: InstallType stays Current and the others stay null.
        /// </summary>
        public NewFlowInstanceForm(string path, FlowInstance instance) : this(path)
        {
            Site = instance.SiteName;
            SiteSuffix = instance.SiteNameSuffix;
            InstanceName = instance.Name;
            Protocol = instance.Protocol;
            Host = instance.Host;
            DefaultTenantId = instance.DefaultTenantId;
            // Encryption and ApiKeys are assigned by reference, so the form and the instance share
            // the same objects, and either may be null.
            Encryption = instance.Encryption;
            ApiKeys = instance.ApiKeys;
            Database = instance.Database ?? new();
            DatabaseUser = instance.DatabaseUser ?? new();
            ServiceUser = instance.ServiceUser ?? new();
            Authorization = instance.Authorization ?? new();
            ServiceBus = instance.ServiceBus ?? new();
        }

        public string Site { get; set; }
        public string SiteSuffix { get; set; }
        public string InstanceName { get; set; }
        /// <summary>
        /// A new form defaults to the Current install type.
        /// </summary>
        public InstallType InstallType { get; set; } = InstallType.Current;
        public string InstallVersion { get; set; }
        public string Protocol { get; set; }
        public string Host { get; set; }
        public string DefaultTenantId { get; set; }
        public Encryption Encryption { get; set; }
        public List<ApiKey> ApiKeys { get; set; }
        public string SubscriptionId { get; set; }
        public string SubscriptionOID { get; set; }
        public string SubscriptionName { get; set; }
        public string SubscriptionEmail { get; set; }
        public FlowDatabase Database { get; set; } = new();
        public FlowUser DatabaseUser { get; set; } = new();
        public FlowUser ServiceUser { get; set; } = new();
        public FlowAuthorization Authorization { get; set; } = new();
        public FlowServiceBus ServiceBus { get; set; } = new();
    }

    public class FlowDatabase
    {
        public string DatabaseServerName { get; set; }
        public string DatabaseName { get; set; }

        /// <summary>
        /// Both names are required, and a name holding only whitespace counts as missing.
        /// </summary>
        public bool IsInitialized() => !string.IsNullOrWhiteSpace(DatabaseServerName) && !string.IsNullOrWhiteSpace(DatabaseName);
    }

    /// <summary>
    /// A user and its password, kept encrypted (DalvaRen.EncryptPassword).
    /// </summary>
    public class FlowUser
    {
        public string UserName { get; set; }
        public string EncryptedUserPassword { get; set; }
        /// <summary>
        /// IsInitialized reads this flag, not EncryptedUserPassword, to decide whether a password
        /// is present.
        /// </summary>
        public bool PasswordNotEmpty { get; set; }

        public bool IsInitialized() => !string.IsNullOrWhiteSpace(UserName) && PasswordNotEmpty;
    }

    public class FlowAuthorization
    {
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        /// <summary>
        /// All three values are required; any one that is empty or whitespace makes the part
        /// uninitialized.
        /// </summary>
        public bool IsInitialized() => !string.IsNullOrWhiteSpace(Authority) && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
    }

    public class FlowServiceBus
    {
        public string ExecutionQueue { get; set; }
        public string BroadcastTopic { get; set; }

        /// <summary>
        /// Both the execution queue and the broadcast topic are required.
        /// </summary>
        public bool IsInitialized() => !string.IsNullOrWhiteSpace(ExecutionQueue) && !string.IsNullOrWhiteSpace(BroadcastTopic);
    }
}
