// Stand-in for the game's crafting panel (InventoryGui). The plug-in's patches find their places in
// UpdateRecipe and DoCrafting by their shape, so these keep it: the selected item in a local, the
// warning localized straight after its string, the roll, chance and level in locals.
using System;
using System.Collections.Generic;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public class SelectedRecipe
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
    }

    public SelectedRecipe m_selectedRecipe = new SelectedRecipe();
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    // What the panel shows: the recipe list and the selected recipe's warning.
    public List<Recipe> m_availableRecipes = new List<Recipe>();
    public string m_recipeWarning = "";

    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes = new List<Recipe>(recipes);
    }

    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        m_recipeWarning = "";
        if (recipe == null) return;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement != null && requirement.m_upgraderResource && item != null)
            {
                m_recipeWarning = Localization.instance.Localize("$inventory_upgraderwarning");
            }
        }
    }

    public void OnCraftPressed()
    {
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        // Crafts at once, while the game only starts a craft timer on this press and crafts when
        // the timer runs out.
        DoCrafting(Player.m_localPlayer);
    }

    private void DoCrafting(Player player)
    {
        // Unlike the game, no requirements are checked and no resources are consumed before the
        // result is made.
        Inventory inventory = player.GetInventory();
        GameObject result = m_craftRecipe.m_item.gameObject;
        Piece.Requirement idol = null;
        foreach (Piece.Requirement requirement in m_craftRecipe.m_resources)
        {
            if (requirement != null && requirement.m_upgraderResource) idol = requirement;
        }
        if (idol == null || m_craftUpgradeItem == null)
        {
            inventory.AddItem(result);
            return;
        }

        ItemDrop.ItemData.SharedData idolShared = idol.m_resItem.m_itemData.m_shared;
        if (UnityEngine.Random.value < idolShared.m_breakChance)
        {
            foreach (ItemDrop.ItemData carried in inventory.GetAllItems())
            {
                if (carried.m_shared == idolShared)
                {
                    inventory.RemoveItem(carried, 1);
                    break;
                }
            }
            return;
        }

        float roll = UnityEngine.Random.Range(0f, 1f);
        float chance = idolShared.m_upgradeChance;
        int level = m_craftUpgradeItem.m_quality + 1;
        if (roll < chance)
        {
            Console.WriteLine("Upgrade succeeded: " + m_craftUpgradeItem.m_shared.m_name);
            inventory.RemoveItem(m_craftUpgradeItem, 1);
            ItemDrop.ItemData newItem = inventory.AddItem(result, level, m_craftUpgradeItem.m_customData);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_upgrader_success"));
        }
        else
        {
            Console.WriteLine("Upgrade FAILED: " + m_craftUpgradeItem.m_shared.m_name);
            inventory.RemoveItem(m_craftUpgradeItem, 1);
            inventory.AddItem(result, Math.Max(1, level - 2), m_craftUpgradeItem.m_customData);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_upgrader_failed", m_craftUpgradeItem.m_shared.m_name));
        }
    }
}
