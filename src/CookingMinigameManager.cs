/*
 * Opens recipe selection and turns a finished minigame into spawned items: Perfect gives two of
 * the recipe's output, Success gives one, Burnt gives one of the station's overcooked item or
 * "Coal", and any other result gives nothing. A batch finish applies one result to several slots
 * and may downgrade some Perfect slots to Success. Each item goes into a station slot through
 * StationCalls.SpawnItem when there is a station and a real slot. Otherwise it drops near the
 * player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CookingQTE;

public class CookingMinigameManager
{
    public static CookingMinigameManager Instance { get; } = new();

    public void OpenRecipeSelect(CookingStation station, Player player, List<CookingStation.ItemConversion> recipes)
    {
        CookingUIController.Show(station, player, recipes);
    }

    public void OnMinigameCompleteBatch(CookingStation station, List<int> slots, Player player, CookingStation.ItemConversion recipe, MinigameResult result)
    {
        // With a null or empty slot list, one award is still given with slot -1, and that award
        // drops at the player's feet.
        if (slots == null || slots.Count == 0)
        {
            OnMinigameComplete(station, -1, player, recipe, result);
            return;
        }

        // Only a Perfect result is split. Slots whose index is at or above this value become
        // Success. If the value is 0 or less, every slot is downgraded. If it is at least the slot
        // count, every slot stays Perfect.
        int perfectSlot = result == MinigameResult.Perfect ? CauldronRecipes.KissAmount(slots.Count, slots.Count) - slots.Count : 0;
        for (int i = 0; i < slots.Count; i++)
        {
            MinigameResult slotResult = result == MinigameResult.Perfect && i >= perfectSlot
                ? MinigameResult.Success
                : result;
            OnMinigameComplete(station, slots[i], player, recipe, slotResult);
        }
    }

    public void OnMinigameComplete(CookingStation station, int slot, Player player, CookingStation.ItemConversion recipe, MinigameResult result)
    {
        string itemName;
        int count;
        switch (result)
        {
            case MinigameResult.Perfect:
                itemName = recipe.m_to.name;
                count = 2;
                break;
            case MinigameResult.Success:
                itemName = recipe.m_to.name;
                count = 1;
                break;
            case MinigameResult.Burnt:
                itemName = GetBurntItemName(station);
                count = 1;
                break;
            default:
                return;
        }

        for (int i = 0; i < count; i++)
        {
            // A null station or the -1 sentinel slot sends each item to the ground near the player
            // instead.
            if (station != null && slot != -1)
            {
                StationCalls.SpawnItem(station, itemName, slot, player.transform.position, false);
            }
            else
            {
                SpawnAtPlayer(player, itemName);
            }
        }
    }

    public static string GetBurntItemName(CookingStation station)
    {
        if (station != null && station.m_overCookedItem != null)
            return station.m_overCookedItem.name;
        return "Coal";
    }

    private void SpawnAtPlayer(Player player, string itemName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
        // An item name that has no prefab spawns nothing, with no message.
        if (prefab == null)
            return;

        // The item appears one unit above the player, shifted by up to 0.3 units in a random
        // direction, with a random yaw.
        Vector3 pos = player.transform.position + Vector3.up + Random.insideUnitSphere * 0.3f;
        Quaternion rot = Quaternion.Euler(0, Random.Range(0, 360), 0);
        GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        ItemDrop.OnCreateNew(drop);
    }
}
