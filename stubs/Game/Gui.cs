// Stand-in for the game's own classes (interface and input): Localization, MessageHud, Hud, InventoryGui, Menu, Minimap, Chat, Console, MusicMan, GameCamera, ZInput, ZoneSystem.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

// Turns "$token" words into text from the loaded token table; unknown tokens stay as they are.
public class Localization
{
    private static Localization m_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    internal static void Reset() => m_instance = null;

    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    private Text m_messageText;
    private float m_messageTimer;

    private void Awake()
    {
        instance = this;
        m_messageText = Hud.CreateText(transform, "CenterMessage", new Vector2(0f, 200f), new Vector2(1200f, 60f));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_messageTimer -= Time.deltaTime;
        if (m_messageTimer <= 0f && m_messageText.text != "") m_messageText.text = "";
    }

    /// <summary>
    /// The icon is ignored in this stub, and a TopLeft message is only added to GameBoot.Messages
    /// and never drawn. The game's MessageHud shows TopLeft messages in a corner list together with
    /// their icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        GameBoot.Messages.Add(shown);
        if (type != MessageType.Center) return;
        m_messageText.text = shown;
        m_messageTimer = 4f;
    }
}

// The in-world hud: the hover text of what the local player looks at.
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public Text m_hoverName;
    private bool m_userHidden;

    private void Awake()
    {
        instance = this;
        m_rootObject = Stretched("hudroot", transform);
        m_hoverName = CreateText(m_rootObject.transform, "HoverName", new Vector2(0f, -60f), new Vector2(900f, 120f));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_rootObject.SetActive(!m_userHidden);
        UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    internal static GameObject Stretched(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go;
    }

    internal static Text CreateText(Transform parent, string name, Vector2 position, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        Text text = go.AddComponent<Text>();
        text.alignment = TextAnchor.MiddleCenter;
        text.fontSize = 22;
        text.text = "";
        return text;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

// The inventory/crafting window; shown by Use on a crafting station, hidden by Hide.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public RectTransform m_crafting;
    public Button m_craftButton;
    public InventoryGrid m_playerGrid;
    private CraftingStation m_currentStation;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = Hud.Stretched("root", transform);
        GameObject crafting = new GameObject("Crafting", typeof(RectTransform));
        crafting.transform.SetParent(m_inventoryRoot.transform, false);
        m_crafting = (RectTransform)crafting.transform;
        m_crafting.anchorMin = m_crafting.anchorMax = new Vector2(0f, 1f);
        m_crafting.pivot = new Vector2(0f, 1f);
        m_crafting.anchoredPosition = new Vector2(80f, -140f);
        m_crafting.sizeDelta = new Vector2(570f, 700f);
        crafting.AddComponent<Image>();
        GameObject button = new GameObject("craft_button", typeof(RectTransform));
        button.transform.SetParent(crafting.transform, false);
        button.AddComponent<Image>();
        m_craftButton = button.AddComponent<Button>();
        GameObject grid = new GameObject("PlayerGrid", typeof(RectTransform));
        grid.transform.SetParent(m_inventoryRoot.transform, false);
        m_playerGrid = grid.AddComponent<InventoryGrid>();
        m_playerGrid.m_elementPrefab = new GameObject("InventoryElement", typeof(RectTransform));
        m_playerGrid.m_elementPrefab.transform.SetParent(grid.transform, false);
        m_playerGrid.m_elementPrefab.AddComponent<Image>();
        m_playerGrid.m_elementPrefab.SetActive(false);
        m_inventoryRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (IsVisible() && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))) Hide();
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(CraftingStation station)
    {
        m_currentStation = station;
        m_inventoryRoot.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentStation = null;
        m_inventoryRoot.SetActive(false);
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// Show and Hide only flip the flag that IsVisible reports, and no menu is drawn. The game's
    /// Menu opens its pause menu window.
    /// </summary>
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private bool m_largeOpen;

    private void Awake() => instance = this;

    public static bool IsOpen() => instance != null && instance.m_largeOpen;

    public void SetLargeOpen(bool open) => m_largeOpen = open;
}

public class Terminal : MonoBehaviour
{
    protected bool m_focused;

    public bool HasFocus() => m_focused;

    public void SetFocus(bool focused) => m_focused = focused;
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake() => instance = this;
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_focused;
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public float m_musicVolume = 1f;
    private AudioSource m_musicSource;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_musicSource.volume = m_musicVolume;
    }

    public float GetMusicVolume() => m_musicSource.volume;
}

// Follows the local player from behind at m_distance, looking at the head.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_height = 2.2f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 back = -player.GetLookDir();
        back.y = 0f;
        if (back.sqrMagnitude < 0.0001f) back = Vector3.back;
        transform.position = player.transform.position + back.normalized * m_distance + Vector3.up * m_height;
        transform.rotation = Quaternion.LookRotation(player.GetHeadPoint() - transform.position, Vector3.up);
    }
}

// Named buttons and pad axes: keyboard buttons read the engine's keys, pad ones are set by the host.
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_keys = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "Jump", KeyCode.Space }, { "Inventory", KeyCode.Tab }, { "Map", KeyCode.M },
        { "Run", KeyCode.LeftShift }, { "Crouch", KeyCode.LeftControl }, { "Forward", KeyCode.W },
        { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D }, { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 }
    };

    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
    private static HashSet<string> s_now = new HashSet<string>();
    private static HashSet<string> s_last = new HashSet<string>();
    private static int s_frame = -1;

    public static void HostSetButton(string name, bool down)
    {
        if (down) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static void HostSetAxis(string name, float value) => s_axes[name] = value;

    private static void Sync()
    {
        if (Time.frameCount == s_frame) return;
        s_frame = Time.frameCount;
        s_last = s_now;
        s_now = new HashSet<string>(s_held);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        Sync();
        return s_now.Contains(name) || (s_keys.TryGetValue(name, out KeyCode key) && Input.GetKey(key));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        Sync();
        return (s_now.Contains(name) && !s_last.Contains(name)) || (s_keys.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        Sync();
        return (!s_now.Contains(name) && s_last.Contains(name)) || (s_keys.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key));
    }

    public static bool IsGamepadActive() => s_held.Count > 0 || s_axes.Count > 0;

    private static float Axis(string name) => s_axes.TryGetValue(name, out float v) ? v : 0f;

    /// <summary>
    /// Each pad getter returns the raw value last given to HostSetAxis, or 0 if none was set, and
    /// the smooth argument changes nothing. The game's ZInput reads the values from the connected
    /// gamepad.
    /// </summary>
    public static float GetJoyLeftStickX(bool smooth = false) => Axis("JoyLeftStickX");
    public static float GetJoyLeftStickY(bool smooth = false) => Axis("JoyLeftStickY");
    public static float GetJoyRightStickX(bool smooth = false) => Axis("JoyRightStickX");
    public static float GetJoyRightStickY(bool smooth = false) => Axis("JoyRightStickY");
    public static float GetJoyLTrigger(bool smooth = false) => Axis("JoyLTrigger");
    public static float GetJoyRTrigger(bool smooth = false) => Axis("JoyRTrigger");

    internal static void Reset()
    {
        s_held.Clear();
        s_axes.Clear();
        s_now.Clear();
        s_last.Clear();
        s_frame = -1;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}
