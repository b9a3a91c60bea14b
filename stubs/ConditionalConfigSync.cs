// Stand-in for the optional Conditional Config Sync mod: a ConfigSync that records the entries it is
// given as server controlled (no server here to push them from).
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode
    {
        ServerControlled
    }

    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        // Entries whose value the server decides.
        public readonly HashSet<object> ServerControlled = new HashSet<object>();

        public ConfigSync(string name)
        {
            Name = name;
        }

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry, ConfigSyncMode mode)
        {
            if (mode == ConfigSyncMode.ServerControlled) ServerControlled.Add(configEntry);
        }
    }
}
