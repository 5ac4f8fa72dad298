// Stand-in for Microsoft.Web.Administration, IIS's management API, which exists only on Windows
// with IIS. It keeps one in-memory IIS configuration that every ServerManager shares, so the
// program and its tests can create, find, start, stop and remove sites, applications and pools
// where no IIS runs. It has the real API's names for the members FenraVik calls, no more; changes
// take effect at once and CommitChanges has nothing left to do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser,
        ApplicationPoolIdentity
    }

    public sealed class ServerManager : IDisposable
    {
        private static readonly SiteCollection _sites = new();
        private static readonly ApplicationPoolCollection _applicationPools = new();

        public SiteCollection Sites => _sites;
        public ApplicationPoolCollection ApplicationPools => _applicationPools;

        public void CommitChanges()
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class ConfigurationElementCollectionBase<T> : IEnumerable<T>
    {
        protected readonly List<T> Items = new();

        public void Remove(T element) => Items.Remove(element);

        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        public Site this[string name] => Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// bindingInformation is "address:port:host"; the site gets its root application "/".
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            if (this[name] != null) throw new ArgumentException($"Cannot add duplicate collection entry of type 'site' with unique key attribute 'name' set to '{name}'");
            var site = new Site { Name = name };
            site.Bindings.Add(bindingInformation, bindingProtocol);
            site.Applications.Add("/", physicalPath);
            Items.Add(site);
            return site;
        }
    }

    public sealed class Site
    {
        public string Name { get; set; }
        public BindingCollection Bindings { get; } = new();
        public ApplicationCollection Applications { get; } = new();
    }

    public sealed class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            var binding = new Binding { Protocol = bindingProtocol, BindingInformation = bindingInformation };
            Items.Add(binding);
            return binding;
        }
    }

    public sealed class Binding
    {
        public string Protocol { get; set; }
        public string BindingInformation { get; set; }
        public string Host => BindingInformation?.Split(':').Last() ?? string.Empty;
    }

    public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        public Application this[string path] => Items.FirstOrDefault(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// In this stub, physicalPath is ignored, so no application records where its files lie.
        /// The real API's Add also creates the application's root virtual directory at that
        /// physical path.
        /// </summary>
        public Application Add(string path, string physicalPath)
        {
            if (this[path] != null) throw new ArgumentException($"Cannot add duplicate collection entry of type 'application' with unique key attribute 'path' set to '{path}'");
            var application = new Application { Path = path, ApplicationPoolName = "DefaultAppPool" };
            Items.Add(application);
            return application;
        }
    }

    public sealed class Application
    {
        public string Path { get; set; }
        public string ApplicationPoolName { get; set; }
    }

    public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        public ApplicationPool this[string name] => Items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public ApplicationPool Add(string name)
        {
            if (this[name] != null) throw new ArgumentException($"Cannot add duplicate collection entry of type 'add' with unique key attribute 'name' set to '{name}'");
            var pool = new ApplicationPool { Name = name };
            Items.Add(pool);
            return pool;
        }
    }

    /// <summary>
    /// A new pool is started, as IIS starts a pool once its configuration is committed.
    /// </summary>
    public sealed class ApplicationPool
    {
        public string Name { get; set; }
        public ApplicationPoolProcessModel ProcessModel { get; } = new();
        public ObjectState State { get; private set; } = ObjectState.Started;

        public ObjectState Start() => State = ObjectState.Started;

        public ObjectState Stop() => State = ObjectState.Stopped;
    }

    public sealed class ApplicationPoolProcessModel
    {
        public ProcessModelIdentityType IdentityType { get; set; } = ProcessModelIdentityType.ApplicationPoolIdentity;
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
