/*
 * Describes one group entry in the configuration file with three required attributes: a display
 * name, a keyword and a check flag.
 */
using System.Configuration;

namespace MinoVel.Agent.Config
{
    public class ConfigGroupItem : ConfigurationElement
    {
        /// <summary>
        /// The display name is the item's key in ConfigGroupCollection, so two entries with the
        /// same name collide there.
        /// </summary>
        [ConfigurationProperty("displayName", IsRequired = true, IsKey = true)]
        public string DisplayName
        {
            get { return (string)this["displayName"]; }
            set { this["displayName"] = value; }
        }

        [ConfigurationProperty("keyword", IsRequired = true)]
        public string KeyWord
        {
            get { return (string)this["keyword"]; }
            set { this["keyword"] = value; }
        }

        [ConfigurationProperty("check", IsRequired = true)]
        public bool Check
        {
            get { return (bool)this["check"]; }
            set { this["check"] = value; }
        }
    }
}
