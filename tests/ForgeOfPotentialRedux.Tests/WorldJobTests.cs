/*
 * Tests what the plug-in does in the world around an upgrade: enemies spawned on failure, the
 * choice of creature from the last boss biome, recording boss kills, trophy tooltips, and the
 * forge scan log. FailAnUpgrade forces one failed upgrade and returns only the characters it
 * created, and most tests build on it. Boss kills are made with ApplyDamage on placed copies of
 * the boss prefabs. The resulting record is read from the player's custom data or from
 * BossTracker.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static ForgeOfPotentialRedux.Tests.World;

namespace ForgeOfPotentialRedux.Tests;

// J11–J14: punishment enemies, boss kills, trophy tooltips and the forge scan.
public class WorldJobTests : WorldTest
{
    private Character[] FailAnUpgrade()
    {
        // Zero chance makes the press below fail, which is what triggers the spawn.
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0f;
        Give(Idol);
        int before = Characters().Length;
        Press(SwordUpgrade, Give(Sword));
        // Skips the characters that existed before the press, leaving only the ones the failure
        // spawned.
        return Characters().Skip(before).ToArray();
    }

    [Fact]
    public void FailedUpgradeSpawnsEnemiesAroundThePlayer()
    {
        Set("Enemy Spawn", "Enemy count", 3);
        Set("Enemy Spawn", "Enemy stars", 2);
        Set("Enemy Spawn", "Spawn distance", 5f);
        player.transform.position = new Vector3(10f, 4f, 10f);
        ZoneSystem.instance.m_groundHeight = 2f;
        Character[] spawned = FailAnUpgrade();
        Assert.Equal(3, spawned.Length);
        foreach (Character enemy in spawned)
        {
            // Stars 2 give level 3, and y = ground 2 + 0.5 = 2.5.
            Assert.Equal(("Greydwarf(Clone)", 3, 2.5f), (enemy.gameObject.name, enemy.GetLevel(), enemy.transform.position.y));
            // Measured at the enemy's own height, so it is the horizontal distance, which equals
            // the spawn distance of 5.
            Assert.Equal(5f, Vector3.Distance(enemy.transform.position, new Vector3(10f, 2.5f, 10f)), 3);
        }

        // Ground above the player's reach: the enemy stands at the player's height.
        ZoneSystem.instance.m_groundHeight = 6f;
        // Ground at 6 is above the player's 4, so the enemy stands at 4 + 0.5 = 4.5 instead.
        Assert.All(FailAnUpgrade(), enemy => Assert.Equal(4.5f, enemy.transform.position.y));

        Set("Enemy Spawn", "Spawn enemy on fail", false);
        Assert.Empty(FailAnUpgrade());
    }

    [Fact]
    public void EnemiesComeFromTheLastBossBiomeLessExclusions()
    {
        Set("Boss Biome Spawn", "Meadows (Eikthyr)", "Boar,Neck,Wood,Greyling");
        // The exclusion is written in lower case and still removes Boar, so matching ignores case.
        Set("Boss Biome Spawn", "Excluded creatures", "boar");
        BossTracker.RecordBossKill(player, Heightmap.Biome.Meadows);
        Assert.Equal("Neck(Clone)", FailAnUpgrade().Single().gameObject.name);
        // Both failures read the list, yet each warning appears once in the combined log, so it is
        // logged only once.
        FailAnUpgrade();
        string log = TakeLog();
        Assert.Single(log.Split('\n'), line => line.Contains("'Wood' is not a creature; skipping it."));
        Assert.Single(log.Split('\n'), line => line.Contains("Creature 'Greyling' not found; skipping it."));

        Set("Boss Biome Spawn", "Excluded creatures", "Boar,Neck");
        // With both real creatures excluded, the spawn falls back to Greydwarf and says so in the
        // log.
        Assert.Equal("Greydwarf(Clone)", FailAnUpgrade().Single().gameObject.name);
        Assert.Contains("No spawnable creatures left in the last boss biome list", TakeLog());
    }

    [Fact]
    public void BossKillIsRecordedByPlayersNearby()
    {
        // The player stands at the origin and Eikthyr dies 100 away, √(60² + 80²) = 100, which
        // still counts as nearby.
        Object.Instantiate(Eikthyr, new Vector3(60f, 0f, 80f), Quaternion.identity).GetComponent<Character>().ApplyDamage();
        Assert.Equal("Meadows|TestWorld", player.m_customData["FoP_LastBossBiome"]);
        // Fimbulbringer dies √(100² + 1²) ≈ 100.005 away, just beyond that distance, so the record
        // stays Meadows.
        Object.Instantiate(Fimbulbringer, new Vector3(100f, 0f, 1f), Quaternion.identity).GetComponent<Character>().ApplyDamage();
        Assert.Equal("Meadows|TestWorld", player.m_customData["FoP_LastBossBiome"]);

        // A record from another world: the world's highest defeated boss counts, the scene's unknown
        // boss key being the Deep North's.
        player.m_customData["FoP_LastBossBiome"] = "Swamp|OtherWorld";
        Assert.Equal(Heightmap.Biome.DeepNorth, BossTracker.GetLastBossBiome());
    }

    [Fact]
    public void DeepNorthKeyIsKeptWhenTheSceneHasTwoUnknownBosses()
    {
        GameObject first = Object.Instantiate(Eikthyr, default, Quaternion.identity);
        GameObject second = Object.Instantiate(Eikthyr, default, Quaternion.identity);
        first.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_one";
        second.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_two";
        // Two unknown boss keys give no single answer, so the Deep North key found at scene start
        // is kept and Fimbulbringer still counts.
        BossTracker.DetectDeepNorthBossKey(new[] { first, second });
        Object.Instantiate(Fimbulbringer, default, Quaternion.identity).GetComponent<Character>().ApplyDamage();
        Assert.Equal("DeepNorth|TestWorld", player.m_customData["FoP_LastBossBiome"]);
    }

    [Fact]
    public void TrophyTooltipsShowTheirBonusOnceAForgeIsKnown()
    {
        ItemDrop.ItemData boar = Give(TrophyBoar);
        ItemDrop.ItemData elder = Give(TrophyTheElder);
        // The tooltip reads the local player, now this stranger, who has no crafting station yet.
        Player stranger = NewPlayer();
        Assert.Equal("Boar trophy", ItemDrop.ItemData.GetTooltip(boar, 1, false));

        stranger.SetCraftingStation(Forge);
        Assert.Equal("Boar trophy\n\n<color=yellow>Forge Success added: 1%</color> <size=80%>(used up per attempt)</size>",
            ItemDrop.ItemData.GetTooltip(boar, 1, false));
        // With the fourth argument true, the bonus line is left out.
        Assert.Equal("Boar trophy", ItemDrop.ItemData.GetTooltip(boar, 1, false, true));
        Set("Trophy Boost", "Consumed on use", false);
        // With consumption off, the "used up" note disappears; The Elder's line names the tier it
        // guarantees.
        Assert.Equal("The Elder trophy\n\n<color=yellow>Forge Success: 100% on Black Forest gear</color>",
            ItemDrop.ItemData.GetTooltip(elder, 1, false));
    }

    [Fact]
    public void ForgeScanIsLoggedOnSpawnWhenAskedFor()
    {
        player.OnSpawned();
        // The scan is off by default, so spawning logs nothing about it.
        Assert.DoesNotContain("Forge of Potential can upgrade", TakeLog());

        Set("Debug", "Log forge scan", true);
        player.OnSpawned();
        string log = TakeLog();
        // The four forge items are listed in alphabetical order.
        Assert.Contains("Forge of Potential can upgrade 4 items: Bronze sword, Club, Drake helmet, Minor healing mead", log);
        Assert.Contains("Tier materials used by forge items: Bronze=BlackForest,Iron=Swamp\n", log);
        // This list includes materials that no world prefab supplies, so it comes from the
        // plug-in's own table of tier materials.
        Assert.Contains("Tier materials ignored (no forge item uses them): AskBladder, AskHide,", log);
        Assert.Contains("Forge item materials with no tier (count as Meadows): Wood\n", log);
    }
}
