using System.Runtime.CompilerServices;

namespace ForgeOfPotentialRedux;

// Thin bridge to Conditional Config Sync so the rest of the plugin doesn't
// reference that mod's types directly (keeps the plugin working when it's
// absent). MethodImpl(NoInlining) ensures the ConditionalConfigSync assembly is
// only loaded inside these calls, which only run when the mod is installed.
internal static class ConfigSyncCompat
{
    /// <summary>
    /// Kept as object so this class's field type does not force the ConditionalConfigSync assembly
    /// to load.
    /// </summary>
    private static object? configSync;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Initialize(string guid, string name, string version)
    {
        // Requiring the mod and the exact version keeps clients and the server on the same
        // settings layout.
        configSync = new ConditionalConfigSync.ConfigSync(guid)
        {
            DisplayName = name,
            CurrentVersion = version,
            MinimumRequiredVersion = version,
            ModRequired = true
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddServerControlled<T>(BepInEx.Configuration.ConfigEntry<T> entry)
    {
        (configSync as ConditionalConfigSync.ConfigSync)!
            .AddConfigEntry(entry, ConditionalConfigSync.ConfigSyncMode.ServerControlled);
    }
}
