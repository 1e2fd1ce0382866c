// Stand-in for Microsoft.Web.Administration.ConfigurationElement and its attribute, child-element
// and collection types (the IIS configuration API, Windows only). Only the members the product
// calls. Elements live in memory: a server with no IIS has no stored configuration to read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        private readonly Dictionary<string, ConfigurationAttribute> attributes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ConfigurationElementCollection> collections = new(StringComparer.OrdinalIgnoreCase);

        public ConfigurationElement() : this(null)
        {
        }

        public ConfigurationElement(string elementTagName)
        {
            ElementTagName = elementTagName;
            Attributes = new ConfigurationAttributeCollection(this);
            ChildElements = new ConfigurationChildElementCollection();
        }

        public string ElementTagName { get; }

        public ConfigurationAttributeCollection Attributes { get; }

        public ConfigurationChildElementCollection ChildElements { get; }

        public object this[string attributeName]
        {
            get => GetAttributeValue(attributeName);
            set => SetAttributeValue(attributeName, value);
        }

        public object GetAttributeValue(string attributeName)
        {
            return attributes.TryGetValue(attributeName, out var attribute) ? attribute.Value : null;
        }

        private void SetAttributeValue(string attributeName, object value)
        {
            GetAttribute(attributeName).Value = value;
        }

        internal ConfigurationAttribute GetAttribute(string attributeName)
        {
            if (!attributes.TryGetValue(attributeName, out var attribute))
                attributes[attributeName] = attribute = new ConfigurationAttribute(attributeName);
            return attribute;
        }

        public ConfigurationElementCollection GetCollection()
        {
            return GetCollection(string.Empty);
        }

        public ConfigurationElementCollection GetCollection(string collectionName)
        {
            if (!collections.TryGetValue(collectionName, out var collection))
                collections[collectionName] = collection = new ConfigurationElementCollection(collectionName);
            return collection;
        }
    }

    public class ConfigurationAttribute
    {
        internal ConfigurationAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly ConfigurationElement owner;

        internal ConfigurationAttributeCollection(ConfigurationElement owner)
        {
            this.owner = owner;
        }

        public ConfigurationAttribute this[string name] => owner.GetAttribute(name);
    }

    public class ConfigurationChildElementCollection
    {
        private readonly Dictionary<string, ConfigurationElement> children = new(StringComparer.OrdinalIgnoreCase);

        public ConfigurationElement this[string elementName]
        {
            get
            {
                if (!children.TryGetValue(elementName, out var child))
                    children[elementName] = child = new ConfigurationElement(elementName);
                return child;
            }
        }
    }

    public class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
    {
        private readonly List<T> items = new();
        private readonly Func<string, T> create;

        protected ConfigurationElementCollectionBase(string elementTagName, Func<string, T> create) : base(elementTagName)
        {
            this.create = create;
        }

        public int Count => items.Count;

        public T this[int index] => items[index];

        public T CreateElement(string elementTagName)
        {
            return create(elementTagName);
        }

        public T Add(T element)
        {
            items.Add(element);
            return element;
        }

        public void Remove(T element)
        {
            items.Remove(element);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        public ConfigurationElementCollection(string elementTagName) : base(elementTagName, tag => new ConfigurationElement(tag))
        {
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        public ConfigurationSection(string sectionPath) : base(sectionPath)
        {
        }
    }

    /// <summary>
    /// A configuration file (applicationHost.config or a site's web.config): its sections by path.
    /// </summary>
    public class Configuration
    {
        private readonly Dictionary<string, ConfigurationSection> sections = new(StringComparer.OrdinalIgnoreCase);

        public ConfigurationSection GetSection(string sectionPath)
        {
            if (!sections.TryGetValue(sectionPath, out var section))
                sections[sectionPath] = section = new ConfigurationSection(sectionPath);
            return section;
        }
    }
}
