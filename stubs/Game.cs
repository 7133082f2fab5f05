// Stand-in for the game: what it sets up when a world session starts (the network session, input,
// content prefabs, HUD and the local player), remote players joining, and the keyboard settings
// screen. Blank placeholders stand in for all art.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Valheim.UI;

public static class Game
{
    /// <summary>
    /// A fresh run of the game, nothing loaded yet: starts a session hosted (or joined) by the local player,
    /// who stands on the ground.
    /// </summary>
    public static Player StartSession(bool server = true, long uid = 1)
    {
        Loop.Clear();
        Chainloader.PluginInfos.Clear();
        InventoryGui.s_visible = StoreGui.s_visible = Minimap.s_open = Hud.s_userHidden = Hud.s_pieceSelection = ZInput.s_IsRebindActive = ZInput.ToggleRun = false;
        PlayerController.SetTakeInputDelay(0f);
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        ZDOMan.instance = new ZDOMan { m_sessionID = uid };
        ZInput.instance = new ZInput();
        new GameObject("_NetScene", typeof(ZNet)).GetComponent<ZNet>().m_isServer = server;
        var scene = new GameObject("_ZNetScene", typeof(ZNetScene)).GetComponent<ZNetScene>();
        var crow = Prefab("Crow", typeof(RandomFlyingBird)).GetComponent<RandomFlyingBird>();
        crow.m_flyingModel = BirdModel("flying", crow.transform);
        crow.m_landedModel = BirdModel("landed", crow.transform);
        var feathers = Prefab("vfx_raven_feathers", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        feathers.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material { shader = new Shader() };
        scene.m_prefabs.AddRange(new[] { crow.gameObject, feathers });
        var item = Prefab("Feathers", typeof(ItemDrop));
        item.GetComponent<ItemDrop>().m_itemData.m_icon = new Sprite { name = "feathers icon" };
        new GameObject("_GameMain", typeof(ObjectDB)).GetComponent<ObjectDB>().m_items.Add(item);
        RadialData.SO = new RadialData { GroupElement = Prefab("GroupElement", typeof(RadialMenuElement)).GetComponent<RadialMenuElement>() };
        var hud = new GameObject("hud", typeof(RectTransform), typeof(Hud)).GetComponent<Hud>();
        hud.m_rootObject = Child("hudroot", hud.transform);
        hud.m_staminaBar2Root = (RectTransform)Child("StaminaBar2", hud.m_rootObject.transform).transform;
        hud.m_staminaBar2Root.anchoredPosition = new Vector2(0, -120);
        hud.m_staminaText = Child("StaminaText", hud.m_staminaBar2Root, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        hud.m_staminaText.font = new TMP_FontAsset();
        hud.m_staminaBar2Fast = Child("fast", hud.m_staminaBar2Root, typeof(GuiBar)).GetComponent<GuiBar>();
        hud.m_staminaBar2Fast.m_bar = (RectTransform)Child("bar", hud.m_staminaBar2Fast.transform, typeof(Image)).transform;
        hud.m_staminaBar2Fast.m_bar.GetComponent<Image>().sprite = new Sprite();
        hud.m_radialMenu = Child("RadialMenu", hud.m_rootObject.transform, typeof(RadialBase)).GetComponent<RadialBase>();
        hud.m_radialMenu.gameObject.SetActive(false);
        new GameObject("MessageHud", typeof(MessageHud));
        var player = SpawnPlayer(uid, Vector3.zero);
        player.gameObject.AddComponent<PlayerController>();
        return Player.m_localPlayer = player;
    }

    /// <summary>A player character as the game spawns it, owned by the given peer: body, capsule, eye, a blank model and a torch light.</summary>
    public static Player SpawnPlayer(long owner, Vector3 position)
    {
        var go = new GameObject("Player(Clone)", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider));
        go.transform.position = position;
        var zdo = go.GetComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(owner, "Player".GetStableHashCode());
        var capsule = go.GetComponent<CapsuleCollider>();
        capsule.radius = .4f; capsule.height = 1.8f; capsule.center = new Vector3(0, .9f, 0);
        Child("Visual", go.transform, typeof(Renderer));
        Child("Torch", go.transform, typeof(Light));
        var player = go.AddComponent<Player>();
        player.m_eye = Child("EyePos", go.transform).transform;
        player.m_eye.localPosition = new Vector3(0, 1.6f, 0);
        player.m_playerID = zdo.m_uid.ID;
        return player;
    }

    /// <summary>A remote machine joins through an in-memory connection: its peer here, and the far end for the host's part to play.</summary>
    public static ZRpc Connect(long uid, Player character = null, bool ready = true)
    {
        var (near, far) = ZRpc.Pair();
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = uid, m_rpc = near, m_socket = far, m_ready = ready, m_characterID = character ? character.GetZDOID() : ZDOID.None });
        return far;
    }

    /// <summary>
    /// Opens the keyboard settings: six key rows filled column by column in one grid of 3 rows and 2
    /// columns. changed, if given, alters the screen first, as another game version might have it.
    /// </summary>
    public static KeyboardMouseSettings OpenSettings(Action<KeyboardMouseSettings> changed = null)
    {
        var screen = new GameObject("Settings", typeof(RectTransform), typeof(Settings), typeof(KeyboardMouseSettings)).GetComponent<KeyboardMouseSettings>();
        var grid = Child("Keys", screen.transform, typeof(GridLayoutGroup)).GetComponent<GridLayoutGroup>();
        grid.padding = new RectOffset { left = 10, top = 10, bottom = 10 };
        grid.cellSize = new Vector2(300, 40);
        grid.spacing = new Vector2(5, 5);
        ((RectTransform)grid.transform).sizeDelta = new Vector2(615, 150);
        screen.m_keyRows = 3; screen.m_keyCols = 2;
        foreach (var action in new[] { "Forward", "Jump", "Crouch", "Run", "JoyJump", "JoyRun" })
        {
            // A row is its button, with the bound key's text inside, and a separate label.
            var row = (RectTransform)Child(action, grid.transform).transform;
            Child("Key", Child("Button", row, typeof(Button)).transform, typeof(TextMeshProUGUI));
            Child("Label", row, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = action;
            screen.m_keys.Add(new KeySetting { m_keyName = action, m_keyTransform = row, m_blockedButtons = Array.Empty<KeyCode>() });
        }
        screen.m_bottomLeftKeyButton = screen.m_keys[2].m_keyTransform.GetComponentInChildren<Button>();
        screen.m_bottomRightKeyButton = screen.m_keys[5].m_keyTransform.GetComponentInChildren<Button>();
        changed?.Invoke(screen);
        screen.SetupKeys();
        return screen;
    }

    // Prefabs wait outside the world: inactive, so no frame or physics reaches them.
    static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name, components);
        prefab.SetActive(false);
        return prefab;
    }
    static GameObject Child(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, components.Prepend(parent is RectTransform ? typeof(RectTransform) : typeof(Transform)).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }
    // A blank model: a renderer, an animator with the two bools, and the script, collider and sound that a visual clone must lose.
    static GameObject BirdModel(string name, Transform crow)
    {
        var model = Child(name, crow, typeof(Renderer), typeof(Animator), typeof(CharacterAnimEvent), typeof(BoxCollider), typeof(AudioSource));
        model.GetComponent<Animator>().parameters = new[] { "flying", "flapping" }
            .Select(parameter => new AnimatorControllerParameter { name = parameter, type = AnimatorControllerParameterType.Bool }).ToArray();
        return model;
    }
}
