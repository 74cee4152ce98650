// Stand-in for the game's own classes (characters): Character, Humanoid, Player, PlayerController, Skills, Game/PlayerProfile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_walkSpeed = 1.6f;
    public float m_jumpForce = 8f;
    public float m_health = 25f;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    protected SEMan m_seman;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Vector3 m_currentVel = Vector3.zero;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateWalking(dt);
    }

    // Moves the character along m_moveDir at walk speed changed by its status effects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        // The game's own walking also handles running, stamina, ground contact and physics; this
        // stub only moves the transform at walk speed scaled by status effects, so the run input
        // has no effect here.
        float speed = m_walkSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        m_currentVel = dir * speed;
        transform.position += m_currentVel * dt;
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }

    public SEMan GetSEMan() => m_seman;
    public bool IsDead() => m_health <= 0f;
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
    public Vector3 GetLookDir() => m_lookDir;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStamina = 10f;
    public float m_blockStaminaDrain = 10f;
    public float m_swimStaminaDrainMaxSkill = 5f;
    public float m_placeStamina = 5f;
    public float m_autoPickupRange = 2f;

    private long m_playerID;
    private string m_playerName = "";
    private Skills m_skills;
    private Quaternion m_lookYaw = Quaternion.identity;
    private bool m_noPlacementCost;
    private string m_emote = "";
    private GameObject m_hovering;
    private readonly List<Food> m_foods = new List<Food>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private Dictionary<string, string> m_customData = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        m_skills = new Skills(this);
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer() => m_localPlayer = this;

    internal void SetIdentity(long id, string playerName)
    {
        m_playerID = id;
        m_playerName = playerName;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", id);
            m_nview.GetZDO().Set("playerName", playerName);
        }
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", m_playerID) : m_playerID;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", m_playerName) : m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        UpdateFood(Time.deltaTime);
        if (this == m_localPlayer) AutoPickup();
    }

    // Items lying in the world within m_autoPickupRange (measured along the ground, nothing falls here) go into the inventory when they fit.
    private void AutoPickup()
    {
        // The game pulls nearby items toward the player before taking them; this stub adds each
        // item in range at once and destroys its object.
        foreach (ItemDrop drop in FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            ZNetView nview = drop.GetComponent<ZNetView>();
            Vector3 offset = drop.transform.position - transform.position;
            if (nview == null || !nview.IsValid() || new Vector2(offset.x, offset.z).magnitude > m_autoPickupRange || Mathf.Abs(offset.y) > 2f) continue;
            if (!m_inventory.AddItem(drop.m_itemData)) continue;
            Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack, drop.m_itemData.GetIcon());
            Destroy(drop.gameObject);
        }
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInCenter = true)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);

    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        float multiplier = 1f;
        m_seman.ModifyRaiseSkill(skill, ref multiplier);
        m_skills.RaiseSkill(skill, value * multiplier);
    }

    // Puts the item's food in a free food slot (3 at most) and applies its consume effect.
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return false;
        Food same = m_foods.Find(f => f.m_name == item.m_shared.m_name);
        if (same == null && m_foods.Count >= 3) return false;
        if (same == null) m_foods.Add(same = new Food { m_name = item.m_shared.m_name, m_item = item });
        same.m_time = item.m_shared.m_foodBurnTime;
        same.m_health = item.m_shared.m_food;
        same.m_stamina = item.m_shared.m_foodStamina;
        same.m_eitr = item.m_shared.m_foodEitr;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        return true;
    }

    public List<Food> GetFoods() => m_foods;

    // The character's save: inventory items, custom data, known recipes and materials, one per line (values escaped).
    internal void Save(TextWriter writer)
    {
        // Unlike the game, which writes a player into a binary package, this stub writes plain
        // text lines that Load below reads back.
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_dropPrefab == null) continue;
            string line = "item " + item.m_dropPrefab.name + " " + item.m_stack + " " + item.m_quality;
            foreach (KeyValuePair<string, string> kv in item.m_customData) line += " " + Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value);
            writer.WriteLine(line);
        }
        foreach (KeyValuePair<string, string> kv in m_customData) writer.WriteLine("data " + Uri.EscapeDataString(kv.Key) + " " + Uri.EscapeDataString(kv.Value));
        foreach (string name in m_knownRecipes) writer.WriteLine("recipe " + Uri.EscapeDataString(name));
        foreach (string name in m_knownMaterial) writer.WriteLine("material " + Uri.EscapeDataString(name));
    }

    internal void Load(string[] lines)
    {
        foreach (string line in lines)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 2) continue;
            switch (w[0])
            {
                case "item":
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(w[1]) : null;
                    if (prefab == null || w.Length < 4) break;
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = int.Parse(w[2]);
                    item.m_quality = int.Parse(w[3]);
                    for (int i = 4; i < w.Length; i++)
                    {
                        int eq = w[i].IndexOf('=');
                        if (eq > 0) item.m_customData[Uri.UnescapeDataString(w[i].Substring(0, eq))] = Uri.UnescapeDataString(w[i].Substring(eq + 1));
                    }
                    m_inventory.AddItem(item);
                    break;
                case "data":
                    m_customData[Uri.UnescapeDataString(w[1])] = w.Length > 2 ? Uri.UnescapeDataString(w[2]) : "";
                    break;
                case "recipe":
                    m_knownRecipes.Add(Uri.UnescapeDataString(w[1]));
                    break;
                case "material":
                    m_knownMaterial.Add(Uri.UnescapeDataString(w[1]));
                    break;
            }
        }
    }

    private void UpdateFood(float dt)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
        }
    }

    public bool StartEmote(string emote, bool oneshot = true)
    {
        m_emote = oneshot ? "" : emote;
        return true;
    }

    public void StopEmote() => m_emote = "";

    public bool IsSitting() => m_emote == "sit";

    public GameObject GetHoverObject() => m_hovering;

    public void SetHoverObject(GameObject go) => m_hovering = go;

    // Movement is local to where the player looks; any input other than none ends an emote.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // The game's controls also drive attacks, blocking, jumping, crouching, running and
        // dodging; this stub keeps only the move direction, and attack or jump serve only to end
        // an emote.
        if (movedir.sqrMagnitude > 0.0001f || attack || jump) m_emote = "";
        m_moveDir = m_lookYaw * movedir;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        // Only the horizontal axis turns the player here; the game's own look also pitches with
        // mouseLook.y, which this stub ignores.
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
    }

    // Places a copy of the piece's prefab and pays its requirements.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Piece PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null) return null;
        if (!m_noPlacementCost)
        {
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
                {
                    Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    return null;
                }
            ConsumeResources(piece.m_resources, 0);
        }
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        placed.m_placeEffect.Create(pos, rot, go.transform);
        return placed;
    }

    // Uses the object as the Use key does: its Interactable, else one in a parent.
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead()) return false;
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }
}

// Reads the movement keys into the player's controls while input is taken.
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1f;
        if (Input.GetKey(KeyCode.S)) move.z -= 1f;
        if (Input.GetKey(KeyCode.D)) move.x += 1f;
        if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        m_character.SetMouseLook(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")));
        m_character.SetControls(move, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), Input.GetMouseButtonDown(1),
            Input.GetMouseButton(1), false, false, Input.GetKeyDown(KeyCode.Space), false, Input.GetKey(KeyCode.LeftShift), false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        if (Console.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        return !InInventoryEtc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InInventoryEtc() => InventoryGui.IsVisible();
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    /// <summary>
    /// The game's version also sets the animator parameter and syncs it to other clients; this stub
    /// only records the value.
    /// </summary>
    public void SetInt(string name, int value) => m_ints[name] = value;
}

public class VisEquipment : MonoBehaviour
{
    private List<GameObject> m_shoulderItemInstances = new List<GameObject>();
}

public class Skills
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Player m_player;
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_accumulators = new Dictionary<SkillType, float>();

    public Skills(Player player)
    {
        m_player = player;
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None) m_skills.Add(new SkillDef { m_skill = type });
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
    }

    // Each level needs more experience than the last; levels stop at 100.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        float level = Level(skillType);
        if (level >= 100f) return;
        m_accumulators.TryGetValue(skillType, out float acc);
        acc += factor;
        float next = Mathf.Pow(level + 1f, 1.5f) * 0.5f + 0.5f;
        if (acc >= next)
        {
            acc -= next;
            m_levels[skillType] = Mathf.Min(level + 1f, 100f);
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)(level + 1f));
        }
        m_accumulators[skillType] = acc;
    }

    private float Level(SkillType skillType) => m_levels.TryGetValue(skillType, out float v) ? v : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => Level(skillType);

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
}

public enum PlayerStatType
{
    Deaths = 0,
    CraftsOrUpgrades = 1,
    Crafts = 2,
    Builds = 3,
    Jumps = 4
}

public class PlayerProfile
{
    private readonly string m_playerName;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string playerName)
    {
        m_playerName = playerName;
    }

    public string GetName() => m_playerName;

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float v);
        m_playerStats[stat] = v + amount;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>
    /// The game uses the profile picked when play starts; this stub always gives a fresh profile
    /// named Player.
    /// </summary>
    private PlayerProfile m_playerProfile = new PlayerProfile("Player");

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
