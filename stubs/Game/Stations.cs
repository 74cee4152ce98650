// Stand-in for the game's own classes (world pieces): Interactable/Hoverable, CookingStation, CraftingStation, StationExtension, Fireplace, Feast, Trader, Switch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

// Raw items put in a slot cook over time into m_to, then past twice the cook time into the overcooked item.
// Each slot lives in the ZDO as "slot<i>" (item name), "slot<i>_time" and "slot<i>_status".
public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem;
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 1.5f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public GameObject m_haveFireObject;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_overcookedEffect = new EffectList();

    private ZNetView m_nview;
    private readonly Dictionary<int, string> m_shownVisual = new Dictionary<int, string>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_addFoodSwitch != null)
        {
            m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
            m_addFoodSwitch.m_hoverText = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook";
        }
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
            m_addFuelSwitch.m_onHover = OnFuelSwitchHover;
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) UpdateCooking(Time.deltaTime);
        UpdateVisual();
    }

    private void UpdateCooking(float dt)
    {
        bool fire = IsFireLit();
        if (!fire) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status);
            if (item == "" || status == Status.Burnt) continue;
            cooking = true;
            // Cook time grows by the frame's deltaTime, so slots advance only while the station is
            // loaded and owned; the game's CookingStation adds the world time passed since its
            // last update, kept in the ZDO, so food also cooks while the owner is away.
            time += dt;
            ItemConversion raw = GetItemConversion(item);
            ItemConversion cooked = raw == null ? m_conversion.Find(c => c.m_to != null && c.m_to.gameObject.name == item) : null;
            if (raw != null && time > raw.m_cookTime)
            {
                m_doneEffect.Create(m_slots[i].position, Quaternion.identity);
                SetSlot(i, raw.m_to.gameObject.name, time, Status.Done);
            }
            else if (cooked != null && time > cooked.m_cookTime * 2f && m_overCookedItem != null)
            {
                m_overcookedEffect.Create(m_slots[i].position, Quaternion.identity);
                SetSlot(i, m_overCookedItem.gameObject.name, time, Status.Burnt);
            }
            else
            {
                SetSlot(i, item, time, status);
            }
        }
        if (m_useFuel && cooking)
            SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }

    private ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot + "_time", 0f);
        status = (Status)zdo.GetInt("slot" + slot + "_status", 0);
    }

    private void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot + "_time", cookedTime);
        zdo.Set("slot" + slot + "_status", (int)status);
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_nview.GetZDO().GetString("slot" + i, "") == "") return i;
        return -1;
    }

    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f;

    private void SetFuel(float fuel) => m_nview.GetZDO().Set("fuel", fuel);

    private bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        if (!m_requireFire) return true;
        foreach (Fireplace fire in FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= m_fireCheckRadius)
                return true;
        return false;
    }

    // Shows the slot's item as a copy of its prefab under the slot transform (a copy without a ZDO).
    private void SetSlotVisual(int i, string item, bool cooking, Status status)
    {
        if (i < 0 || i >= m_slots.Length) return;
        string key = item + "|" + status;
        if (m_shownVisual.TryGetValue(i, out string shown) && shown == key) return;
        m_shownVisual[i] = key;
        Transform slot = m_slots[i];
        for (int c = slot.childCount - 1; c >= 0; c--) Destroy(slot.GetChild(c).gameObject);
        GameObject prefab = string.IsNullOrEmpty(item) || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(item);
        if (prefab == null) return;
        bool prev = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            GameObject visual = Instantiate(prefab, slot.position, slot.rotation, slot);
            visual.name = item;
        }
        finally
        {
            ZNetView.m_forceDisableInit = prev;
        }
    }

    private void UpdateVisual()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status);
            SetSlotVisual(i, item, item != "", status);
        }
        if (m_haveFireObject != null) m_haveFireObject.SetActive(IsFireLit());
    }

    // Drops the item in the world at the slot, nudged toward the user.
    private void SpawnItem(string name, int slot, Vector3 userPoint, bool fromCooking)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) throw new InvalidOperationException("No item prefab " + name);
        Vector3 from = slot >= 0 && slot < m_slots.Length ? m_slots[slot].position : transform.position;
        Vector3 pos = from + Vector3.up * 0.2f + (userPoint - from).normalized * 0.3f;
        GameObject go = Instantiate(prefab, pos, Quaternion.identity);
        ItemDrop.OnCreateNew(go.GetComponent<ItemDrop>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float time, out Status status);
            if (item != "" && status != Status.NotDone)
            {
                SpawnItem(item, i, user.transform.position, true);
                SetSlot(i, "", 0f, Status.NotDone);
                return true;
            }
        }
        if (m_useFuel && GetFuel() <= 0f && m_fuelItem != null && user.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name))
            return OnAddFuelSwitch(null, user, null);
        return OnAddFoodSwitch(null, user, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useFuel && m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
            return OnAddFuelSwitch(null, user, item);
        return OnAddFoodSwitch(null, user, item);
    }

    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        if (!IsFireLit())
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        if (item == null)
        {
            foreach (ItemConversion c in m_conversion)
                if (c.m_from != null && (item = user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name)) != null) break;
            if (item == null)
            {
                player?.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
                return false;
            }
        }
        ItemConversion conv = m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conv == null)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_cantcookthis");
            return false;
        }
        int slot = GetFreeSlot();
        if (slot < 0)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
            return false;
        }
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        SetSlot(slot, conv.m_from.gameObject.name, 0f, Status.NotDone);
        m_addEffect.Create(m_slots[slot].position, Quaternion.identity);
        return true;
    }

    private bool OnAddFuelSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        if (m_fuelItem == null) return false;
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuelName))
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_outof " + fuelName);
            return false;
        }
        user.GetInventory().RemoveItem(fuelName, 1);
        SetFuel(GetFuel() + 1f);
        player?.Message(MessageHud.MessageType.Center, "$msg_added " + fuelName);
        return true;
    }

    private string OnFuelSwitchHover() =>
        m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " +
        (m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name;
        if (m_useFuel) text += " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )";
        if (m_nview != null && m_nview.IsValid())
            for (int i = 0; i < m_slots.Length; i++)
            {
                GetSlot(i, out string item, out float time, out Status status);
                if (item == "") continue;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                string label = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : item;
                text += "\n" + label + (status == Status.NotDone ? " ($piece_cstand_cooking)" : status == Status.Done ? " ($piece_cstand_done)" : " ($piece_cstand_burnt)");
            }
        return Localization.instance != null
            ? Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cstand_cook")
            : text;
    }

    public string GetHoverName() => m_name;
}

// A crafting station: its level is 1 plus the number of different extensions attached in range.
public class CraftingStation : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_useDistance = 2.5f;
    public bool m_craftRequireFire;
    public int m_useAnimation;
    public EffectList m_craftItemDoneEffects = new EffectList();

    private ZNetView m_nview;
    private List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateExtensions();
    }

    private void UpdateExtensions()
    {
        m_attachedExtensions.Clear();
        foreach (StationExtension ext in FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
            if (ext.m_craftingStation != null && ext.m_craftingStation.m_name == m_name &&
                Vector3.Distance(ext.transform.position, transform.position) <= ext.m_maxStationDistance)
                m_attachedExtensions.Add(ext);
    }

    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        UpdateExtensions();
        HashSet<string> kinds = new HashSet<string>();
        foreach (StationExtension ext in m_attachedExtensions) kinds.Add(Utils.GetPrefabName(ext.gameObject));
        return 1 + kinds.Count;
    }

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireFire && !HaveFire())
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        return true;
    }

    private bool HaveFire()
    {
        foreach (Fireplace fire in FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= 2f) return true;
        return false;
    }

    // Opens the game's crafting window at this station.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = user as Player;
        if (player == null || player != Player.m_localPlayer || !InUseDistance(player)) return false;
        if (!CheckUsable(player, true)) return false;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + " ( $msg_level " + GetLevel() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_name;
}

public class StationExtension : MonoBehaviour, Hoverable
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    public string GetHoverText() => Localization.instance != null
        ? Localization.instance.Localize(GetComponent<Piece>() != null ? GetComponent<Piece>().m_name : name)
        : name;

    public string GetHoverName() => GetComponent<Piece>() != null ? GetComponent<Piece>().m_name : name;
}

// A fire that burns its fuel (kept in the ZDO as "fuel") down by one every m_secPerFuel seconds.
public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public EffectList m_fuelAddedEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f) m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Fuel burns by Time.deltaTime, so it drops only while this object is loaded and its
        // owner's game is running; the game's Fireplace instead measures world time since its last
        // update, kept in the ZDO, so a fire also burns down while nobody is near.
        if (m_nview.IsOwner() && m_secPerFuel > 0f)
            m_nview.GetZDO().Set("fuel", Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        bool burning = IsBurning();
        if (m_enabledObject != null) m_enabledObject.SetActive(burning);
        if (m_enabledObjectHigh != null) m_enabledObjectHigh.SetActive(burning && GetFuel() > m_maxFuel * 0.5f);
        if (m_enabledObjectLow != null) m_enabledObjectLow.SetActive(burning && GetFuel() <= m_maxFuel * 0.5f);
    }

    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f;

    public bool IsBurning() => GetFuel() > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || m_nview == null || !m_nview.IsValid()) return false;
        return UseItem(user, m_fuelItem.m_itemData);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Player player = user as Player;
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (item.m_shared.m_name != fuelName) return false;
        if (GetFuel() > m_maxFuel - 1f)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuelName))
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_outof " + fuelName);
            return false;
        }
        user.GetInventory().RemoveItem(fuelName, 1);
        m_nview.GetZDO().Set("fuel", GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        player?.Message(MessageHud.MessageType.Center, "$msg_fireadding " + fuelName);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " +
                      (m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_name;
}

// A placed feast: portions in the ZDO (ZDOVars.s_value, -1 until first set); each Use eats one.
public class Feast : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class FeastLevel
    {
        public float m_threshold;
        public float m_thresholdBelowMax = 1f;
        public GameObject m_onAboveEquals;
        public GameObject m_onBelow;
    }

    public ItemDrop m_foodItem;
    private int m_eatStacks = 10;
    private List<FeastLevel> m_feastParts = new List<FeastLevel>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        UpdateVisual();
    }

    private int GetStacks()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_eatStacks;
        int v = m_nview.GetZDO().GetInt(ZDOVars.s_value, -1);
        return v < 0 ? m_eatStacks : v;
    }

    private void UpdateVisual()
    {
        float fill = m_eatStacks > 0 ? (float)GetStacks() / m_eatStacks : 0f;
        foreach (FeastLevel part in m_feastParts)
        {
            bool above = fill >= part.m_threshold;
            if (part.m_onAboveEquals != null) part.m_onAboveEquals.SetActive(above);
            if (part.m_onBelow != null) part.m_onBelow.SetActive(!above);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        Player player = user as Player;
        if (player == null || m_foodItem == null) return false;
        int stacks = GetStacks();
        if (stacks <= 0) return false;
        if (!player.EatFood(m_foodItem.m_itemData))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_nomore");
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_value, stacks - 1);
        RPC_EatConfirmation(player.GetPlayerID());
        if (stacks - 1 <= 0) Destroy(gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_EatConfirmation(long sender)
    {
        UpdateVisual();
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string name = m_foodItem != null ? m_foodItem.m_itemData.m_shared.m_name : "";
        string text = name + " ( " + GetStacks() + "/" + m_eatStacks + " )\n[<color=yellow><b>$KEY_Use</b></color>] $item_eat";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_foodItem != null ? m_foodItem.m_itemData.m_shared.m_name : "";
}

// A trader; Use greets (its store window is not rebuilt).
public class Trader : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // The game's Trader opens its store window on Use as well as speaking a line; this stub
        // only shows the message.
        if (hold) return false;
        (character as Player)?.Message(MessageHud.MessageType.Center, m_name + ": $npc_haldor_random_talk1");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_name;
}

// A use point that calls back its owner (m_onUse) and shows its owner's hover text.
public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_onHover != null ? m_onHover() : m_hoverText;
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_name;
}
