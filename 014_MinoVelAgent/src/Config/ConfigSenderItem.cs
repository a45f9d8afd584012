using System.Configuration;

namespace MinoVel.Agent.Config
{
    /// <summary>
    /// One log sender: a unique display name and whether its messages are shown.
    /// </summary>
    public class ConfigSenderItem : ConfigurationElement
    {
        [ConfigurationProperty("displayName", IsRequired = true, IsKey = true)]
        public string DisplayName
        {
            get { return (string)this["displayName"]; }
            set { this["displayName"] = value; }
        }

        [ConfigurationProperty("value", IsRequired = true)]
        public bool Value
        {
            get { return (bool)this["value"]; }
            set { this["value"] = value; }
        }
    }
}
