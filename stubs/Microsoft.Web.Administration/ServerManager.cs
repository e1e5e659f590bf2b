// Stand-in for the Microsoft.Web.Administration library (the IIS configuration API), written from what
// StormCMS's IIS/IISConfig.cs calls. IIS cannot run here, so the server is kept in this process: its
// configuration (sites with their bindings and root application, application pools) is an XML tree in
// memory. Each ServerManager works on its own copy; CommitChanges makes that copy the one the next
// ServerManager starts from. A site's web configuration is the web.config file in its physical path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        static readonly object sync = new object();
        static XElement server = new XElement("applicationHost", new XElement("sites"), new XElement("applicationPools"));
        internal static readonly HashSet<string> StartedSites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        readonly XElement config;
        readonly Dictionary<string, Configuration> webConfigs = new Dictionary<string, Configuration>(StringComparer.OrdinalIgnoreCase);

        public ServerManager()
        {
            lock (sync) config = new XElement(server);
        }

        public SiteCollection Sites { get { return new SiteCollection(config.Element("sites"), this); } }

        public ApplicationPoolCollection ApplicationPools { get { return new ApplicationPoolCollection(config.Element("applicationPools")); } }

        public void CommitChanges()
        {
            lock (sync) server = new XElement(config);
            foreach (Configuration webConfig in webConfigs.Values)
                webConfig.Save();
        }

        internal Configuration GetWebConfiguration(string physicalPath)
        {
            string file = Path.Combine(Environment.ExpandEnvironmentVariables(physicalPath), "web.config");
            Configuration webConfig;
            if (!webConfigs.TryGetValue(file, out webConfig))
                webConfigs[file] = webConfig = new Configuration(file);
            return webConfig;
        }

        // Starting, stopping and recycling act on the running server at once, on what has been committed.
        internal static void Run(string kind, string name, Action action)
        {
            lock (sync)
            {
                if (!server.Descendants(kind).Any(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(String.Format("The {0} '{1}' is not on the server.", kind, name));
                action();
            }
        }
    }

    public class SiteCollection
    {
        readonly XElement sites;
        readonly ServerManager manager;

        internal SiteCollection(XElement sites, ServerManager manager)
        {
            this.sites = sites;
            this.manager = manager;
        }

        public Site this[string name]
        {
            get
            {
                XElement site = sites.Elements("site").FirstOrDefault(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
                return site == null ? null : new Site(site, manager);
            }
        }

        /// <summary>
        /// The new site gets no id attribute here, unlike the real library, which assigns each
        /// added site a new id.
        /// </summary>
        public Site Add(string name, string physicalPath, int port)
        {
            if (this[name] != null)
                throw new ArgumentException(String.Format("Site '{0}' already exists.", name));
            XElement site = new XElement("site", new XAttribute("name", name),
                new XElement("bindings", new XElement("binding", new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:" + port + ":"))),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))));
            sites.Add(site);
            return new Site(site, manager);
        }
    }

    public class Site
    {
        readonly XElement site;
        readonly ServerManager manager;

        internal Site(XElement site, ServerManager manager)
        {
            this.site = site;
            this.manager = manager;
        }

        string Name { get { return (string)site.Attribute("name"); } }

        public bool ServerAutoStart
        {
            get { return (bool?)site.Attribute("serverAutoStart") ?? true; }
            set { site.SetAttributeValue("serverAutoStart", value); }
        }

        public BindingCollection Bindings { get { return new BindingCollection(site.Element("bindings")); } }

        public ApplicationCollection Applications { get { return new ApplicationCollection(site); } }

        /// <summary>
        /// Starting or stopping only adds the name to StartedSites or removes it. The real calls
        /// act on the site in IIS and return an ObjectState, while these return nothing.
        /// </summary>
        public void Start() { ServerManager.Run("site", Name, () => ServerManager.StartedSites.Add(Name)); }

        public void Stop() { ServerManager.Run("site", Name, () => ServerManager.StartedSites.Remove(Name)); }

        public Configuration GetWebConfiguration()
        {
            XElement root = site.Elements("application").First(e => (string)e.Attribute("path") == "/")
                .Elements("virtualDirectory").First(e => (string)e.Attribute("path") == "/");
            // Only the web.config file in the site's root physical path is read and saved. The
            // real site configuration also takes in settings inherited from the server level.
            return manager.GetWebConfiguration((string)root.Attribute("physicalPath"));
        }
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        readonly XElement bindings;

        internal BindingCollection(XElement bindings) { this.bindings = bindings; }

        public void Clear() { bindings.RemoveNodes(); }

        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            XElement binding = new XElement("binding", new XAttribute("protocol", bindingProtocol), new XAttribute("bindingInformation", bindingInformation));
            bindings.Add(binding);
            return new Binding(binding);
        }

        public void RemoveAt(int index) { bindings.Elements("binding").ElementAt(index).Remove(); }

        public IEnumerator<Binding> GetEnumerator() { return bindings.Elements("binding").Select(e => new Binding(e)).ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Binding
    {
        readonly XElement binding;

        internal Binding(XElement binding) { this.binding = binding; }

        /// <summary>The host name of "address:port:host".</summary>
        public string Host
        {
            get
            {
                string information = (string)binding.Attribute("bindingInformation");
                return information.Substring(information.LastIndexOf(':') + 1);
            }
        }
    }

    public class ApplicationCollection
    {
        readonly XElement site;

        internal ApplicationCollection(XElement site) { this.site = site; }

        public Application this[int index] { get { return new Application(site.Elements("application").ElementAt(index)); } }
    }

    public class Application
    {
        readonly XElement application;

        internal Application(XElement application) { this.application = application; }

        public string ApplicationPoolName
        {
            get { return (string)application.Attribute("applicationPool"); }
            set { application.SetAttributeValue("applicationPool", value); }
        }
    }

    public class ApplicationPoolCollection
    {
        readonly XElement pools;

        internal ApplicationPoolCollection(XElement pools) { this.pools = pools; }

        public ApplicationPool this[string name]
        {
            get
            {
                XElement pool = pools.Elements("applicationPool").FirstOrDefault(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
                return pool == null ? null : new ApplicationPool(pool);
            }
        }

        public ApplicationPool Add(string name)
        {
            if (this[name] != null)
                throw new ArgumentException(String.Format("Application pool '{0}' already exists.", name));
            XElement pool = new XElement("applicationPool", new XAttribute("name", name));
            pools.Add(pool);
            return new ApplicationPool(pool);
        }
    }

    public class ApplicationPool
    {
        readonly XElement pool;

        internal ApplicationPool(XElement pool) { this.pool = pool; }

        public string ManagedRuntimeVersion
        {
            get { return (string)pool.Attribute("managedRuntimeVersion"); }
            set { pool.SetAttributeValue("managedRuntimeVersion", value); }
        }

        /// <summary>No worker process runs here, so a recycle only needs the pool to be on the server.</summary>
        public void Recycle() { ServerManager.Run("applicationPool", (string)pool.Attribute("name"), () => { }); }
    }
}
