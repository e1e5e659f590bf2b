// Stand-in for the Microsoft.Web.Administration library (the IIS configuration API), written from what
// StormCMS's IIS/IISConfig.cs calls: a site's web configuration, read from and saved to its web.config
// file. A section is the element at its path under <configuration>; its collection items are its <add>
// elements; changes are written when the ServerManager commits.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        readonly string file;
        readonly XDocument document;
        internal bool Changed;

        internal Configuration(string file)
        {
            this.file = file;
            document = File.Exists(file) ? XDocument.Load(file, LoadOptions.PreserveWhitespace) : new XDocument(new XElement("configuration"));
        }

        /// <summary>
        /// Each missing element on the path is created here, so any path gives a section. The real
        /// library takes only sections its schema declares and throws for any other path.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            XElement element = document.Root;
            foreach (string name in sectionPath.Split('/'))
            {
                XElement child = element.Element(name);
                if (child == null)
                    element.Add(child = new XElement(name));
                element = child;
            }
            return new ConfigurationSection(element, this);
        }

        internal void Save()
        {
            if (Changed)
                document.Save(file, SaveOptions.DisableFormatting);
            Changed = false;
        }
    }

    public class ConfigurationElement
    {
        internal readonly XElement Element;
        internal readonly Configuration Owner;

        internal ConfigurationElement(XElement element, Configuration owner)
        {
            Element = element;
            Owner = owner;
        }

        public ConfigurationAttributeCollection Attributes { get { return new ConfigurationAttributeCollection(this); } }

        public ConfigurationElementCollection GetCollection() { return new ConfigurationElementCollection(this); }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element, Configuration owner) : base(element, owner) { }
    }

    public class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
    {
        readonly ConfigurationElement parent;

        internal ConfigurationElementCollection(ConfigurationElement parent) { this.parent = parent; }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            // Only the element's own add children are listed here. The real collection also
            // follows clear and remove elements and merges in entries inherited from parent
            // configuration.
            return parent.Element.Elements("add").Select(e => new ConfigurationElement(e, parent.Owner)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ConfigurationAttributeCollection
    {
        readonly ConfigurationElement element;

        internal ConfigurationAttributeCollection(ConfigurationElement element) { this.element = element; }

        public ConfigurationAttribute this[string name] { get { return new ConfigurationAttribute(element, name); } }
    }

    public class ConfigurationAttribute
    {
        readonly ConfigurationElement element;
        readonly string name;

        internal ConfigurationAttribute(ConfigurationElement element, string name)
        {
            this.element = element;
            this.name = name;
        }

        public object Value
        {
            // This gives the attribute's text, or null when it is absent. The real library returns
            // the value in its schema type, and the schema default when the attribute is unset.
            get { return (string)element.Element.Attribute(name); }
            set
            {
                element.Element.SetAttributeValue(name, value);
                element.Owner.Changed = true;
            }
        }
    }
}
