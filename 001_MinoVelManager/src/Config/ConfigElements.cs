/*
 * Defines the configuration elements and collections that read two lists of <item> entries from
 * the application configuration. The first list holds admin endpoints, each with a name, an
 * address and optional ports. The second holds components, each with a path, an id, connection
 * strings, ports, flags and tuning numbers. For each entry, the .NET configuration system calls
 * CreateNewElement, fills the element's attributes through the ConfigurationProperty-backed
 * indexers, and then stores the element under the key that GetElementKey returns. Callers read the
 * items back by position through the int indexers.
 */
using System.Configuration;

namespace MinoVel.Manager.Config
{
  /// <summary>
  /// Map of admin entries. BasicMap means entries appear directly as &lt;item&gt; children with no
  /// add/remove/clear wrappers, and each entry is stored under its Name.
  /// </summary>
  public class ConfigAdminCollection : ConfigurationElementCollection
  {
    protected override ConfigurationElement CreateNewElement()
    {
      return new ConfigAdminItem();
    }

    /// <summary>
    /// The direct cast throws InvalidCastException for any element not created by CreateNewElement.
    /// Name is required, so every item read from the configuration has a key.
    /// </summary>
    protected override object GetElementKey(ConfigurationElement element)
    {
      return ((ConfigAdminItem)element).Name;
    }

    protected override string ElementName => "item";

    /// <summary>
    /// Only the exact, case-sensitive name "item" counts as a collection entry, and no other child
    /// name is treated as one.
    /// </summary>
    protected override bool IsElementName(string elementName)
    {
      return !string.IsNullOrEmpty(elementName) && elementName == "item";
    }

    public override ConfigurationElementCollectionType CollectionType => ConfigurationElementCollectionType.BasicMap;

    /// <summary>
    /// Positional access. The as-cast would yield null rather than throw for an element of another
    /// type, but every entry read from the configuration is created by CreateNewElement as a
    /// ConfigAdminItem.
    /// </summary>
    public ConfigAdminItem this[int index]
    {
      get { return BaseGet(index) as ConfigAdminItem; }
    }
  }
  /// <summary>
  /// One admin endpoint. If name or address is missing, loading the configuration fails with a
  /// ConfigurationErrorsException, while the four ports may be left out.
  /// </summary>
  public class ConfigAdminItem : ConfigurationElement
  {
    /// <summary>
    /// Every property here carries IsKey, but the collection files entries by Name alone through
    /// GetElementKey.
    /// </summary>
    [ConfigurationProperty("name",IsRequired = true,IsKey = true)]
    public string Name
    {
      get
      {
        return (string)base["name"];
      }
      set
      {
        base["name"] = value;
      }
    }
    [ConfigurationProperty("address", IsRequired = true, IsKey = true)]
    public string Address
    {
      get
      {
        return (string)base["address"];
      }
      set
      {
        base["address"] = value;
      }
    }
    [ConfigurationProperty("treePort", IsRequired = false, IsKey = true)]
    public int? TreePort
    {
      get
      {
        return (int?)base["treePort"];
      }
      set
      {
        base["treePort"] = value;
      }
    }
    [ConfigurationProperty("dataPort", IsRequired = false, IsKey = true)]
    public int? DataPort
    {
      get
      {
        return (int?)base["dataPort"];
      }
      set
      {
        base["dataPort"] = value;
      }
    }
    [ConfigurationProperty("statePort", IsRequired = false, IsKey = true)]
    public int? StatePort
    {
      get
      {
        return (int?)base["statePort"];
      }
      set
      {
        base["statePort"] = value;
      }
    }
    /// <summary>
    /// Only adminPort states DefaultValue = null explicitly; the other three optional ports declare
    /// no default.
    /// </summary>
    [ConfigurationProperty("adminPort", IsRequired = false, IsKey = true, DefaultValue = null)]
    public int? AdminPort
    {
      get
      {
        return (int?)base["adminPort"];
      }
      set
      {
        base["adminPort"] = value;
      }
    }
  }

  /// <summary>
  /// Map of component entries, built the same way as the admin collection but keyed by Id instead
  /// of Name.
  /// </summary>
  public class ConfigComponentCollection : ConfigurationElementCollection
  {
    protected override ConfigurationElement CreateNewElement()
    {
      return new ConfigComponentItem();
    }

    /// <summary>
    /// Uses an as-cast, so an element of another type gets the empty string as its key instead of
    /// raising an exception. Items read from the configuration always have an Id, because that
    /// attribute is required.
    /// </summary>
    protected override object GetElementKey(ConfigurationElement element)
    {
      var comp = element as ConfigComponentItem;
      if(comp==null)
        return string.Empty;
      return comp.Id;
    }

    protected override string ElementName => "item";

    protected override bool IsElementName(string elementName)
    {
      return !string.IsNullOrEmpty(elementName) && elementName == "item";
    }

    public override ConfigurationElementCollectionType CollectionType => ConfigurationElementCollectionType.BasicMap;

    public ConfigComponentItem this[int index]
    {
      get { return BaseGet(index) as ConfigComponentItem; }
    }
  }
  /// <summary>
  /// One component. Path and id are required, while cs and acs are optional strings that default to
  /// null. Every other setting falls back to its declared default when its attribute is absent.
  /// </summary>
  public class ConfigComponentItem : ConfigurationElement
  {
    [ConfigurationProperty("path", IsRequired = true, IsKey = true)]
    public string Path
    {
      get
      {
        return (string)base["path"];
      }
      set
      {
        base["path"] = value;
      }
    }
    [ConfigurationProperty("cs", IsRequired = false, IsKey = true, DefaultValue = null)]
    public string ConnectionString
    {
      get
      {
        return (string)base["cs"];
      }
      set
      {
        base["cs"] = value;
      }
    }

    [ConfigurationProperty("acs", IsRequired = false, IsKey = true, DefaultValue = null)]
    public string ArchConnectionString
    {
      get
      {
        return (string)base["acs"];
      }
      set
      {
        base["acs"] = value;
      }
    }
    [ConfigurationProperty("id", IsRequired = true, IsKey = true)]
    public string Id
    {
      get
      {
        return (string)base["id"];
      }
      set
      {
        base["id"] = value;
      }
    }
    /// <summary>
    /// The tree, state, data and command ports are plain ints with DefaultValue 0, so an absent
    /// attribute reads as 0, never null.
    /// </summary>
    [ConfigurationProperty("treePort", IsRequired = false, IsKey = true, DefaultValue = 0)]
    public int TreePort
    {
      get
      {
        return (int)base["treePort"];
      }
      set
      {
        base["treePort"] = value;
      }
    }
    [ConfigurationProperty("statePort", IsRequired = false, IsKey = true, DefaultValue = 0)]
    public int StatePort
    {
      get
      {
        return (int)base["statePort"];
      }
      set
      {
        base["statePort"] = value;
      }
    }
    [ConfigurationProperty("dataPort", IsRequired = false, IsKey = true, DefaultValue = 0)]
    public int DataPort
    {
      get
      {
        return (int)base["dataPort"];
      }
      set
      {
        base["dataPort"] = value;
      }
    }
    [ConfigurationProperty("commandPort", IsRequired = false, IsKey = true, DefaultValue = 0)]
    public int CommandPort
    {
      get
      {
        return (int)base["commandPort"];
      }
      set
      {
        base["commandPort"] = value;
      }
    }
    /// <summary>
    /// Declared nullable, but the getter casts to int before converting back to int?. With
    /// DefaultValue 0, an absent attribute therefore reads as 0 rather than null.
    /// </summary>
    [ConfigurationProperty("httpPort", IsRequired = false, IsKey = true, DefaultValue = 0)]
    public int? HttpPort
    {
      get
      {
        return (int)base["httpPort"];
      }
      set
      {
        base["httpPort"] = value;
      }
    }
    /// <summary>
    /// testMode, isPublic and isDictionary all read as false unless the attribute is set.
    /// </summary>
    [ConfigurationProperty("testMode", IsRequired = false, IsKey = true, DefaultValue = false)]
    public bool TestMode
    {
      get
      {
        return (bool)base["testMode"];
      }
      set
      {
        base["testMode"] = value;
      }
    }
    [ConfigurationProperty("isPublic", IsRequired = false, IsKey = true, DefaultValue = false)]
    public bool IsPublic
    {
      get
      {
        return (bool)base["isPublic"];
      }
      set
      {
        base["isPublic"] = value;
      }
    }
    [ConfigurationProperty("isDictionary", IsRequired = false, IsKey = true, DefaultValue = false)]
    public bool IsDictionary
    {
      get
      {
        return (bool)base["isDictionary"];
      }
      set
      {
        base["isDictionary"] = value;
      }
    }
    /// <summary>
    /// When the attribute is absent, objectCount reads 100, aliveTimeout 1, threadCount 10 and
    /// dataGenerationTimeout 100.
    /// </summary>
    [ConfigurationProperty("objectCount", IsRequired = false, IsKey = true, DefaultValue = 100)]
    public int ObjectCount
    {
      get
      {
        return (int)base["objectCount"];
      }
      set
      {
        base["objectCount"] = value;
      }
    }
    [ConfigurationProperty("aliveTimeout", IsRequired = false, IsKey = true, DefaultValue = 1)]
    public int AliveTimeout
    {
      get
      {
        return (int)base["aliveTimeout"];
      }
      set
      {
        base["aliveTimeout"] = value;
      }
    }
    [ConfigurationProperty("threadCount", IsRequired = false, IsKey = true, DefaultValue = 10)]
    public int ThreadCount
    {
      get
      {
        return (int)base["threadCount"];
      }
      set
      {
        base["threadCount"] = value;
      }
    }
    [ConfigurationProperty("dataGenerationTimeout", IsRequired = false, IsKey = true, DefaultValue = 100)]
    public int DataGenerationTimeout
    {
      get
      {
        return (int)base["dataGenerationTimeout"];
      }
      set
      {
        base["dataGenerationTimeout"] = value;
      }
    }

    /// <summary>
    /// Optional, and null when absent. Unlike on the admin item, the name is not the collection key
    /// here; Id is.
    /// </summary>
    [ConfigurationProperty("name", IsRequired = false, IsKey = true, DefaultValue = null)]
    public string Name
    {
      get { return (string) base["name"]; }
      set { base["name"] = value; }
    }
  }
}
