/*
 * Reads a list of "item" elements from the application configuration file into ConfigGroupItem
 * objects, each keyed by its display name. The collection also carries two optional attributes of
 * its own, a default group name and a check flag. The configuration system calls CreateNewElement
 * for each "item" element and GetElementKey to index it. Add and Remove use the same key, so two
 * items with equal display names share one key.
 */
using System.Configuration;

namespace MinoVel.Agent.Config
{
    public class ConfigGroupCollection : ConfigurationElementCollection
    {
        protected override System.Configuration.ConfigurationElement CreateNewElement()
        {
            return new ConfigGroupItem();
        }

        /// <summary>
        /// An element that is not a ConfigGroupItem gets the empty string as its key.
        /// </summary>
        protected override object GetElementKey(System.Configuration.ConfigurationElement element)
        {
            var configFileItem = element as ConfigGroupItem;
            return (configFileItem == null) ? string.Empty : configFileItem.DisplayName;
        }

        protected override string ElementName
        {
            get
            {
                return "item";
            }
        }

        /// <summary>
        /// Only elements named exactly "item" are taken as members; null or empty names are
        /// rejected before the comparison.
        /// </summary>
        protected override bool IsElementName(string elementName)
        {
            return !string.IsNullOrEmpty(elementName) && elementName == "item";
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.BasicMap;
            }
        }

        /// <summary>
        /// Positional access; the "as" cast yields null if the stored element is not a
        /// ConfigGroupItem.
        /// </summary>
        public ConfigGroupItem this[int index]
        {
            get
            {
                return BaseGet(index) as ConfigGroupItem;
            }
        }

        public void Add(ConfigGroupItem group)
        {
            BaseAdd(group);
        }

        public void Remove(ConfigGroupItem group)
        {
            // The key is computed from the item passed in, so any stored item with the same
            // display name is removed, even if it is a different instance.
            BaseRemove(GetElementKey(group));
        }

        [ConfigurationProperty("defaultGroup", IsRequired = false)]
        public string DefaultGroup
        {
            get { return (string)this["defaultGroup"]; }
            set { this["defaultGroup"] = value; }
        }

        [ConfigurationProperty("check", IsRequired = false)]
        public bool Check
        {
            get { return (bool)this["check"]; }
            set { this["check"] = value; }
        }
    }
}
