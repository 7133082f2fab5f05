// Stand-in for the game: its session and network, content, characters, input and GUI types, with
// the members that the plugin uses and plain behaviour behind them. Not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Valheim.UI;

/// <summary>
/// Models the game side that the plugin touches as plain in-memory state. ZDOMan hands out ZDOs
/// whose ids pair the session id with a rising counter. A ZRpc pair delivers each invoke straight
/// to the handler registered at the other end, passing the receiving end's ZRpc first and copies of
/// any packages. Character moves on fixed steps over flat ground at height 0, using controls that
/// PlayerController reads from the keys ZInput holds down. A radial opens a config that lays its
/// elements on a circle, and a confirmed element closes it a quarter second later through Update.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a: the same value in every process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    readonly Dictionary<int, bool> m_bools = new();
    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out var value) ? value : defaultValue;
    public void Set(int hash, bool value) => m_bools[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public long m_sessionID;
    uint m_nextID;
    readonly Dictionary<ZDOID, ZDO> m_objects = new();
    public ZDO CreateNewZDO(long owner, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextID), m_owner = owner, m_prefab = prefab };
        return m_objects[zdo.m_uid] = zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
}

public class ZPackage
{
    readonly MemoryStream m_stream = new();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage(byte[] data = null)
    {
        if (data != null) { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }
    public void Write(int data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public int ReadInt() => m_reader.ReadInt32();
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>One end of a connection, in memory: what one end invokes runs the handler registered at the other.</summary>
public class ZRpc
{
    ZRpc m_other;
    readonly Dictionary<string, Delegate> m_functions = new();
    public static (ZRpc near, ZRpc far) Pair()
    {
        ZRpc near = new(), far = new();
        near.m_other = far; far.m_other = near;
        return (near, far);
    }
    public void Register(string name, Action<ZRpc> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = f;
    // A package travels as a copy of its bytes, read from the start.
    public void Invoke(string method, params object[] parameters)
    {
        if (m_other.m_functions.TryGetValue(method, out var f))
            f.DynamicInvoke(parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p).Prepend(m_other).ToArray());
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ZDOID m_characterID;
    public object m_socket;
    public bool m_ready;
    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public ZDOID m_characterID; public bool m_publicPosition; }
    public static ZNet instance;
    public bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new();
    public readonly List<PlayerInfo> m_players = new();
    void Awake() => instance = this;
    public static long GetUID() => ZDOMan.instance?.m_sessionID ?? 0;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    // A client is connected to the server alone.
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
    [MethodImpl(MethodImplOptions.NoInlining)] public void GetOtherPublicPlayers(List<PlayerInfo> playerList) =>
        playerList.AddRange(m_players.Where(info => info.m_publicPosition && info.m_characterID != LocalPlayerCharacterID));
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab && prefab.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item && item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public class ItemData
    {
        public Sprite m_icon;
        public Sprite GetIcon() => m_icon;
    }
}

public class RandomFlyingBird : MonoBehaviour { public GameObject m_flyingModel, m_landedModel, m_singleModel; }
/// <summary>A model's own script, which a visual clone must not keep.</summary>
public class CharacterAnimEvent : MonoBehaviour { }
public interface Interactable { bool Interact(Player user, bool hold, bool alt); }

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new();
    public Transform m_eye;
    public string m_name = "Viking";
    public float m_health = 100f;
    public Vector3 m_lookDir = Vector3.forward;
    // States that the game sets; here the host's part sets them.
    public bool m_dead, m_teleporting, m_inCutscene, m_intro, m_attached, m_inAttack, m_swimming, m_debugFly;
    protected Rigidbody m_body;
    protected ZNetView m_nview;
    CapsuleCollider m_collider;
    protected Vector3 m_moveDir;
    protected bool m_run;
    float m_lastGroundTouch, m_jumpTimer, m_fallTimer, m_maxAirAltitude;
    void Awake()
    {
        m_body = GetComponent<Rigidbody>(); m_collider = GetComponent<CapsuleCollider>(); m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }
    void OnDestroy() => s_characters.Remove(this);
    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)] public void CustomFixedUpdate(float dt)
    {
        UpdateGroundContact(dt);
        UpdateMotion(dt);
    }
    void UpdateGroundContact(float dt)
    {
        float height = transform.position.y;
        // The only ground is the flat ground at height 0.
        if (height > .01f)
        {
            m_maxAirAltitude = Math.Max(m_maxAirAltitude, height);
            m_lastGroundTouch += dt; m_fallTimer += dt;
            return;
        }
        // Landing more than 4 m below the highest point of the fall hurts, more the further it was.
        float fall = m_maxAirAltitude - height;
        if (fall > 4f) m_health -= (fall - 4f) * 8f;
        m_maxAirAltitude = height; m_lastGroundTouch = 0f; m_fallTimer = 0f;
    }
    void UpdateMotion(float dt)
    {
        m_jumpTimer += dt;
        if (!IsOnGround() || !m_body) return;
        // Walking: the controls turned to the character's facing, keeping the vertical speed.
        var walk = transform.rotation * m_moveDir * (m_run ? 7f : 4f);
        m_body.linearVelocity = new Vector3(walk.x, m_body.linearVelocity.y, walk.z);
    }
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_dead || m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InIntro() => m_intro;
    public bool IsAttached() => m_attached;
    public bool InAttack() => m_inAttack;
    public bool IsSwimming() => m_swimming;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsOnGround() => m_lastGroundTouch < .2f;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetLookDir() => m_lookDir;
    public CapsuleCollider GetCollider() => m_collider;
    public ZDOID GetZDOID() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public long m_playerID;
    public bool m_autoRun;
    public Dictionary<string, string> m_customData = new();
    bool m_crouchToggled;
    public long GetPlayerID() => m_playerID;
    bool TakeInput() => !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() && !InCutscene() && !IsDead();
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_run = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
    }
    // The profile's own serialisation belongs to the game; what the plugin adds goes into m_customData first.
    [MethodImpl(MethodImplOptions.NoInlining)] public void Save() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayerAttackInput(float dt) => m_inAttack = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Interact(GameObject go, bool hold, bool alt) => go.GetComponent<Interactable>()?.Interact(this, hold, alt);
    public void Message(MessageHud.MessageType type, string msg) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); }
}

public class PlayerController : MonoBehaviour
{
    static float m_takeInputDelay;
    bool m_jumpHeld, m_crouchHeld;
    public static void SetTakeInputDelay(float delay) => m_takeInputDelay = delay;
    bool TakeInput(bool look) => m_takeInputDelay <= 0f;
    void Update() => m_takeInputDelay = Math.Max(0f, m_takeInputDelay - Time.deltaTime);
    // Each fixed step hands the held buttons to the player; jump and crouch count on the press.
    void FixedUpdate()
    {
        bool input = TakeInput(false), jump = ZInput.GetButton("Jump"), crouch = ZInput.GetButton("Crouch");
        GetComponent<Player>().SetControls(input && ZInput.GetButton("Forward") ? Vector3.forward : Vector3.zero, false, false, false, false, false, false,
            input && jump && !m_jumpHeld, input && crouch && !m_crouchHeld, input && ZInput.GetButton("Run"), false, false);
        m_jumpHeld = jump; m_crouchHeld = crouch;
    }
}

public class ZInput
{
    public static ZInput instance;
    public static bool s_IsRebindActive, ToggleRun;
    static readonly HashSet<string> s_held = new();
    readonly Dictionary<string, ButtonDef> m_buttons = new();
    public class ButtonDef
    {
        public string Path;
        public void Rebind(string path) => Path = path;
    }
    public ZInput() { s_held.Clear(); ResetKBMButtons(); }
    /// <summary>Rebuilds the default keyboard and gamepad buttons.</summary>
    public void ResetKBMButtons()
    {
        m_buttons.Clear();
        foreach (var (name, path) in new[] { ("Forward", "<Keyboard>/w"), ("Jump", "<Keyboard>/space"), ("Crouch", "<Keyboard>/leftCtrl"),
            ("Run", "<Keyboard>/leftShift"), ("JoyJump", "<Gamepad>/buttonSouth"), ("JoyRun", "<Gamepad>/leftStickPress") })
            AddButton(name, path, false, true, true, 0f, 0f);
    }
    void AddButton(string name, string path, bool altKey, bool showHints, bool rebindable, float repeatDelay, float repeatInterval) =>
        m_buttons[name] = new ButtonDef { Path = path };
    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out var def) ? def : null;
    public static bool GetButton(string name) => instance?.GetButtonDef(name) is { } def && s_held.Contains(def.Path);
    /// <summary>The host's part presses and releases keys by their path.</summary>
    public static void SetKey(string path, bool down) { if (down) s_held.Add(path); else s_held.Remove(path); }
}

public static class PlatformPrefs
{
    static readonly Dictionary<string, string> s_values = new();
    public static bool HasKey(string key) => s_values.ContainsKey(key);
    public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out var value) ? value : defaultValue;
    public static void SetString(string key, string value) => s_values[key] = value;
    public static void DeleteAll() => s_values.Clear();
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool s_userHidden, s_pieceSelection;
    public GameObject m_rootObject;
    public RectTransform m_staminaBar2Root;
    public TMP_Text m_staminaText;
    public GuiBar m_staminaBar2Fast;
    public RadialBase m_radialMenu;
    void Awake() => instance = this;
    public bool IsVisible() => m_rootObject.activeSelf;
    public static bool IsUserHidden() => s_userHidden;
    public static bool InRadial() => instance && instance.m_radialMenu && instance.m_radialMenu.gameObject.activeSelf;
    public static bool IsPieceSelectionVisible() => s_pieceSelection;
}
public class GuiBar : MonoBehaviour { public RectTransform m_bar; }
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new();
    void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => m_messages.Add(text);
}
public static class InventoryGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Minimap { public static bool s_open; public static bool IsOpen() => s_open; }
public static class EnemyHud
{
    /// <summary>Whether a character gets a nameplate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool TestShow(Character c) => c && !c.IsDead();
}

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }
    /// <summary>The main radial: an action and the empty slots that the game leaves.</summary>
    public class ValheimRadialConfig : IRadialConfig
    {
        public string LocalizedName => "Main";
        public Sprite Sprite => null;
        public void InitRadialConfig(RadialBase radial) => radial.ConstructRadial(new List<RadialMenuElement> {
            UnityEngine.Object.Instantiate(RadialData.SO.GroupElement),
            new GameObject("Empty").AddComponent<EmptyElement>(), new GameObject("Empty").AddComponent<EmptyElement>() });
    }
    public class RadialData
    {
        public static RadialData SO;
        public RadialMenuElement GroupElement;
    }
    public class RadialMenuElement : MonoBehaviour
    {
        public Func<bool> Interact, CloseOnInteract;
        public string m_label;
        public Sprite m_icon;
        public void Init(IRadialConfig config, IRadialConfig back, RadialBase radial) { m_label = config.LocalizedName; m_icon = config.Sprite; }
    }
    public class EmptyElement : RadialMenuElement { }
    public class RadialBase : MonoBehaviour
    {
        public IRadialConfig CurrentConfig { get; set; }
        public List<RadialMenuElement> m_elements = new();
        float m_closeAt = -1f;
        public void Open(IRadialConfig config)
        {
            gameObject.SetActive(true); m_closeAt = -1f;
            CurrentConfig = config;
            config.InitRadialConfig(this);
        }
        /// <summary>Lays the elements out on a circle under the radial.</summary>
        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            m_elements = elements;
            for (int i = 0; i < elements.Count; i++)
            {
                float angle = 2f * Mathf.PI * i / elements.Count;
                elements[i].transform.SetParent(transform, false);
                elements[i].transform.localPosition = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f) * 100f;
            }
        }
        /// <summary>The player confirms an element: it acts, and the radial closes when the element says so.</summary>
        public void Confirm(RadialMenuElement element)
        {
            if (element.Interact?.Invoke() == true && element.CloseOnInteract?.Invoke() == true) Close(false);
        }
        // An instant close hides the radial now; otherwise it fades out over 0.25 s.
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close(bool instant)
        {
            if (instant) gameObject.SetActive(false);
            else m_closeAt = Time.time + .25f;
        }
        void Update()
        {
            if (m_closeAt >= 0f && Time.time >= m_closeAt) { m_closeAt = -1f; gameObject.SetActive(false); }
        }
    }
}

namespace Valheim.SettingsGui
{
    public class Settings : MonoBehaviour
    {
        public static Settings instance;
        void Awake() => instance = this;
    }
    public class KeySetting
    {
        public string m_keyName;
        public RectTransform m_keyTransform;
        public KeyCode[] m_blockedButtons;
    }
    public class KeyboardMouseSettings : MonoBehaviour
    {
        public List<KeySetting> m_keys = new();
        public int m_keyRows, m_keyCols;
        public UnityEngine.UI.Button m_bottomLeftKeyButton, m_bottomRightKeyButton;
        /// <summary>Wires each row's button to start capturing a new key.</summary>
        public void SetupKeys()
        {
            foreach (var key in m_keys) key.m_keyTransform.GetComponentInChildren<UnityEngine.UI.Button>(true).onClick.AddListener(() => ZInput.s_IsRebindActive = true);
        }
    }
}
