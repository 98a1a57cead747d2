// Stand-in for the IIS configuration API (Microsoft.Web.Administration), which is not served
// here. It holds only the members the instrumentation setup tool calls. The configuration is an
// applicationHost.config XML file whose path comes from the IIS_APPLICATIONHOST_CONFIG
// environment variable (default: %windir%\System32\inetsrv\config\applicationHost.config);
// CommitChanges writes it back. The run state of pools and sites is kept for the whole process,
// so every ServerManager sees it: pools start Started unless autoStart="false", a pool takes
// POOL_STOP_MILLISECONDS to stop (its worker process shutting down) and POOL_START_MILLISECONDS
// to start; sites stop and start at once.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml;

    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    /// <summary>
    /// Unlike the library's ServerManager, this class does not implement IDisposable, so it cannot
    /// be used in a using block.
    /// </summary>
    public sealed class ServerManager
    {
        public const string CONFIG_PATH_VARIABLE = "IIS_APPLICATIONHOST_CONFIG";
        public const int POOL_STOP_MILLISECONDS = 1500;
        public const int POOL_START_MILLISECONDS = 500;

        private static readonly Dictionary<string, ObjectState> _states = new Dictionary<string, ObjectState>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);
        private readonly string _path;
        private readonly XmlDocument _document = new XmlDocument();

        public ServerManager()
        {
            _path = Environment.GetEnvironmentVariable(CONFIG_PATH_VARIABLE);
            if (string.IsNullOrEmpty(_path))
            {
                _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config");
            }
            _document.PreserveWhitespace = true;
            _document.Load(_path);
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(GetApplicationHostConfiguration().GetSection("system.applicationHost/applicationPools")); }
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(GetApplicationHostConfiguration().GetSection("system.applicationHost/sites")); }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(_document);
        }

        public void CommitChanges()
        {
            _document.Save(_path);
        }

        internal static ObjectState GetState(string key, bool autoStart)
        {
            lock (_states)
            {
                ObjectState state;
                return _states.TryGetValue(key, out state) ? state : (autoStart ? ObjectState.Started : ObjectState.Stopped);
            }
        }

        /// <summary>
        /// Sets the state now, and to final after delay milliseconds unless it changed meanwhile.
        /// </summary>
        internal static ObjectState SetState(string key, ObjectState now, ObjectState final, int delay)
        {
            lock (_states)
            {
                _states[key] = delay > 0 ? now : final;
            }
            if (delay > 0)
            {
                lock (_states)
                {
                    // Kept here so that the timer is not collected before it fires.
                    _timers[key] = new Timer(_ =>
                    {
                        lock (_states)
                        {
                            if (_states[key] == now)
                                _states[key] = final;
                        }
                    }, null, delay, Timeout.Infinite);
                }
            }
            return GetState(key, true);
        }
    }

    public sealed class Configuration
    {
        private readonly XmlDocument _document;

        internal Configuration(XmlDocument document)
        {
            _document = document;
        }

        /// <summary>
        /// The section at configuration/path, or under configuration/location; made when absent.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            string xpath = sectionPath.Replace('\\', '/');
            XmlElement element = _document.DocumentElement.SelectSingleNode(xpath) as XmlElement
                ?? _document.DocumentElement.SelectSingleNode("location/" + xpath) as XmlElement;
            if (element == null)
            {
                XmlElement parent = _document.DocumentElement;
                foreach (string name in xpath.Split('/'))
                {
                    XmlElement child = parent[name] ?? (XmlElement)parent.AppendChild(_document.CreateElement(name));
                    parent = child;
                }
                element = parent;
            }
            return new ConfigurationSection(element);
        }
    }

    public class ConfigurationElement
    {
        /// <summary>
        /// Schema defaults of the attributes the callers read; their type gives the value's type.
        /// </summary>
        private static readonly Dictionary<string, object> _defaults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "identityType", ProcessModelIdentityType.ApplicationPoolIdentity },
            { "userName", string.Empty },
            { "shutdownTimeLimit", TimeSpan.FromSeconds(90) },
            { "startupTimeLimit", TimeSpan.FromSeconds(90) },
            { "managedRuntimeVersion", "v4.0" },
            { "enable32BitAppOnWin64", false },
            { "autoStart", true },
            { "serverAutoStart", true }
        };

        internal ConfigurationElement(XmlElement element)
        {
            Element = element;
        }

        internal XmlElement Element { get; private set; }

        public string ElementTagName
        {
            get { return Element.Name; }
        }

        public ConfigurationAttributeCollection Attributes
        {
            get { return new ConfigurationAttributeCollection(this); }
        }

        public object this[string attributeName]
        {
            get { return GetAttributeValue(attributeName); }
            // The stub accepts any attribute name and stores the value as text, with booleans
            // written in lowercase. The library's element checks names and value types against the
            // IIS schema and throws for unknown ones.
            set { Element.SetAttribute(AttributeName(attributeName), value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); }
        }

        public ConfigurationAttribute GetAttribute(string attributeName)
        {
            return new ConfigurationAttribute(this, AttributeName(attributeName));
        }

        /// <summary>
        /// The attribute's value typed by the schema, its default when absent, or null.
        /// </summary>
        public object GetAttributeValue(string attributeName)
        {
            string name = AttributeName(attributeName);
            object fallback;
            // Only the attributes listed in _defaults get a default and a type. Any other
            // attribute gives null when it is absent and a string when it is present, whereas the
            // library gives every schema attribute its schema default and type.
            _defaults.TryGetValue(name, out fallback);
            if (!Element.HasAttribute(name))
                return fallback;
            string text = Element.GetAttribute(name);
            if (fallback is TimeSpan)
                return TimeSpan.Parse(text);
            if (fallback is bool)
                return bool.Parse(text);
            if (fallback is Enum)
                return Enum.Parse(fallback.GetType(), text, true);
            return text;
        }

        /// <summary>
        /// The child element with this tag, made when absent.
        /// </summary>
        public ConfigurationElement GetChildElement(string elementName)
        {
            XmlElement child = Element.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => string.Equals(e.Name, elementName, StringComparison.OrdinalIgnoreCase))
                ?? (XmlElement)Element.AppendChild(Element.OwnerDocument.CreateElement(elementName));
            return new ConfigurationElement(child);
        }

        internal IEnumerable<XmlElement> Children(string tag)
        {
            return Element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == tag);
        }

        /// <summary>
        /// Attribute names match without regard to case, as the existing attribute spells it.
        /// </summary>
        private string AttributeName(string attributeName)
        {
            XmlAttribute existing = Element.Attributes.OfType<XmlAttribute>().FirstOrDefault(a => string.Equals(a.Name, attributeName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing.Name;
            string known = _defaults.Keys.FirstOrDefault(k => string.Equals(k, attributeName, StringComparison.OrdinalIgnoreCase));
            return known ?? attributeName;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ConfigurationElement;
            return other != null && other.Element == Element;
        }

        public override int GetHashCode()
        {
            return Element.GetHashCode();
        }
    }

    public sealed class ConfigurationAttribute
    {
        private readonly ConfigurationElement _element;

        internal ConfigurationAttribute(ConfigurationElement element, string name)
        {
            _element = element;
            Name = name;
        }

        public string Name { get; private set; }

        public object Value
        {
            get { return _element.GetAttributeValue(Name); }
        }
    }

    public sealed class ConfigurationAttributeCollection
    {
        private readonly ConfigurationElement _element;

        internal ConfigurationAttributeCollection(ConfigurationElement element)
        {
            _element = element;
        }

        public ConfigurationAttribute this[string attributeName]
        {
            get { return _element.GetAttribute(attributeName); }
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement element) : base(element) { }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Element);
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XmlElement element) : base(element) { }

        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(Element.OwnerDocument.CreateElement(elementTagName));
        }

        public void Add(ConfigurationElement element)
        {
            Element.AppendChild(element.Element);
        }

        public void Remove(ConfigurationElement element)
        {
            Element.RemoveChild(element.Element);
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return Element.ChildNodes.OfType<XmlElement>().Select(e => new ConfigurationElement(e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class ApplicationPoolCollection : IEnumerable<ApplicationPool>
    {
        private readonly ConfigurationSection _section;

        internal ApplicationPoolCollection(ConfigurationSection section)
        {
            _section = section;
        }

        /// <summary>
        /// The pool of that name, or null.
        /// </summary>
        public ApplicationPool this[string name]
        {
            get { return this.FirstOrDefault(pool => string.Equals(pool.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<ApplicationPool> GetEnumerator()
        {
            return _section.Children("add").Select(e => new ApplicationPool(e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XmlElement element) : base(element) { }

        public string Name
        {
            get { return (string)GetAttributeValue("name"); }
        }

        public string ManagedRuntimeVersion
        {
            get { return (string)GetAttributeValue("managedRuntimeVersion"); }
        }

        public bool Enable32BitAppOnWin64
        {
            get { return (bool)GetAttributeValue("enable32BitAppOnWin64"); }
        }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel(GetChildElement("processModel").Element); }
        }

        public ObjectState State
        {
            get { return ServerManager.GetState("pool:" + Name, (bool)GetAttributeValue("autoStart")); }
        }

        public ObjectState Stop()
        {
            return ServerManager.SetState("pool:" + Name, ObjectState.Stopping, ObjectState.Stopped, ServerManager.POOL_STOP_MILLISECONDS);
        }

        public ObjectState Start()
        {
            return ServerManager.SetState("pool:" + Name, ObjectState.Starting, ObjectState.Started, ServerManager.POOL_START_MILLISECONDS);
        }
    }

    public sealed class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XmlElement element) : base(element) { }

        public ProcessModelIdentityType IdentityType
        {
            get { return (ProcessModelIdentityType)GetAttributeValue("identityType"); }
        }

        public string UserName
        {
            get { return (string)GetAttributeValue("userName"); }
        }
    }

    public sealed class SiteCollection : IEnumerable<Site>
    {
        private readonly ConfigurationSection _section;

        internal SiteCollection(ConfigurationSection section)
        {
            _section = section;
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return _section.Children("site").Select(e => new Site(e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Site : ConfigurationElement
    {
        internal Site(XmlElement element) : base(element) { }

        public string Name
        {
            get { return (string)GetAttributeValue("name"); }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(this); }
        }

        public ObjectState State
        {
            get { return ServerManager.GetState("site:" + Name, (bool)GetAttributeValue("serverAutoStart")); }
        }

        public ObjectState Stop()
        {
            return ServerManager.SetState("site:" + Name, ObjectState.Stopped, ObjectState.Stopped, 0);
        }

        public ObjectState Start()
        {
            return ServerManager.SetState("site:" + Name, ObjectState.Started, ObjectState.Started, 0);
        }
    }

    public sealed class ApplicationCollection : IEnumerable<Application>
    {
        private readonly Site _site;

        internal ApplicationCollection(Site site)
        {
            _site = site;
        }

        public IEnumerator<Application> GetEnumerator()
        {
            XmlElement defaults = _site.Element.ParentNode["applicationDefaults"];
            string defaultPool = defaults != null && defaults.HasAttribute("applicationPool") ? defaults.GetAttribute("applicationPool") : "DefaultAppPool";
            return _site.Children("application").Select(e => new Application(e, defaultPool)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Application : ConfigurationElement
    {
        private readonly string _defaultPool;

        internal Application(XmlElement element, string defaultPool) : base(element)
        {
            _defaultPool = defaultPool;
        }

        public string ApplicationPoolName
        {
            get { return Element.HasAttribute("applicationPool") ? Element.GetAttribute("applicationPool") : _defaultPool; }
        }
    }
}
