/*
 * Entry point of the BepInEx plugin. On load it keeps the logger and checks for Conditional Config
 * Sync, starting it if present. It then binds every setting into static `ConfigEntry` fields that
 * other classes read, applies all Harmony patches in the assembly, and passes the game's
 * `Localization` instance to `LocalizationTweaks`. Each shared setting goes through `Synced`,
 * which registers it for server control only when the sync mod was found. The debug logging switch
 * is bound directly, so it stays per player.
 */
using System.Linq;
using System.Reflection.Emit;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace ForgeOfPotentialRedux;

/// <summary>
/// A soft dependency makes BepInEx load Conditional Config Sync before this plugin when it is
/// installed, yet still load this plugin when it is not.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID is also the Harmony instance id and the config-sync identity, and BepInEx names
    /// this plugin's .cfg file after it. Changing it changes all three at once.
    /// </summary>
    public const string PluginGuid = "com.drabevex.fopredux";
    public const string PluginName = "Forge of Potential Redux";
    /// <summary>
    /// `ConfigSyncCompat.Initialize` passes this as both the current and the minimum required
    /// version, so with sync active the server and clients must run exactly this version.
    /// </summary>
    public const string PluginVersion = "1.4.3";

    /// <summary>
    /// Detection compares this string against the keys of Chainloader's plugin list, so it must
    /// equal the other mod's GUID exactly.
    /// </summary>
    internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";

    /// <summary>
    /// Set at the start of `Awake`; until then it holds null behind the `null!` initializer.
    /// </summary>
    internal static ManualLogSource Log = null!;

    // Conditional Config Sync is an optional soft dependency. When it's
    // installed, shared gameplay settings are marked Server Controlled so the
    // server's values are pushed to connecting clients.
    internal static bool ConfigSyncAvailable;

    /// <summary>
    /// Every setting field starts as a `null!` placeholder and is assigned exactly once in `Awake`,
    /// before `PatchAll`, so patched code always finds them bound.
    /// </summary>
    internal static ConfigEntry<bool> ResetToLevelOne = null!;
    internal static ConfigEntry<int> LevelsLostOnFail = null!;
    internal static ConfigEntry<bool> SpawnEnemyOnFail = null!;
    internal static ConfigEntry<string> EnemyPrefabNames = null!;
    internal static ConfigEntry<int> EnemyCount = null!;
    internal static ConfigEntry<int> EnemyStars = null!;
    internal static ConfigEntry<float> SpawnDistance = null!;
    /// <summary>
    /// `BindBiome` fills this with one entry for each of the eight biomes bound in `Awake`. Any
    /// other biome has no key, so readers must allow a missing lookup.
    /// </summary>
    internal static readonly Dictionary<Heightmap.Biome, ConfigEntry<string>> BiomeCreatures = new();
    internal static ConfigEntry<bool> UseLastBossBiome = null!;
    internal static ConfigEntry<string> ExcludedCreatures = null!;
    internal static ConfigEntry<bool> TrophyBoostEnabled = null!;
    internal static ConfigEntry<string> TrophyBonuses = null!;
    internal static ConfigEntry<bool> TrophyConsumed = null!;
    internal static ConfigEntry<string> BossTrophyTiers = null!;
    internal static ConfigEntry<string> TierMaterials = null!;
    internal static ConfigEntry<bool> LevelCapEnabled = null!;
    internal static ConfigEntry<bool> LogForgeScan = null!;
    internal static ConfigEntry<bool> GearOnly = null!;
    internal static ConfigEntry<int> LevelCapBase = null!;
    internal static ConfigEntry<int> LevelCapPerBoss = null!;
    internal static ConfigEntry<bool> PenaltyEnabled = null!;
    internal static ConfigEntry<float> PenaltyPerSuccess = null!;
    internal static ConfigEntry<float> PenaltyMax = null!;

    /// <summary>
    /// Default, minimum and maximum for each numeric setting. Each min/max pair becomes an
    /// `AcceptableValueRange`, which BepInEx uses to clamp out-of-range values, e.g. a levels-lost
    /// value of 25 in the file becomes 20.
    /// </summary>
    private const int DefaultLevelsLostOnFail = 1;
    private const int MinLevelsLostOnFail = 0;
    private const int MaxLevelsLostOnFail = 20;
    private const int DefaultEnemyCount = 1;
    private const int MinEnemyCount = 1;
    private const int MaxEnemyCount = 10;
    private const int DefaultEnemyStars = 1;
    private const int MinEnemyStars = 0;
    private const int MaxEnemyStars = 5;
    private const float DefaultSpawnDistance = 10f;
    private const float MinSpawnDistance = 2f;
    private const float MaxSpawnDistance = 20f;
    private const int DefaultBaseLevelCap = 3;
    private const int MinBaseLevelCap = 0;
    private const int MaxBaseLevelCap = 100;
    private const int DefaultLevelsPerBoss = 2;
    private const int MinLevelsPerBoss = 0;
    private const int MaxLevelsPerBoss = 50;
    private const float DefaultPenaltyPerSuccess = 5f;
    private const float MinPenaltyPerSuccess = 0f;
    private const float MaxPenaltyPerSuccess = 50f;
    private const float DefaultMaximumPenalty = 50f;
    private const float MinMaximumPenalty = 0f;
    private const float MaxMaximumPenalty = 100f;
    /// <summary>
    /// Default text for 'Trophy bonuses'. It holds comma-separated pairs of a trophy prefab name
    /// and the percentage points it adds, with decimals written using a dot, such as 0.5.
    /// </summary>
    internal const string DefaultTrophyBonuses =
        "TrophyDeer=0.5,TrophyBoar=1,TrophyNeck=1,TrophyGreydwarf=1.5,TrophySkeleton=2,TrophyGreydwarfShaman=2.5,"
        + "TrophyGhost=3,TrophyGreydwarfBrute=3.5,TrophySkeletonPoison=4.5,TrophyBjorn=5,TrophyFrostTroll=6,TrophySkeletonHildir=7,"
        + "TrophySurtling=2.5,TrophyLeech=3,TrophyBlob=3,TrophyDraugr=3.5,TrophyDraugrFem=3.5,TrophyDraugrElite=5,TrophyWraith=6,"
        + "TrophyKvastur=6.5,TrophyWrithan=7,TrophyAbomination=8,"
        + "TrophyWolf=4.5,TrophyHatchling=5,TrophyBlob_Frost=5.5,TrophyUlv=6.5,TrophyFenring=6.5,TrophyCultist=8,"
        + "TrophySGolem=9,TrophyCultist_Hildir=10,TrophySerpent=9,"
        + "TrophyDeathsquito=6.5,TrophyGoblin=7,TrophyGoblinShaman=7.5,TrophyGrowth=8,TrophyLox=9,TrophyBjornUndead=9.5,"
        + "TrophyGoblinBrute=11,TrophyGoblinBruteBrosShaman=12,TrophyGoblinBruteBrosBrute=12,"
        + "TrophyHare=7,TrophyTick=8,TrophySeeker=10,TrophyDvergr=11,TrophySeekerBrute=14,TrophyGjall=15,"
        + "TrophyVolture=12,TrophyAsksvin=13,TrophyBlob_Lava=13,TrophyCharredMelee=14,TrophyCharredArcher=14,"
        + "TrophyCharredMage=15,TrophyBonemawSerpent=17,TrophyFallenValkyrie=18,TrophyMorgen=20,"
        + "TrophySeal=15,TrophyDeerWhite=15,TrophyMoose=16,TrophyBlob_Morkhalla=18,TrophyBarka=19,TrophyMole=20,"
        + "TrophyElaking=21,TrophyJotunWitch=22,TrophyJotunWarrior=24";

    /// <summary>
    /// Runs once when BepInEx loads the plugin. `ConfigSyncAvailable` must be set and the sync
    /// object created before the first `Synced` call, because `Synced` reads the flag and
    /// `AddServerControlled` uses that object.
    /// </summary>
    private void Awake()
    {
        Log = Logger;

        // If Conditional Config Sync is installed, enable its support so the
        // settings we mark Server Controlled below are synced from server to
        // client. Looked up by GUID so the plugin still loads without it.
        ConfigSyncAvailable = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
        // Without this call, the cast inside `AddServerControlled` would have no `ConfigSync`
        // object to use. It therefore has to come before any `Synced` call below.
        if (ConfigSyncAvailable)
            ConfigSyncCompat.Initialize(PluginGuid, PluginName, PluginVersion);

        // `Config.Bind` returns the value already saved under this section and key, or writes the
        // default when the key is absent. Renaming a section or key therefore makes players fall
        // back to the default.
        ResetToLevelOne = Synced(Config.Bind("Forge of Potential", "Reset to level 1 on failure", true,
            "If true, a failed upgrade always sets the item back to level 1 and 'Levels lost on fail' is ignored."));
        GearOnly = Synced(Config.Bind("Forge of Potential", "Only weapons, armor and tools", true,
            "If true, the Forge of Potential only upgrades weapons, shields, armor, capes and tools. Other items such as belts, trinkets and ammo are hidden from its list and cannot be upgraded there."));
        // The int range 0 to 20 comes from the constants above. With the defaults, 1 level is lost
        // per failure.
        LevelsLostOnFail = Synced(Config.Bind("Forge of Potential", "Levels lost on fail", DefaultLevelsLostOnFail,
            new ConfigDescription("How many levels an item loses when an upgrade fails (only used when 'Reset to level 1' is false). 0 = no levels lost. The item never drops below level 1.",
                new AcceptableValueRange<int>(MinLevelsLostOnFail, MaxLevelsLostOnFail))));
        SpawnEnemyOnFail = Synced(Config.Bind("Enemy Spawn", "Spawn enemy on fail", true,
            "If true, a failed upgrade spawns enemies next to the player."));
        // Stored as raw comma-separated text; nothing here splits or checks the names.
        EnemyPrefabNames = Synced(Config.Bind("Enemy Spawn", "Enemy prefabs", "Greydwarf",
            "Comma-separated internal prefab names, e.g. 'Greydwarf,Skeleton,Draugr'. Each spawned enemy picks one at random from the enemies to spawn. Names are case-sensitive. Used when 'Use last boss biome' is off, when no boss has been defeated yet, or when the boss biome list is empty."));
        EnemyCount = Synced(Config.Bind("Enemy Spawn", "Enemy count", DefaultEnemyCount,
            new ConfigDescription("How many enemies spawn on a failed upgrade.",
                new AcceptableValueRange<int>(MinEnemyCount, MaxEnemyCount))));
        // The range allows up to 5 stars, although the description text notes that vanilla stops
        // at 2.
        EnemyStars = Synced(Config.Bind("Enemy Spawn", "Enemy stars", DefaultEnemyStars,
            new ConfigDescription("Star level of the spawned enemies. 0 = normal, 1 = one star, 2 = two stars (the vanilla maximum). Values above 2 are stronger than anything the game normally spawns.",
                new AcceptableValueRange<int>(MinEnemyStars, MaxEnemyStars))));
        // A float range from 2 to 20 metres, defaulting to 10.
        SpawnDistance = Synced(Config.Bind("Enemy Spawn", "Spawn distance", DefaultSpawnDistance,
            new ConfigDescription("How far from the player the enemy appears, in meters.",
                new AcceptableValueRange<float>(MinSpawnDistance, MaxSpawnDistance))));
        // Only binds the switch. The fallback order to world bosses and then 'Enemy prefabs' lives
        // in the description text, not in this file.
        UseLastBossBiome = Synced(Config.Bind("Boss Biome Spawn", "Use last boss biome", true,
            "If true, failed upgrades spawn a random creature from the biome of the last boss you helped kill (using the per-biome lists below). If you have not killed a boss on this character, the highest boss defeated on the world is used; if none have been defeated, the regular 'Enemy prefabs' list is used."));
        // The default excludes four prefab names, kept as one comma-separated string.
        ExcludedCreatures = Synced(Config.Bind("Boss Biome Spawn", "Excluded creatures",
            "Gjall,SeekerBrute,Troll,GoblinBrute",
            "Comma-separated prefab names that never spawn from a failed upgrade, even if they appear in one of the lists. Defaults exclude Gjall, Seeker Soldier (SeekerBrute), Troll and Fuling Berserker (GoblinBrute). Not case-sensitive."));
        // Each call binds a Server Controlled string under 'Boss Biome Spawn' and records it in
        // `BiomeCreatures`. The label is the config key, so renaming it resets that biome's saved
        // list.
        BindBiome(Heightmap.Biome.Meadows, "Meadows (Eikthyr)", "Boar,Neck,Greyling");
        BindBiome(Heightmap.Biome.BlackForest, "Black Forest (The Elder)", "Greydwarf,Greydwarf_Elite,Greydwarf_Shaman,Skeleton");
        BindBiome(Heightmap.Biome.Swamp, "Swamp (Bonemass)", "Draugr,Draugr_Elite,Blob,Leech,Wraith");
        BindBiome(Heightmap.Biome.Mountain, "Mountain (Moder)", "Wolf,Fenring,Hatchling,StoneGolem,Ulv");
        BindBiome(Heightmap.Biome.Plains, "Plains (Yagluth)", "Goblin,GoblinArcher,GoblinShaman,Deathsquito,Lox");
        BindBiome(Heightmap.Biome.Mistlands, "Mistlands (The Queen)", "Seeker,Tick");
        BindBiome(Heightmap.Biome.AshLands, "Ashlands (Fader)", "Charred_Melee,Charred_Archer,Charred_Mage,Asksvin,Volture,Morgen");
        // Eighth and last biome entry. The labels map to the `Heightmap.Biome` members Meadows
        // through DeepNorth.
        BindBiome(Heightmap.Biome.DeepNorth, "Deep North (Kall Fimbulbringer)", "JotunWarrior,JotunWarriorDualWield,JotunWitch,Barka,Elaking,ElakingMole,BlobMork,Skeleton_DeepNorth");
        TrophyBoostEnabled = Synced(Config.Bind("Trophy Boost", "Enabled", true,
            "If true, carrying a creatures trophy adds to the success chance of Forge of Potential upgrades."));
        // Takes its default from `DefaultTrophyBonuses`, so the constant and the bound default are
        // the same text.
        TrophyBonuses = Synced(Config.Bind("Trophy Boost", "Trophy bonuses", DefaultTrophyBonuses,
            "Comma-separated 'TrophyPrefab=percent' pairs. The percent is added to the upgrade's success chance (capped at 100%). If several listed trophies are carried, only the best one applies and is used up. Trophies listed under 'Boss trophy tiers' are ignored here. Names are case-sensitive; unknown names are skipped with a warning."));
        TrophyConsumed = Synced(Config.Bind("Trophy Boost", "Consumed on use", true,
            "If true, one trophy is used up per upgrade attempt. If false, carrying it boosts every attempt."));
        // The biome names in the default and in the description match the `Heightmap.Biome` member
        // spellings used in the `BindBiome` calls, e.g. AshLands with a capital L.
        BossTrophyTiers = Synced(Config.Bind("Trophy Boost", "Boss trophy tiers",
            "TrophyEikthyr=Meadows,TrophyTheElder=BlackForest,TrophyBonemass=Swamp,TrophyDragonQueen=Mountain,TrophyGoblinKing=Plains,TrophySeekerQueen=Mistlands,TrophyFader=AshLands",
            "Comma-separated 'TrophyPrefab=Biome' pairs. Carrying a boss trophy makes the upgrade 100% successful, but only on weapons and armor from that boss's biome (see 'Tier materials'). Boss trophies give no bonus on gear from other biomes and are not used up there. Biomes: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth."));
        // The default maps crafting materials, and some item and mold prefabs, to biomes. The
        // inline comments only group the concatenated string by biome and are not part of the
        // value.
        TierMaterials = Synced(Config.Bind("Trophy Boost", "Tier materials",
            // Black Forest
            "Bronze=BlackForest,Copper=BlackForest,Tin=BlackForest,TrollHide=BlackForest,BjornHide=BlackForest,"
            + "BjornPaw=BlackForest,TrophyBjorn=BlackForest,TrophySkeleton=BlackForest,Voidplasm=BlackForest,GreydwarfEye=BlackForest,"
            + "SurtlingCore=BlackForest,RoundLog=BlackForest,FineWood=BlackForest,"
            // Swamp (iron markers + swamp boss)
            + "Iron=Swamp,Ectoplasm=Swamp,Guck=Swamp,Chain=Swamp,ElderBark=Swamp,Root=Swamp,TrophyDraugrElite=Swamp,"
            + "Chitin=Swamp,SerpentScale=Swamp,Bloodbag=Swamp,GiantBloodSack=Swamp,WrithanRoots=Swamp,"
            // Mountain (silver markers + mountain boss)
            + "Silver=Mountain,Crystal=Mountain,WolfHairBundle=Mountain,WolfPelt=Mountain,"
            + "WolfFang=Mountain,WolfClaw=Mountain,Obsidian=Mountain,FreezeGland=Mountain,JuteRed=Mountain,"
            + "TrophyWolf=Mountain,TrophyHatchling=Mountain,TrophyCultist=Mountain,"
            + "YmirRemains=Mountain,ScytheHandle=Mountain,"
            // Plains
            + "BlackMetal=Plains,LinenThread=Plains,LoxPelt=Plains,Needle=Plains,TrophyBjornUndead=Plains,UndeadBjornRibcage=Plains,"
            // Mistlands
            + "Carapace=Mistlands,Eitr=Mistlands,ScaleHide=Mistlands,Mandible=Mistlands,BlackCore=Mistlands,"
            + "YggdrasilWood=Mistlands,JuteBlue=Mistlands,Bilebag=Mistlands,Wisp=Mistlands,"
            // Ashlands
            + "Flametal=AshLands,FlametalNew=AshLands,AskHide=AshLands,AskBladder=AshLands,CharredBone=AshLands,CelestialFeather=AshLands,"
            + "MoltenCore=AshLands,MorgenHeart=AshLands,FaderEmber=AshLands,GemstoneRed=AshLands,GemstoneGreen=AshLands,"
            + "GemstoneBlue=AshLands,MorgenSinew=AshLands,BonemawSerpentTooth=AshLands,SulfurStone=AshLands,Fiddleheadfern=AshLands,"
            + "DyrnwynBladeFragment=AshLands,DyrnwynHiltFragment=AshLands,DyrnwynTipFragment=AshLands,AxeBerzerkr=AshLands,"
            + "BowAshlands=AshLands,CrossbowRipper=AshLands,MaceEldner=AshLands,SpearSplitner=AshLands,SwordNiedhogg=AshLands,THSwordSlayer=AshLands,"
            // Deep North markers + Kall materials
            + "BarkaBranch=DeepNorth,Blackwood=DeepNorth,Frostwood=DeepNorth,MooseHide=DeepNorth,MooseSinew=DeepNorth,NornThread=DeepNorth,"
            + "SealHide=DeepNorth,ElakingHairBundle=DeepNorth,ProustitePowder=DeepNorth,OrbFrostFire=DeepNorth,"
            + "TrophyJotunWitch=DeepNorth,TrophyMoose=DeepNorth,TrophyFrostTroll=DeepNorth,"
            + "Ice=DeepNorth,OrbThunderBlood=DeepNorth,Gold=DeepNorth,Leatherstraps=DeepNorth,"
            + "AtgeirGold=DeepNorth,AxeGold=DeepNorth,BattleaxeGold=DeepNorth,BowGold=DeepNorth,CrossbowGold=DeepNorth,FistGold=DeepNorth,"
            + "KnifeGold=DeepNorth,MaceGold=DeepNorth,SledgeGold=DeepNorth,SpearGold=DeepNorth,SwordGold=DeepNorth,THSwordGold=DeepNorth,"
            + "MoldArmorGoldChest=DeepNorth,MoldArmorGoldLegs=DeepNorth,MoldArmorMageChest=DeepNorth,MoldArmorMageHelmet=DeepNorth,MoldArmorMageLegs=DeepNorth,"
            + "MoldArmormediumChest=DeepNorth,MoldArmorMediumHelmet=DeepNorth,MoldArmorMediumLegs=DeepNorth,MoldAtgeir=DeepNorth,MoldAxe=DeepNorth,"
            + "MoldAxe2H=DeepNorth,MoldBow=DeepNorth,MoldCrossbow=DeepNorth,MoldFistweapon=DeepNorth,MoldKnife=DeepNorth,"
            + "MoldMace=DeepNorth,MoldMace2H=DeepNorth,MoldShieldBuckler=DeepNorth,MoldShieldRound=DeepNorth,MoldShieldTower=DeepNorth,"
            + "MoldSpear=DeepNorth,MoldSword=DeepNorth,MoldSword2H=DeepNorth",
            "Comma-separated 'MaterialPrefab=Biome' pairs, only used for gear whose Forge of Potential recipe has no idol to tell its biome (normally every item's biome comes from the idol its forge upgrade needs). For that gear, its biome is the latest biome among the materials in its crafting recipe; gear with none of these materials counts as Meadows. Materials that no forge-upgradable item is made from are ignored. Turn on 'Log forge scan' under Debug to list which entries are used and which are ignored."));
        // The description gives the cap as normal max plus 'Base level cap' plus 'Levels per boss'
        // for each boss. For example, normal max 4 with the defaults 3 and 2 and two bosses
        // defeated gives 4 + 3 + 2×2 = 11.
        LevelCapEnabled = Synced(Config.Bind("Level Cap", "Enabled", true,
            "If true, the Forge of Potential can't upgrade an item past the level cap. The cap is the item's normal max level plus 'Base level cap', and rises by 'Levels per boss' for every boss defeated on the world."));
        // The range is 0 to 100 extra levels, defaulting to 3.
        LevelCapBase = Synced(Config.Bind("Level Cap", "Base level cap", DefaultBaseLevelCap,
            new ConfigDescription("How many levels past the item's normal max level the forge can reach before any boss is defeated. Example: a sword that normally maxes at level 4 can reach level 7 with the default of 3.",
                new AcceptableValueRange<int>(MinBaseLevelCap, MaxBaseLevelCap))));
        // The range is 0 to 50 levels per boss, defaulting to 2.
        LevelCapPerBoss = Synced(Config.Bind("Level Cap", "Levels per boss", DefaultLevelsPerBoss,
            new ConfigDescription("How much the level cap rises for each boss defeated on the world.",
                new AcceptableValueRange<int>(MinLevelsPerBoss, MaxLevelsPerBoss))));
        // The only gameplay switch in this file that defaults to false; all the other bool
        // settings except the debug log default to true.
        PenaltyEnabled = Synced(Config.Bind("Success Penalty", "Enabled", false,
            "If true, every successful upgrade lowers the success chance of that item's next upgrade, stacking with each success in a row. A failed upgrade resets it. Tracked per item."));
        // With the defaults of 5 per success and a maximum of 50, the described penalty reaches
        // its cap after ten successes in a row: 10 × 5 = 50.
        PenaltyPerSuccess = Synced(Config.Bind("Success Penalty", "Penalty per success (%)", DefaultPenaltyPerSuccess,
            new ConfigDescription("Percentage points removed from the success chance for each successful upgrade in a row.",
                new AcceptableValueRange<float>(MinPenaltyPerSuccess, MaxPenaltyPerSuccess))));
        // The range is 0 to 100 percentage points. The description says trophy bonuses are added
        // after the penalty.
        PenaltyMax = Synced(Config.Bind("Success Penalty", "Maximum penalty (%)", DefaultMaximumPenalty,
            new ConfigDescription("The most percentage points the penalty can remove, no matter how long the streak. Trophy bonuses are applied on top of the penalty.",
                new AcceptableValueRange<float>(MinMaximumPenalty, MaxMaximumPenalty))));
        // Left unsynced on purpose: it only controls local logging, so each player keeps their own
        // value.
        LogForgeScan = Config.Bind("Debug", "Log forge scan", false,
            "If true, each time you enter a world the log lists the items the Forge of Potential can upgrade and which tier materials they use.");

        // `PatchAll` applies every Harmony patch class in this assembly under the plugin GUID. It
        // comes after all bindings so the patched methods find the config fields set.
        new Harmony(PluginGuid).PatchAll();

        // Apply the localization tweaks to the game's current Localization instance.
        LocalizationTweaks.Apply(AccessTools.Field(typeof(Localization), "m_instance")?.GetValue(null) as Localization);
    }

    // Marks a setting Server Controlled when Conditional Config Sync is installed.
    private static ConfigEntry<T> Synced<T>(ConfigEntry<T> entry)
    {
        // Returns the same entry, so it can wrap `Config.Bind` inline. Without the sync mod,
        // nothing is registered and the entry keeps its local value.
        if (ConfigSyncAvailable) ConfigSyncCompat.AddServerControlled(entry);
        return entry;
    }

    /// <summary>
    /// Binds one biome's creature list with the shared description unless another is passed.
    /// </summary>
    private void BindBiome(Heightmap.Biome biome, string label, string defaultPrefabs,
        string description = "Comma-separated prefab names that can spawn when this was the last boss you helped kill. Names are case-sensitive.")
    {
        var entry = Synced(Config.Bind("Boss Biome Spawn", label, defaultPrefabs, description));
        // Assigning through the indexer means a repeated biome replaces the earlier entry instead
        // of throwing, as `Dictionary.Add` would.
        BiomeCreatures[biome] = entry;
    }
}
