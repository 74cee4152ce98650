// Stand-in for the game's own start-up: loads the content file, builds prefabs, the world around the player and the interface; the host's entry points.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rebuilds the whole game scene from a plain-text content file and gives helpers that act through
/// the local player. Start first resets the shared static registries and counters, then builds an
/// inactive prefab root, the main game objects, the camera and an overlay canvas with the hud, and
/// then creates the local player. Start gives the content's starting items only when that player
/// has no save file, and otherwise loads the save after the content. Load reads the content in
/// ordered passes because later kinds look earlier ones up by name: localization tokens and status
/// effects first, then items and the effects they grant, then pieces, and last recipes, placements,
/// gifts and global keys. Use, HoverText, Place, Remove, Give and Stats act on the local player
/// that Start sets up.
/// </summary>
public static class GameBoot
{
    // Every message shown to the player (MessageHud, Player.Message, center messages), localized.
    public static readonly List<string> Messages = new List<string>();

    private static Transform s_prefabRoot;
    private static readonly List<GameObject> s_world = new List<GameObject>();
    private static readonly Dictionary<string, StatusEffect> s_effects = new Dictionary<string, StatusEffect>();
    private static long s_nextPlayerID = 1001L;

    // Where the local character is saved (<name>.fch) by SavePlayer and loaded by Start; null: no saving.
    public static string SaveFolder;

    public static string DefaultContentFile => Path.Combine(AppContext.BaseDirectory, "content.txt");

    // Builds the game from the content file (default: content.txt beside the stand-ins) and returns the local player.
    public static Player Start(string contentFile = null)
    {
        Messages.Clear();
        s_world.Clear();
        s_effects.Clear();
        Localization.Reset();
        ZInput.Reset();
        ZNetScene.s_instances.Clear();
        Player.s_players.RemoveAll(p => p == null);
        ZNetView.s_nextID = 1u;
        s_nextPlayerID = 1001L;
        GameObject prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        s_prefabRoot = prefabs.transform;

        GameObject root = new GameObject("_GameMain");
        root.AddComponent<ZNetScene>();
        root.AddComponent<ObjectDB>();
        root.AddComponent<Game>();
        root.AddComponent<ZoneSystem>();
        root.AddComponent<Menu>();
        root.AddComponent<Minimap>();
        root.AddComponent<Chat>();
        root.AddComponent<Console>();
        new GameObject("_Music").AddComponent<MusicMan>();

        GameObject camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        GameObject gui = new GameObject("_GameGUI", typeof(RectTransform));
        gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        CanvasScaler scaler = gui.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        Hud.Stretched("Hud", gui.transform).AddComponent<Hud>();
        Hud.Stretched("MessageHud", gui.transform).AddComponent<MessageHud>();
        Hud.Stretched("InventoryGui", gui.transform).AddComponent<InventoryGui>();

        Player player = CreatePlayer("Player", Vector3.zero, true);
        string save = SaveFile(player);
        bool returning = save != null && File.Exists(save);
        Load(File.ReadAllLines(contentFile ?? DefaultContentFile), player, !returning);
        if (returning) player.Load(File.ReadAllLines(save));
        return player;
    }

    // What the game does on logout: writes the local character to SaveFolder.
    public static void SavePlayer()
    {
        Player player = Player.m_localPlayer;
        string save = player != null ? SaveFile(player) : null;
        if (save == null) return;
        Directory.CreateDirectory(SaveFolder);
        using (StreamWriter writer = new StreamWriter(save)) player.Save(writer);
    }

    private static string SaveFile(Player player) => SaveFolder != null ? Path.Combine(SaveFolder, player.GetPlayerName() + ".fch") : null;

    // Another player: its ZDO is not owned by this session, so only the host writes it.
    public static Player AddOtherPlayer(string name, Vector3 position)
    {
        Player other = CreatePlayer(name, position, false);
        ZNetView nview = other.GetComponent<ZNetView>();
        nview.GetZDO().SetOwner(s_nextPlayerID + 5000L);
        return other;
    }

    // What pressing Use does: the local player's Interact on the target (hold: the key kept down).
    public static bool Use(GameObject target, bool hold = false)
    {
        Player player = Player.m_localPlayer;
        return player != null && player.Interact(target, hold, false);
    }

    // The hover line the hud shows while the local player looks at the target.
    public static string HoverText(GameObject target)
    {
        Player player = Player.m_localPlayer;
        if (player == null || Hud.instance == null) return "";
        player.SetHoverObject(target);
        HarmonyLib.Traverse.Create(Hud.instance).Method("UpdateCrosshair", player, 0f).GetValue();
        return Hud.instance.m_hoverName.text;
    }

    // The first placed world object made from the prefab.
    public static GameObject FindInstance(string prefabName)
    {
        foreach (GameObject go in s_world)
            if (go != null && Utils.GetPrefabName(go) == prefabName) return go;
        return null;
    }

    // The local player places the piece (its requirements are paid), as with the build tool.
    public static GameObject Place(string piecePrefab, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piecePrefab) : null;
        Piece piece = prefab != null && Player.m_localPlayer != null
            ? Player.m_localPlayer.PlacePiece(prefab.GetComponent<Piece>(), position, Quaternion.identity)
            : null;
        if (piece != null) s_world.Add(piece.gameObject);
        return piece != null ? piece.gameObject : null;
    }

    // Removes a placed piece as the build tool does: its resources drop where it stood.
    public static void Remove(GameObject target)
    {
        Piece piece = target != null ? target.GetComponentInParent<Piece>() : null;
        if (piece == null) return;
        piece.DropResources();
        UnityEngine.Object.Destroy(piece.gameObject);
    }

    public static bool Give(string prefabName, int amount)
    {
        Player player = Player.m_localPlayer;
        return player != null && player.GetInventory().AddItem(prefabName, amount, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1)) != null;
    }

    // The player's values as its status effects change them.
    public static string Stats(Player player)
    {
        SEMan se = player.GetSEMan();
        float speed = player.m_walkSpeed, carry = player.m_maxCarryWeight, run = player.m_runStaminaDrain, jumpUse = player.m_jumpStamina;
        float block = player.m_blockStaminaDrain, swim = player.m_swimStaminaDrainMaxSkill, build = player.m_placeStamina;
        float health = 1f, stamina = 1f, eitr = 1f, skill = 1f;
        Vector3 jump = Vector3.up * player.m_jumpForce;
        HitData hit = new HitData();
        hit.m_damage.m_chop = 10f;
        hit.m_damage.m_pickaxe = 10f;
        HitData.DamageModifiers mods = new HitData.DamageModifiers();
        se.ApplyStatusEffectSpeedMods(ref speed);
        se.ModifyMaxCarryWeight(player.m_maxCarryWeight, ref carry);
        se.ModifyRunStaminaDrain(player.m_runStaminaDrain, ref run);
        se.ModifyJumpStaminaUsage(player.m_jumpStamina, ref jumpUse);
        se.ModifyBlockStaminaUsage(player.m_blockStaminaDrain, ref block);
        se.ModifySwimStaminaUsage(player.m_swimStaminaDrainMaxSkill, ref swim);
        se.ModifyHomeItemStaminaUsage(player.m_placeStamina, ref build);
        se.ModifyHealthRegen(ref health);
        se.ModifyStaminaRegen(ref stamina);
        se.ModifyEitrRegen(ref eitr);
        se.ModifyRaiseSkill(Skills.SkillType.Cooking, ref skill);
        se.ApplyStatusEffectJumpMods(ref jump);
        se.ModifyAttack(Skills.SkillType.Axes, ref hit);
        se.ApplyDamageMods(ref mods);
        return string.Format(CultureInfo.InvariantCulture,
            "speed={0:0.###} carry={1:0.#} runDrain={2:0.###} jumpStamina={3:0.###} blockStamina={4:0.###} swimStamina={5:0.###} buildStamina={6:0.###} " +
            "healthRegen={7:0.###} staminaRegen={8:0.###} eitrRegen={9:0.###} skillGain={10:0.###} jump={11:0.###} chop={12:0.###} pickaxe={13:0.###} taming={14} " +
            "farming={15:0.##} fishing={16:0.##} {17}",
            speed, carry, run, jumpUse, block, swim, build, health, stamina, eitr, skill, jump.y, hit.m_damage.m_chop, hit.m_damage.m_pickaxe,
            se.HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost), player.GetSkills().GetSkillLevel(Skills.SkillType.Farming),
            player.GetSkills().GetSkillLevel(Skills.SkillType.Fishing), mods);
    }

    public static StatusEffect AddStatusEffect(Player player, string name) =>
        s_effects.TryGetValue(name, out StatusEffect se) ? player.GetSEMan().AddStatusEffect(se, true) : null;

    private static Player CreatePlayer(string name, Vector3 position, bool local)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        AddModel(go, new Vector3(0.6f, 1.8f, 0.4f), new Vector3(0f, 0.9f, 0f));
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>();
        Player player = go.AddComponent<Player>();
        if (local) go.AddComponent<PlayerController>();
        go.SetActive(true);
        foreach (Skills.SkillDef def in player.GetSkills().m_skills) def.m_icon = BlankIcon("skill_" + def.m_skill);
        player.SetIdentity(s_nextPlayerID++, name);
        if (local) player.SetLocalPlayer();
        return player;
    }

    private static void AddModel(GameObject go, Vector3 size, Vector3 center)
    {
        GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
        model.name = "model";
        model.transform.SetParent(go.transform, false);
        model.transform.localPosition = center;
        model.transform.localScale = size;
    }

    private static Sprite BlankIcon(string name)
    {
        Texture2D tex = new Texture2D(32, 32);
        Color[] pixels = new Color[32 * 32];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
        tex.SetPixels(pixels);
        tex.Apply();
        Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    // ---- content ----

    private sealed class Line
    {
        public string Kind;
        public string Name;
        public readonly List<string> Words = new List<string>();
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public string Get(string key, string fallback = "") => Values.TryGetValue(key, out string v) ? v : fallback;
        public float F(string key, float fallback = 0f) => Values.TryGetValue(key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : fallback;
        public int I(string key, int fallback = 0) => Values.TryGetValue(key, out string v) ? int.Parse(v, CultureInfo.InvariantCulture) : fallback;
        public bool B(string key, bool fallback = false) => Values.TryGetValue(key, out string v) ? v == "1" || v == "true" : fallback;
    }

    private static List<Line> Parse(string[] lines)
    {
        List<Line> result = new List<Line>();
        foreach (string raw in lines)
        {
            string text = raw.Trim();
            if (text.Length == 0 || text.StartsWith("#")) continue;
            string[] parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Line line = new Line { Kind = parts[0], Name = parts.Length > 1 ? parts[1] : "" };
            if (line.Kind == "token")
            {
                line.Words.Add(text.Substring(text.IndexOf(line.Name, line.Kind.Length, StringComparison.Ordinal) + line.Name.Length).Trim());
            }
            else
            {
                for (int i = 2; i < parts.Length; i++)
                {
                    int eq = parts[i].IndexOf('=');
                    if (eq > 0) line.Values[parts[i].Substring(0, eq)] = parts[i].Substring(eq + 1);
                    else line.Words.Add(parts[i]);
                }
            }
            result.Add(line);
        }
        return result;
    }

    private static void Load(string[] text, Player player, bool startItems)
    {
        List<Line> lines = Parse(text);
        Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        ItemDrop Item(string prefab) => prefabs.TryGetValue(prefab, out GameObject go) ? go.GetComponent<ItemDrop>() : throw new InvalidDataException("content: unknown item " + prefab);

        foreach (Line l in lines)
            if (l.Kind == "token") Localization.instance.AddWord(l.Name, l.Words[0]);
            else if (l.Kind == "se") s_effects[l.Name] = MakeEffect(l);
        foreach (Line l in lines)
            if (l.Kind == "item") prefabs[l.Name] = MakeItem(l);
        foreach (Line l in lines)
            if (l.Kind == "item" && l.Values.ContainsKey("se"))
                Item(l.Name).m_itemData.m_shared.m_consumeStatusEffect = s_effects[l.Get("se")];

        foreach (Line l in lines)
        {
            GameObject go;
            switch (l.Kind)
            {
                case "fireplace":
                    go = MakePiece(l, new Vector3(1f, 0.4f, 1f));
                    Fireplace fire = go.AddComponent<Fireplace>();
                    fire.m_name = l.Get("name");
                    fire.m_fuelItem = Item(l.Get("fuel", "Wood"));
                    fire.m_startFuel = l.F("start", 3f);
                    fire.m_maxFuel = l.F("max", 10f);
                    fire.m_secPerFuel = l.F("sec", 3000f);
                    fire.m_enabledObject = Child(go, "_enabled", Vector3.up * 0.5f);
                    break;
                case "cookingstation":
                    go = MakePiece(l, new Vector3(1.2f, 0.3f, 0.4f), 1f);
                    CookingStation cs = go.AddComponent<CookingStation>();
                    cs.m_name = l.Get("name");
                    int slots = l.I("slots", 2);
                    cs.m_slots = new Transform[slots];
                    for (int i = 0; i < slots; i++)
                        cs.m_slots[i] = Child(go, "slot" + i, new Vector3((i - (slots - 1) * 0.5f) * 0.35f, 1.2f, 0f)).transform;
                    cs.m_requireFire = l.B("fire", true);
                    cs.m_overCookedItem = l.Values.ContainsKey("overcooked") ? Item(l.Get("overcooked")) : null;
                    if (l.Values.ContainsKey("fuel"))
                    {
                        cs.m_useFuel = true;
                        cs.m_fuelItem = Item(l.Get("fuel"));
                        cs.m_maxFuel = l.I("max", 10);
                        cs.m_secPerFuel = l.F("sec", 5000f);
                        cs.m_addFoodSwitch = Child(go, "add_food", new Vector3(0f, 0.8f, 0.5f)).AddComponent<Switch>();
                        cs.m_addFuelSwitch = Child(go, "add_fuel", new Vector3(0f, 0.2f, 0.5f)).AddComponent<Switch>();
                        cs.m_haveFireObject = Child(go, "_fire", new Vector3(0f, 0.3f, 0f));
                    }
                    foreach (string conv in l.Get("cook").Split(','))
                    {
                        string[] ft = conv.Split('>', ':');
                        cs.m_conversion.Add(new CookingStation.ItemConversion
                        {
                            m_from = Item(ft[0]), m_to = Item(ft[1]), m_cookTime = float.Parse(ft[2], CultureInfo.InvariantCulture)
                        });
                    }
                    break;
                case "craftingstation":
                    go = MakePiece(l, new Vector3(1f, 0.8f, 1f));
                    CraftingStation station = go.AddComponent<CraftingStation>();
                    station.m_name = l.Get("name");
                    station.m_icon = go.GetComponent<Piece>().m_icon;
                    station.m_useAnimation = l.I("anim", 1);
                    station.m_craftRequireFire = l.B("fire");
                    station.m_useDistance = l.F("use", 2.5f);
                    break;
                case "extension":
                    go = MakePiece(l, new Vector3(0.8f, 1f, 0.4f));
                    StationExtension ext = go.AddComponent<StationExtension>();
                    ext.m_craftingStation = prefabs[l.Get("station")].GetComponent<CraftingStation>();
                    ext.m_maxStationDistance = l.F("dist", 5f);
                    break;
                case "feast":
                    go = MakePiece(l, new Vector3(1.2f, 0.2f, 0.8f));
                    ItemDrop food = Item(l.Get("item"));
                    go.GetComponent<Piece>().m_name = food.m_itemData.m_shared.m_name;
                    go.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = food, m_amount = 1 } };
                    Feast feast = go.AddComponent<Feast>();
                    feast.m_foodItem = food;
                    List<Feast.FeastLevel> parts = new List<Feast.FeastLevel>();
                    float[] thresholds = { 0.66f, 0.33f, 0.01f };
                    for (int i = 0; i < thresholds.Length; i++)
                        parts.Add(new Feast.FeastLevel { m_threshold = thresholds[i], m_onAboveEquals = Child(go, "level" + i, new Vector3(0f, 0.2f + 0.1f * i, 0f)) });
                    HarmonyLib.Traverse.Create(feast).Field("m_eatStacks").SetValue(l.I("stacks", 10));
                    HarmonyLib.Traverse.Create(feast).Field("m_feastParts").SetValue(parts);
                    break;
                case "piece":
                    go = MakePiece(l, new Vector3(0.5f, 0.5f, 0.5f));
                    break;
                case "trader":
                    go = MakePiece(l, new Vector3(0.8f, 1.9f, 0.8f));
                    go.AddComponent<Trader>().m_name = l.Get("name");
                    break;
                default:
                    continue;
            }
            prefabs[l.Name] = go;
        }

        foreach (Line l in lines)
        {
            switch (l.Kind)
            {
                case "recipe":
                    Recipe r = ScriptableObject.CreateInstance<Recipe>();
                    r.name = "Recipe_" + l.Name;
                    r.m_item = Item(l.Name);
                    r.m_amount = l.I("amount", 1);
                    r.m_craftingStation = prefabs[l.Get("station")].GetComponent<CraftingStation>();
                    r.m_minStationLevel = l.I("level", 1);
                    r.m_requireOnlyOneIngredient = l.B("oneof");
                    List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                    foreach (string req in l.Get("req").Split(','))
                    {
                        string[] na = req.Split(':');
                        reqs.Add(new Piece.Requirement { m_resItem = Item(na[0]), m_amount = int.Parse(na[1], CultureInfo.InvariantCulture) });
                    }
                    r.m_resources = reqs.ToArray();
                    ObjectDB.instance.m_recipes.Add(r);
                    player.AddKnownRecipe(r);
                    break;
                case "place":
                    float angle = l.F("angle") * Mathf.Deg2Rad;
                    float radius = l.F("r", 2f);
                    Vector3 pos = player.transform.position + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius) + Vector3.up * l.F("y");
                    GameObject placed = UnityEngine.Object.Instantiate(prefabs[l.Name], pos, Quaternion.LookRotation(-new Vector3(pos.x, 0f, pos.z).normalized + Vector3.forward * 1e-4f));
                    placed.GetComponent<Piece>()?.SetCreator(player.GetPlayerID());
                    s_world.Add(placed);
                    break;
                case "give":
                    if (!startItems) break;
                    player.GetInventory().AddItem(l.Name, l.I("amount", 1), 1, 0, 0L, "", new Vector2i(-1, -1));
                    break;
                case "key":
                    ZoneSystem.instance.SetGlobalKey(l.Name);
                    break;
            }
        }
        foreach (GameObject item in ObjectDB.instance.m_items) player.AddKnownItem(item.GetComponent<ItemDrop>().m_itemData);
    }

    private static StatusEffect MakeEffect(Line l)
    {
        SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = l.Name;
        se.m_name = l.Get("name");
        se.m_tooltip = l.Get("tooltip");
        se.m_ttl = l.F("ttl");
        se.m_icon = BlankIcon(l.Name);
        se.m_healthRegenMultiplier = l.F("healthregen", 1f);
        se.m_staminaRegenMultiplier = l.F("staminaregen", 1f);
        se.m_speedModifier = l.F("speed");
        se.m_pheromoneTarget = l.Get("pheromone");
        foreach (string mod in l.Get("mods").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] tm = mod.Split(':');
            se.m_mods.Add(new HitData.DamageModPair
            {
                m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), tm[0]),
                m_modifier = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), tm[1])
            });
        }
        ObjectDB.instance.m_StatusEffects.Add(se);
        return se;
    }

    private static GameObject NewPrefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static Vector3 Size(Line l, Vector3 fallback)
    {
        string[] s = l.Get("size").Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (s.Length == 1) return Vector3.one * float.Parse(s[0], CultureInfo.InvariantCulture);
        if (s.Length == 3)
            return new Vector3(float.Parse(s[0], CultureInfo.InvariantCulture), float.Parse(s[1], CultureInfo.InvariantCulture), float.Parse(s[2], CultureInfo.InvariantCulture));
        return fallback;
    }

    private static GameObject MakeItem(Line l)
    {
        GameObject go = NewPrefab(l.Name);
        Vector3 size = Size(l, Vector3.one * 0.3f);
        AddModel(go, size, Vector3.up * size.y * 0.5f);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.SharedData s = drop.m_itemData.m_shared;
        s.m_name = l.Get("name", l.Name);
        s.m_description = l.Get("desc");
        s.m_icons = new[] { BlankIcon(l.Name) };
        s.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), l.Get("type", "Material"));
        s.m_maxStackSize = l.I("stack", 50);
        s.m_weight = l.F("weight", 0.5f);
        s.m_food = l.F("food");
        s.m_foodStamina = l.F("stamina");
        s.m_foodEitr = l.F("eitr");
        s.m_foodBurnTime = l.F("burn", s.m_food > 0f ? 1200f : 0f);
        s.m_foodRegen = l.F("regen");
        drop.m_itemData.m_dropPrefab = go;
        if (l.Values.ContainsKey("mod"))
            Jotunn.Utils.ModQuery.Add(go, new BepInEx.BepInPlugin(l.Get("mod"), l.Get("mod"), "1.0.0"));
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static GameObject MakePiece(Line l, Vector3 fallbackSize, float height = 0f)
    {
        GameObject go = NewPrefab(l.Name);
        Vector3 size = Size(l, fallbackSize);
        AddModel(go, size, Vector3.up * (size.y * 0.5f + height));
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = l.Get("name", l.Name);
        piece.m_icon = BlankIcon(l.Name);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }
}
