/*
 * Checks the rules under the forge panel's success rate. Malformed Trophy bonuses and Boss trophy
 * tiers entries are skipped with one warning each, only on first read. A gear item's tier comes
 * from its idol, then its materials, then Meadows. The shown rate is base plus trophy minus streak
 * penalty, held between 0 and 100.
 */
using Xunit;
using static ForgeOfPotentialRedux.Tests.World;

namespace ForgeOfPotentialRedux.Tests;

// The rules the forge jobs rest on: settings with bad entries, the gear's tier, the rate's bounds.
public class RuleTests : WorldTest
{
    [Fact]
    public void BadSettingEntriesAreSkippedWithOneWarning()
    {
        // The first three entries are rejected: abc is not a number, -2 is refused, and Nonsense
        // has no '='. The later TrophyBoar=30 is what counts, so the panel reads base 50% plus
        // trophy 30%.
        Set("Trophy Boost", "Trophy bonuses", "TrophyBoar=abc,TrophyDeer=-2,Nonsense,TrophyBoar=30,TrophyUnknown=5");
        Set("Trophy Boost", "Boss trophy tiers", "TrophyEikthyr=None,TrophyTheElder=Ocean,TrophyDeer=blackforest");
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0.5f;
        Give(TrophyBoar);
        Assert.Contains("(base 50%, trophy +30%)", Panel(SwordUpgrade, Give(Sword)));
        Give(TrophyTheElder);
        Give(TrophyDeer);
        // TrophyDeer=blackforest is not in the warned list, so the biome name matches regardless
        // of case; the sword's tier is BlackForest, and with that trophy carried the rate shows
        // 100%.
        Assert.Contains("Success rate: 100%</color></size> <size=80%>(Deer trophy)</size>", Panel(SwordUpgrade, Carried(Sword)));

        string log = TakeLog();
        foreach (string entry in new[] { "TrophyBoar=abc", "TrophyDeer=-2", "Nonsense" })
            Assert.Contains($"Ignoring invalid trophy bonus entry '{entry}'; expected 'TrophyPrefab=percent'.", log);
        Assert.Contains("Trophy prefab 'TrophyUnknown' not found; it will have no effect.", log);
        foreach (string entry in new[] { "TrophyEikthyr=None", "TrophyTheElder=Ocean" })
            Assert.Contains($"Ignoring invalid 'Boss trophy tiers' entry '{entry}'; expected 'Prefab=Biome'.", log);
        // A second panel update with a new sword logs no further warning, so each bad entry is
        // reported only once.
        Panel(SwordUpgrade, Give(Sword));
        Assert.DoesNotContain("Ignoring", TakeLog());
    }

    [Fact]
    public void GearTierComesFromTheIdolElseTheMaterialsElseMeadows()
    {
        Assert.Equal(Heightmap.Biome.BlackForest, BossTrophy.GetItemTier(Give(Sword)));
        Assert.Equal(Heightmap.Biome.Swamp, BossTrophy.GetItemTier(Give(Helmet)));
        Assert.Equal(Heightmap.Biome.Meadows, BossTrophy.GetItemTier(Give(Club)));
        // An item with no tier gives null rather than falling back to Meadows.
        Assert.Null(BossTrophy.GetItemTier(Give(Mead)));
    }

    [Fact]
    public void RateStaysWithinZeroAndHundred()
    {
        Set("Trophy Boost", "Trophy bonuses", "TrophyBoar=80");
        Set("Success Penalty", "Enabled", true);
        Set("Success Penalty", "Penalty per success (%)", 30f);
        Set("Success Penalty", "Maximum penalty (%)", 100f);
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0.5f;
        ItemDrop.ItemData sword = Give(Sword);
        sword.m_customData["FoP_UpgradeStreak"] = "-4";
        // A negative streak adds no penalty: the rate is the idol's 50% alone, and with no
        // adjustments the breakdown is left out, so a newline follows the tag.
        Assert.Contains("Success rate: 50%</color></size>\n", Panel(SwordUpgrade, sword));
        sword.m_customData["FoP_UpgradeStreak"] = "1";
        Give(TrophyBoar);
        // Streak 1 at 30% per success, plus the Boar trophy's 80%: 50 - 30 + 80 = 100.
        Assert.Contains("Success rate: 100%</color></size> <size=80%>(base 50%, 1 in a row -30%, trophy +80%)</size>", Panel(SwordUpgrade, sword));
        player.GetInventory().GetAllItems().Clear();
        sword.m_customData["FoP_UpgradeStreak"] = "2";
        // With the inventory emptied the trophy is gone: 50 - 2 × 30 = -10, which is shown as 0%.
        Assert.Contains("Success rate: 0%</color></size> <size=80%>(base 50%, 2 in a row -60%)</size>", Panel(SwordUpgrade, sword));
    }
}
