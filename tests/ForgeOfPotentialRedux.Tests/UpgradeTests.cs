/*
 * Tests the forge's upgrade rules by pressing the crafting panel's button and reading back the
 * message, the item's level and the panel's warning text. The cases cover failure penalties, the
 * idol, the gear-only filter, the level cap and how bosses raise it, trophy bonuses, and the
 * success-streak penalty. Each test changes settings with Set and edits the idol prefab's shared
 * chance fields. WorldTest restores the settings after each test and resets the idol in its
 * constructor.
 */
using Xunit;
using static ForgeOfPotentialRedux.Tests.World;

namespace ForgeOfPotentialRedux.Tests;

// J3–J10: upgrades at the forge, pressed through the crafting panel.
public class UpgradeTests : WorldTest
{
    [Fact]
    public void FailedUpgradeResetsToLevelOneOrLosesTheSetLevels()
    {
        // With a zero chance every press fails, so the level-3 sword falls to 1 under the default
        // reset rule.
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0f;
        Give(Idol);
        Assert.Equal("<size=100%>Bronze sword level was reduced!</size>", Press(SwordUpgrade, Give(Sword, 3)));
        Assert.Equal(1, Carried(Sword).m_quality);

        Set("Forge of Potential", "Reset to level 1 on failure", false);
        Set("Forge of Potential", "Levels lost on fail", 1);
        // The carried sword is already at 1, and the assertion below shows it stays at 1, so
        // losing a level never takes it under 1.
        Press(SwordUpgrade, Carried(Sword));
        // A new level-3 sword loses one level, 3 - 1 = 2, giving the final levels 1 and 2 for the
        // two swords.
        Press(SwordUpgrade, Give(Sword, 3));
        Assert.Equal(new[] { 1, 2 }, player.GetInventory().GetAllItems().FindAll(item => item.m_dropPrefab == Sword).ConvertAll(item => item.m_quality));
    }

    [Fact]
    public void IdolNeverBreaks()
    {
        // Break chance 1 would destroy the idol on every use if it applied, so the idol surviving
        // shows it is ignored.
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance = 1f;
        ItemDrop.ItemData idol = Give(Idol);
        Press(SwordUpgrade, Give(Sword));
        Assert.Contains(idol, player.GetInventory().GetAllItems());
        Assert.Equal(2, Carried(Sword).m_quality);
    }

    [Fact]
    public void ForgeTakesGearOnly()
    {
        var recipes = new System.Collections.Generic.List<Recipe> { SwordCraft, SwordUpgrade, MeadUpgrade };
        // At the forge the list drops the mead upgrade and keeps the sword craft and the sword
        // upgrade.
        Gui.UpdateRecipeList(recipes);
        Assert.Equal(new[] { SwordCraft, SwordUpgrade }, Gui.m_availableRecipes);
        // The Mountain idol is given so the refusal below cannot come from a missing resource.
        Give(Idol3);
        Assert.Equal("The Forge of Potential only upgrades weapons, armor and tools.", Press(MeadUpgrade, Give(Mead)));
        Assert.Equal(1, Carried(Mead).m_quality);

        // At the workbench nothing is filtered, so the same list comes back whole.
        player.SetCraftingStation(Workbench);
        Gui.UpdateRecipeList(recipes);
        Assert.Equal(recipes, Gui.m_availableRecipes);
    }

    [Fact]
    public void LevelCapRefusesAndRisesWithBosses()
    {
        Give(Idol);
        // With no boss defeated the cap is 4, so a level-4 sword is refused and keeps its level.
        Assert.Equal("Level cap reached (4). Defeat a boss to raise it by 2.", Press(SwordUpgrade, Give(Sword, 4)));
        Assert.Equal(4, Carried(Sword).m_quality);

        // DoCrafting refuses it too, for a craft that did not come through the button.
        Gui.m_craftRecipe = SwordUpgrade;
        Gui.m_craftUpgradeItem = Carried(Sword);
        // The message is blanked first, so the assertion proves DoCrafting itself wrote the
        // refusal.
        player.Message(MessageHud.MessageType.Center, "");
        Unity(Gui, "DoCrafting", player);
        Assert.Equal("Level cap reached (4). Defeat a boss to raise it by 2.", player.LastMessage);

        // Setting the boss key raises the cap from 4 to 6, so 4 to 5 is now allowed.
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        Press(SwordUpgrade, Carried(Sword));
        Assert.Equal(5, Carried(Sword).m_quality);
    }

    [Fact]
    public void PanelShowsRateDetailAndCap()
    {
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0.5f;
        ItemDrop.ItemData sword = Give(Sword);
        Assert.Equal("<size=100%>Warning - Item could lose upgrades.</size>\n<size=100%><color=yellow>Success rate: 50%</color></size>"
            + "\n<size=80%>Level cap: 4</size>", Panel(SwordUpgrade, sword));
        // A boar trophy adds one point by default: 50 + 1 = 51.
        Give(TrophyBoar);
        Assert.Contains("Success rate: 51%</color></size> <size=80%>(base 50%, trophy +1%)</size>", Panel(SwordUpgrade, sword));
        // The Elder trophy overrides the rate with 100% for this sword.
        Give(TrophyTheElder);
        Assert.Contains("Success rate: 100%</color></size> <size=80%>(The Elder trophy)</size>", Panel(SwordUpgrade, sword));
        // At the cap the red refusal line ends the warning.
        Assert.EndsWith("<size=100%><color=red>Level cap reached (4). Defeat a boss to raise it by 2.</color></size>",
            Panel(SwordUpgrade, Give(Sword, 4)));
    }

    [Fact]
    public void BestTrophyRaisesTheChance()
    {
        // The deer and the boar are both listed; only the best one counts, 50 + 50 = 100%, so the
        // upgrade is certain.
        Set("Trophy Boost", "Trophy bonuses", "TrophyBoar=50,TrophyDeer=10,TrophyEikthyr=100");
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0.5f;
        Give(Idol);
        Give(TrophyDeer);
        Give(TrophyBoar);
        Assert.Equal("Upgrade succeeded\nBoar trophy: +50% upgrade chance", Press(SwordUpgrade, Give(Sword)));
        // The boar that was used is consumed, and the unused deer trophy stays.
        Assert.Null(Carried(TrophyBoar));
        Assert.NotNull(Carried(TrophyDeer));

        // With consumption off the same boar lifts the sword from 2 to 3 and remains carried.
        Set("Trophy Boost", "Consumed on use", false);
        Give(TrophyBoar);
        Press(SwordUpgrade, Carried(Sword));
        Assert.Equal(3, Carried(Sword).m_quality);
        Assert.NotNull(Carried(TrophyBoar));

        // A boss trophy is no flat bonus, even when it is listed.
        player.GetInventory().GetAllItems().Clear();
        Give(TrophyEikthyr);
        // Eikthyr is listed at 100, yet the rate stays at the base 50% with no detail in
        // parentheses.
        Assert.Contains("Success rate: 50%</color></size>\n", Panel(SwordUpgrade, Give(Sword)));
    }

    [Fact]
    public void BossTrophyOfTheGearsTierMakesItCertain()
    {
        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0f;
        Give(Idol);
        // Eikthyr's trophy does not help this sword: the press fails at chance 0 and the trophy is
        // not used up.
        Give(TrophyEikthyr);
        Press(SwordUpgrade, Give(Sword));
        Assert.Equal(1, Carried(Sword).m_quality);
        Assert.NotNull(Carried(TrophyEikthyr));

        Give(TrophyTheElder);
        // The Elder trophy makes the upgrade certain and is consumed.
        Assert.Equal("Upgrade succeeded\nThe Elder trophy: guaranteed upgrade", Press(SwordUpgrade, Carried(Sword)));
        Assert.Equal(2, Carried(Sword).m_quality);
        Assert.Null(Carried(TrophyTheElder));
    }

    [Fact]
    public void SuccessesInARowLowerTheNextChance()
    {
        Set("Success Penalty", "Enabled", true);
        // A penalty of zero lets two successes build a streak of 2 while the chance stays 100%.
        Set("Success Penalty", "Penalty per success (%)", 0f);
        Give(Idol);
        Press(SwordUpgrade, Give(Sword));
        Press(SwordUpgrade, Carried(Sword));
        Set("Success Penalty", "Penalty per success (%)", 50f);
        Set("Success Penalty", "Maximum penalty (%)", 80f);
        // 2 successes × 50 = 100, capped at 80, so 100 - 80 = 20%.
        Assert.Contains("Success rate: 20%</color></size> <size=80%>(base 100%, 2 in a row -80%)</size>", Panel(SwordUpgrade, Carried(Sword)));

        Idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0f;
        // With the idol at 0% the press fails; its message still reports the streak penalty that
        // applied to it.
        Assert.EndsWith("\n2 successful upgrades in a row: -80% success chance", Press(SwordUpgrade, Carried(Sword)));
        // After the failure the rate is the plain 0% with no streak detail, so the failure ended
        // the streak.
        Assert.Contains("Success rate: 0%</color></size>\n", Panel(SwordUpgrade, Carried(Sword)));
    }
}
