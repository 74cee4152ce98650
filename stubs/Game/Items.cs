// Stand-in for the game's own classes (items): ItemDrop with its item data, Inventory, ObjectDB, Recipe, Piece, EffectList.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // A copy gets its own item data; the shared data stays shared.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    public static void OnCreateNew(ItemDrop item, bool pickedUp = false)
    {
        if (item == null) return;
        if (item.m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            item.m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(item.gameObject));
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Misc = 16,
            Tool = 19,
            Trophy = 13
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon() =>
            m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel)
        {
            string text = item.m_shared.m_description ?? "";
            if (item.m_shared.m_food > 0f)
                text += "\n$item_food_health: <color=orange>" + item.m_shared.m_food + "</color>" +
                        "\n$item_food_stamina: <color=orange>" + item.m_shared.m_foodStamina + "</color>" +
                        "\n$item_food_duration: <color=orange>" + item.m_shared.m_foodBurnTime + "s</color>";
            text += "\n$item_weight: <color=orange>" + (item.m_shared.m_weight * item.m_stack) + "</color>\n<color=orange>";
            return text;
        }
    }

    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public Sprite[] m_icons = new Sprite[0];
        public ItemData.ItemType m_itemType = ItemData.ItemType.Material;
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_weight = 1f;
        public float m_food;
        public float m_foodStamina;
        public float m_foodEitr;
        public float m_foodBurnTime;
        public float m_foodRegen;
        public StatusEffect m_consumeStatusEffect;
    }
}

// A grid of width*height slots holding ItemData; items of one name stack up to m_maxStackSize.
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The bkg sprite is ignored in this stub, while the game's Inventory keeps it as its
    /// background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            ItemDrop.ItemData stack;
            while (left > 0 && (stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null)
            {
                int move = Mathf.Min(stack.m_shared.m_maxStackSize - stack.m_stack, left);
                stack.m_stack += move;
                left -= move;
            }
        }
        while (left > 0)
        {
            Vector2i pos = FindEmptySlot();
            if (pos.x < 0) break;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = pos;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return left == 0;
    }

    /// <summary>
    /// In this stub, position, pickedUp, onlyIfFits and notify are ignored, and the item fills the
    /// first matching stacks and then the first empty slots. The game's version places a loaded
    /// item at the given grid position.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp = false, bool onlyIfFits = false, bool notify = true)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Max(1, stack);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        if (!AddItem(item)) return null;
        return FindFreeStackItem(item.m_shared.m_name, quality, 0f) ?? GetItem(item.m_shared.m_name, quality);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel &&
                item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        return null;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_shared.m_name == item.m_shared.m_name && it.m_quality == item.m_quality)
                room += Mathf.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
        room += (m_width * m_height - m_inventory.Count) * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    /// <summary>
    /// The matchWorldLevel argument is ignored here, so items of every world level are counted
    /// together. HaveItem and RemoveItem likewise ignore their world-level flags.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
                n += item.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string n = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : "") : item.m_shared.m_name;
            if (n == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Exists(it => it.m_gridPos.x == x && it.m_gridPos.y == y))
                    return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private void Changed() => m_onChanged?.Invoke();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    private long m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    }

    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();

    // Drops every recoverable requirement as items where the piece stood.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover) continue;
            ItemDrop.ItemData data = req.m_resItem.m_itemData.Clone();
            data.m_dropPrefab = req.m_resItem.gameObject;
            ItemDrop.DropItem(data, req.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

// Visual/sound effects to spawn; nothing is drawn or played, so Create spawns nothing.
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default(ZDOID))
    {
        return new GameObject[0];
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

// Sound effect component; playback is a no-op.
public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public bool m_distanceReverb = true;
    public bool m_useCustomReverbDistance;
}

internal static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}
