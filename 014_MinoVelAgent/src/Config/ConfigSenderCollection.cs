/*
 * Follows the same pattern as the group collection, but for senders: it reads "item" elements into
 * ConfigSenderItem objects and keys each one by its DisplayName. Unlike the group collection, it
 * has no attributes of its own.
 */
using System.Configuration;

namespace MinoVel.Agent.Config
{
    public class ConfigSenderCollection : ConfigurationElementCollection
    {
        protected override System.Configuration.ConfigurationElement CreateNewElement()
        {
            return new ConfigSenderItem();
        }

        protected override object GetElementKey(System.Configuration.ConfigurationElement element)
        {
            // An element of any other type keys to the empty string.
            var configFileItem = element as ConfigSenderItem;
            return (configFileItem == null) ? string.Empty : configFileItem.DisplayName;
        }

        protected override string ElementName
        {
            get
            {
                return "item";
            }
        }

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
        /// Positional access; returns null when the stored element is not a ConfigSenderItem.
        /// </summary>
        public ConfigSenderItem this[int index]
        {
            get
            {
                return BaseGet(index) as ConfigSenderItem;
            }
        }

        public void Add(ConfigSenderItem sender)
        {
            BaseAdd(sender);
        }

        public void Remove(ConfigSenderItem sender)
        {
            // Removal goes by the display-name key, so an item with an equal name is removed even
            // if it is a different instance.
            BaseRemove(GetElementKey(sender));
        }
    }
}
