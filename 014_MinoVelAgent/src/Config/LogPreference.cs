/*
 * Holds the "logPreference" section of the running executable's configuration file: a group
 * collection, a sender collection and a numeric level. Instance opens the executable configuration
 * once, reads the section and caches it. If the section is missing, Instance adds an empty one,
 * saves the file and seeds a default group name and check flag in memory. SaveSettings writes the
 * shared configuration back and relies on _config, which only Instance assigns, so Instance must
 * be read first. Merge replaces the collections and the level on an instance and returns that
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace MinoVel.Agent.Config
{
    public class LogPreference : ConfigurationSection
    {
        /// <summary>
        /// The opened executable configuration, shared by Instance and SaveSettings and used by
        /// both as the lock object.
        /// </summary>
        private static Configuration _config;
        private static LogPreference _instance;

        [ConfigurationProperty("groups", IsDefaultCollection = true, IsKey = false, IsRequired = false)]
        public ConfigGroupCollection Groups
        {
            get { return this["groups"] as ConfigGroupCollection; }
            set { this["groups"] = value; }
        }

        [ConfigurationProperty("senders", IsDefaultCollection = true, IsKey = false, IsRequired = false)]
        public ConfigSenderCollection Senders
        {
            get { return this["senders"] as ConfigSenderCollection; }
            set { this["senders"] = value; }
        }

        [ConfigurationProperty("level", IsKey = false, IsRequired = false)]
        public int Level
        {
            get { return (int)this["level"]; }
            set { this["level"] = value; }
        }

        public static void SaveSettings()
        {
            lock (_config)
            {
                try
                {
                    // Saves every change made to section objects obtained through _config,
                    // including those made by Merge; any exception from Save is caught and not
                    // passed on.
                    _config.Save();
                }
                catch {}
            }
        }

        public static LogPreference Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (_config == null)
                        _config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                    lock (_config)
                    {
                        // Returns null when the file has no logPreference section.
                        var sect = _config.GetSection("logPreference");
                        if (sect == null)
                        {
                            try
                            {
                                _config.Sections.Add("logPreference", new LogPreference());
                                _config.Save();
                                // The section is fetched back from _config after saving, so later
                                // edits and saves go through the same Configuration object.
                                _instance = _config.GetSection("logPreference") as LogPreference;

                                // These defaults are set after the save, so they reach the file
                                // only on a later SaveSettings. If adding or saving throws,
                                // _instance stays null, this call returns null and the next call
                                // tries again.
                                _instance.Groups.DefaultGroup = "Прочее";
                                _instance.Groups.Check = true;
                            }
                            catch { }
                        }
                        else
                            _instance = sect as LogPreference;
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Each groups tuple is read as (keyword, display name, check); senders maps a display name
        /// to its value.
        /// </summary>
        public LogPreference Merge(Tuple<string, string, bool>[] groups, Dictionary<string, bool> senders, int level)
        {
            if (groups == null)
                groups = null;
            else
            {
                // A fresh collection replaces the old one entirely; EmitClear is set on it before
                // the items are added.
                Groups = new ConfigGroupCollection();
                Groups.EmitClear = true;
                foreach (var tuple in groups)
                {
                    // Example: the tuple ("err", "Errors", true) becomes an item with keyword
                    // "err", display name "Errors" and check true.
                    Groups.Add(new ConfigGroupItem
                    {
                        KeyWord = tuple.Item1,
                        Check = tuple.Item3,
                        DisplayName = tuple.Item2,
                    });
                }
            }

            if (senders == null)
            {
                Senders = null;
            }
            else
            {
                Senders = new ConfigSenderCollection();
                Senders.EmitClear = true;
                foreach (var pair in senders)
                {
                    Senders.Add(new ConfigSenderItem
                    {
                        Value = pair.Value,
                        DisplayName = pair.Key,
                    });
                }
            }
            
            // The level is overwritten on every call; returning this lets the caller chain calls
            // on the result.
            Level = level;
            return this;
        }
    }
}
