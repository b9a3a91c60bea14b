/*
 * Checks the plug-in as the host loads it. After Awake it has bound 30 settings, owns 10 patched
 * methods and has logged no failed lookup. With ConditionalConfigSync listed among the loaded
 * plug-ins, every setting but one debug switch is server-controlled. Its forge texts replace the
 * game's both after Awake and after each later SetupLanguage, with LoadedPlugin, its Awake log and
 * Reload supplied by the shared World setup.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using HarmonyLib;
using Xunit;
using static ForgeOfPotentialRedux.Tests.World;

namespace ForgeOfPotentialRedux.Tests;

// J1, J2, J15: the plug-in as the host loads it.
public class LoadTests : WorldTest
{
    [Fact]
    public void AwakeBindsSettingsAndAttachesEveryPatch()
    {
        Assert.Equal(30, LoadedPlugin.Config.Count);
        // Only methods whose patch info lists the plug-in's GUID as an owner are counted, so
        // patches under other Harmony ids leave the number unchanged.
        Assert.Equal(10, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid)));
        Assert.DoesNotContain("Could not find", AwakeLog);
        Assert.DoesNotContain("not found", AwakeLog);
        Assert.DoesNotContain("transpiler skipped", AwakeLog);
    }

    [Fact]
    public void SettingsAreServerControlledOnlyWithConfigSync()
    {
        Chainloader.PluginInfos["_shudnal.ConditionalConfigSync"] = new BepInEx.PluginInfo();
        // The GUID is registered before Reload so the fresh Awake sees it; the finally clears it,
        // so later tests load without it even if Reload throws.
        try
        {
            Reload();
        }
        finally
        {
            Chainloader.PluginInfos.Clear();
        }
        // The field is private and static, so it is read by reflection; the cast throws if it
        // holds anything other than a ConfigSync.
        var sync = (ConfigSync)typeof(Plugin).Assembly.GetType("ForgeOfPotentialRedux.ConfigSyncCompat")
            .GetField("configSync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal((Plugin.PluginGuid, Plugin.PluginName, Plugin.PluginVersion, Plugin.PluginVersion, true),
            (sync.Name, sync.DisplayName, sync.CurrentVersion, sync.MinimumRequiredVersion, sync.ModRequired));
        // All 30 bound settings are server-controlled except the forge scan debug switch, which
        // stays local.
        Assert.Equal(LoadedPlugin.Config.Count - 1, sync.ServerControlled.Count);
        Assert.DoesNotContain(Setting<bool>("Debug", "Log forge scan"), sync.ServerControlled);

        sync.ServerControlled.Clear();
        // This second load runs without the GUID listed, so it must add nothing to the list just
        // cleared.
        Reload();
        Assert.Empty(sync.ServerControlled);
    }

    [Fact]
    public void ForgeTextsAreTweakedAfterAwakeAndEveryLanguageSetup()
    {
        const string warning = "<size=100%>Warning - Item could lose upgrades.</size>";
        Localization.instance.SetupLanguage("English");
        Assert.Equal(warning, Localization.instance.Localize("$inventory_upgraderwarning"));
        Assert.Equal("<size=100%>Club level was reduced!</size>", Localization.instance.Localize("$msg_upgrader_failed", "Club"));

        // The game's Localization set up before the plug-in loads.
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        Localization.instance.SetupLanguage("English");
        Assert.NotEqual(warning, Localization.instance.Localize("$inventory_upgraderwarning"));
        Unity(LoadedPlugin, "Awake");
        Assert.Equal(warning, Localization.instance.Localize("$inventory_upgraderwarning"));
    }
}
