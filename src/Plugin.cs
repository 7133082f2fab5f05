/*
 * Puts players into bird form and keeps each machine's set of transformed players in step with the
 * server. The plugin's Update drives BirdNetwork, which works in three steps. It registers three
 * RPCs on each ready peer and polls the server every 2 s. On the server it keeps the authoritative
 * map from peer uid to character ZDOID, prunes stale entries and broadcasts the bird character ids
 * to every peer and to itself. The Harmony hooks in BirdPatches use BirdForm.IsActive or that set
 * to replace controls, block attacks and interaction, hide nameplates, hover text and map markers,
 * and add a radial-menu toggle. Plugin creates the shared services, applies and verifies the
 * hooks, and on destroy ends bird forms and unpatches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Utils;
using HarmonyLib;
using BIRDUP.Core;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using Valheim.SettingsGui;
namespace BIRDUP
{
    /// <summary>
    /// One instance serves both roles: on the server, transformed is the authority, while every
    /// machine, host included, keeps only the last accepted copy in visible.
    /// </summary>
    internal sealed class BirdNetwork
    {
        const string QueryRpc = "BIRDUP_BirdQuery", ToggleRpc = "BIRDUP_BirdToggle", StateRpc = "BIRDUP_BirdState";
        ZNet session; readonly HashSet<ZRpc> registeredPeers = new HashSet<ZRpc>();
        /// <summary>
        /// Server-only map from owner peer uid to the character ZDOID granted bird form; an entry
        /// is valid only while that peer and character stay the same.
        /// </summary>
        readonly Dictionary<long, ZDOID> transformed = new Dictionary<long, ZDOID>();
        /// <summary>
        /// Last accepted request time per sender, kept separately for queries and toggles so each
        /// has its own 0.25 s throttle.
        /// </summary>
        readonly Dictionary<long, float> requests = new Dictionary<long, float>(), toggleRequests = new Dictionary<long, float>();
        readonly List<long> staleIds = new List<long>();
        readonly HashSet<ZRpc> liveConnections = new HashSet<ZRpc>();
        readonly List<ZRpc> staleConnections = new List<ZRpc>();
        /// <summary>
        /// Replaced wholesale by each accepted packet; only StopLocal edits it in place.
        /// </summary>
        HashSet<ZDOID> visible = new HashSet<ZDOID>();
        /// <summary>
        /// receivedAt gates CanUse. nextStop paces the repeated stop request while stopRequested is
        /// set.
        /// </summary>
        float receivedAt = float.NegativeInfinity, nextQuery, nextPublish; PeriodicWork maintenance; bool stopRequested; float nextStop; ZDOID localCharacter = ZDOID.None;
        /// <summary>
        /// Server is this machine's uid when hosting, otherwise the server peer's uid. It is 0
        /// while there is no server peer, which disables queries, stops and toggles.
        /// </summary>
        static long Self => ZNet.GetUID(); static long Server => ZNet.instance.IsServer() ? Self : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
        /// <summary>
        /// State counts as fresh for 8 s after the last accepted packet; the 2 s queries and the
        /// server's 2 s republish normally keep it fresh.
        /// </summary>
        internal bool CanUse => Time.unscaledTime - receivedAt < 8;
        internal bool IsBird(Character player) => player is Player && CanUse && visible.Contains(player.GetZDOID()) && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene();
        internal void HideMapBirds(List<ZNet.PlayerInfo> playerList)
        {
            if (CanUse && visible.Count != 0)
                HideMapBirds(playerList, visible);
        }
        internal static void HideMapBirds(List<ZNet.PlayerInfo> playerList, HashSet<ZDOID> birds)
        {
            // The loop runs from the end so that RemoveAt does not shift entries still to be
            // checked.
            for (int index = playerList.Count - 1; index >= 0; index--)
            {
                if (birds.Contains(playerList[index].m_characterID))
                    playerList.RemoveAt(index);
            }
        }
        internal void Update()
        {
            // Without a live ZNet, a previous session is wiped once so that nothing carries into
            // the next world.
            if (!ZNet.instance)
            {
                if (session != null) Reset();
                return;
            }
            // A different ZNet instance means a new session, so all registrations and state are
            // discarded first.
            if (session != ZNet.instance)
            {
                Reset(); session = ZNet.instance;
            }
            foreach (ZNetPeer peer in session.GetPeers())
            {
                // HashSet.Add returns false for a known connection, so each ZRpc gets its handlers
                // only once.
                if (peer.IsReady() && peer.m_rpc != null && registeredPeers.Add(peer.m_rpc))
                {
                    peer.m_rpc.Register(QueryRpc, PeerQuery);
                    peer.m_rpc.Register<bool>(ToggleRpc, PeerToggle);
                    peer.m_rpc.Register<ZPackage>(StateRpc, PeerState);
                }
            }
            var self = Player.m_localPlayer;
            var selfId = self ? self.GetZDOID() : ZDOID.None;
            // A changed or missing local character invalidates the received state and forces an
            // immediate query.
            if (localCharacter != selfId)
            {
                localCharacter = selfId; receivedAt = float.NegativeInfinity;
                nextQuery = 0; stopRequested = false;
            }
            if (Server != 0 && Time.unscaledTime >= nextQuery)
            {
                nextQuery = Time.unscaledTime + 2f;
                // A host has no server peer to call, so it queries itself directly.
                if (session.IsServer()) Query(Self);
                else session.GetServerPeer()?.m_rpc.Invoke(QueryRpc);
            }
            // The stop is resent every 0.5 s until Receive sees a list without the local character
            // and clears stopRequested.
            if (stopRequested && Server != 0 && Time.unscaledTime >= nextStop)
            {
                nextStop = Time.unscaledTime + 0.5f;
                SendToggle(false);
            }
            bool changed = false;
            // Maintenance pass: registrations for connections no longer in the peer list are
            // forgotten. On the server, a grant is also dropped when its peer left, its character
            // id changed or its ZDO is gone.
            if (maintenance.TryRun(Time.unscaledTime, 0.5f))
            {
                liveConnections.Clear(); staleConnections.Clear();
                foreach (ZNetPeer peer in session.GetPeers())
                    if (peer.m_rpc != null) liveConnections.Add(peer.m_rpc);
                foreach (ZRpc connection in registeredPeers)
                    if (!liveConnections.Contains(connection)) staleConnections.Add(connection);
                foreach (ZRpc connection in staleConnections) registeredPeers.Remove(connection);
                staleConnections.Clear();
                if (session.IsServer())
                {
                    staleIds.Clear();
                    foreach (var pair in transformed)
                        if (!ConnectedPlayer(pair.Key) || CharacterId(pair.Key) != pair.Value ||
                            ZDOMan.instance.GetZDO(pair.Value) == null)
                            staleIds.Add(pair.Key);
                    // A removal makes the server publish immediately instead of waiting for
                    // nextPublish.
                    changed = staleIds.Count != 0;
                    foreach (long id in staleIds) transformed.Remove(id);
                    RemoveDisconnected(requests); RemoveDisconnected(toggleRequests);
                    staleIds.Clear();
                }
            }
            // Only the server publishes, on a change or at least every 2 s, so late or lagging
            // peers catch up.
            if (!session.IsServer()) return;
            if (changed || Time.unscaledTime >= nextPublish) Publish();
        }
        void Reset()
        {
            session = null; registeredPeers.Clear(); transformed.Clear(); requests.Clear(); toggleRequests.Clear(); visible.Clear();
            stopRequested = false;
            staleIds.Clear(); liveConnections.Clear(); staleConnections.Clear();
            maintenance = new PeriodicWork(); receivedAt = float.NegativeInfinity; nextQuery = nextPublish = 0; localCharacter = ZDOID.None;
        }
        /// <summary>
        /// The host's own uid maps to its local player character; any other sender maps to its
        /// peer's character id, or None if it is unknown.
        /// </summary>
        static ZDOID CharacterId(long sender) => sender == Self ? ZNet.instance.LocalPlayerCharacterID : ZNet.instance.GetPeer(sender)?.m_characterID ?? ZDOID.None;
        /// <summary>
        /// Returns the uid of the ready peer on this connection, or 0, which every caller treats as
        /// a rejection.
        /// </summary>
        static long AuthenticatedPeer(ZRpc connection)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && peer.m_rpc == connection) return peer.m_uid;
            return 0;
        }
        void PeerQuery(ZRpc connection)
        {
            if (!ZNet.instance.IsServer()) return;
            long sender = AuthenticatedPeer(connection);
            // The host's own uid is ignored here because the host calls Query directly.
            if (sender != 0 && sender != Self) Query(sender);
        }
        void PeerToggle(ZRpc connection, bool enable)
        {
            if (!ZNet.instance.IsServer()) return;
            long sender = AuthenticatedPeer(connection);
            if (sender != 0 && sender != Self) Toggle(sender, enable);
        }
        void PeerState(ZRpc connection, ZPackage packet)
        {
            // Clients accept state only from the server peer's connection; a server ignores
            // incoming state.
            if (ZNet.instance.IsServer() || ZNet.instance.GetServerPeer()?.m_rpc != connection) return;
            Receive(Server, packet);
        }
        void SendToggle(bool enable)
        {
            if (!session) return;
            if (session.IsServer()) Toggle(Self, enable);
            else session.GetServerPeer()?.m_rpc.Invoke(ToggleRpc, enable);
        }
        static bool ConnectedPlayer(long sender)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return false;
            if (sender == Self) return Player.m_localPlayer != null;
            var peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.IsReady() && peer.m_socket != null;
        }
        /// <summary>
        /// Returns true, meaning reject, for unknown remote senders and for repeats within 0.25 s;
        /// otherwise it stamps the time. Example: toggles at 1.00 s and 1.20 s drop the second, and
        /// one at 1.30 s is accepted.
        /// </summary>
        bool Throttled(long sender, bool toggle = false)
        {
            if (sender != Self && ZNet.instance.GetPeer(sender) == null) return true;
            var store = toggle ? toggleRequests : requests;
            if (store.TryGetValue(sender, out float lastTime) && Time.unscaledTime - lastTime < 0.25f) return true;
            store[sender] = Time.unscaledTime; return false;
        }
        void Query(long sender)
        {
            if (!ZNet.instance.IsServer() || Throttled(sender)) return;
            SendState(sender);
        }
        void Toggle(long sender, bool enable)
        {
            if (!ZNet.instance.IsServer() || Throttled(sender, true)) return;
            var id = CharacterId(sender); var zdo = id != ZDOID.None ? ZDOMan.instance.GetZDO(id) : null;
            // Entry is granted only when the sender is connected and its character ZDO exists, is
            // owned by that sender and uses the Player prefab; a disable request or any failed
            // check revokes it.
            if (enable && ConnectedPlayer(sender) && zdo != null && zdo.GetOwner() == sender && zdo.GetPrefab() == "Player".GetStableHashCode()) transformed[sender] = id;
            else transformed.Remove(sender);
            // Publishes on every accepted toggle, even one that changes nothing, so the requester
            // always gets a reply.
            Publish();
        }
        void Publish()
        {
            nextPublish = Time.unscaledTime + 2f;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) SendState(peer.m_uid);
            // The host applies its own copy through Receive, the same way a client does.
            if (Player.m_localPlayer) SendState(Self);
        }
        void RemoveDisconnected(Dictionary<long, float> times)
        {
            staleIds.Clear();
            foreach (long id in times.Keys)
                if (id != Self && session.GetPeer(id) == null)
                    staleIds.Add(id);
            foreach (long id in staleIds) times.Remove(id);
        }
        void SendState(long recipient)
        {
            // Layout is an int count followed by that many ZDOIDs. SetPos(0) rewinds the packet so
            // the local Receive path reads it from the start.
            var packet = new ZPackage(); packet.Write(transformed.Count);
            foreach (ZDOID id in transformed.Values) packet.Write(id); packet.SetPos(0);
            if (recipient == Self) Receive(Self, packet);
            else ZNet.instance.GetPeer(recipient)?.m_rpc.Invoke(StateRpc, packet);
        }
        void Receive(long sender, ZPackage packet)
        {
            // Only packets attributed to the current server are applied, and none while Server is
            // 0.
            if (sender != Server || Server == 0) return;
            try
            {
                // The count must be within 0–1024 and the packet must be fully consumed; otherwise
                // it is dropped and visible is left untouched.
                int count = packet.ReadInt(); if (count < 0 || count > 1024) return;
                var incomingVisible = new HashSet<ZDOID>();
                for (int index = 0; index < count; index++) incomingVisible.Add(packet.ReadZDOID());
                if (packet.GetPos() != packet.Size()) return;
                // While a stop is pending, a list that still names the local character is applied
                // without it. A list that omits it completes the stop.
                if (stopRequested)
                {
                    if (!incomingVisible.Contains(localCharacter)) stopRequested = false;
                    else incomingVisible.Remove(localCharacter);
                }
                visible = incomingVisible; receivedAt = Time.unscaledTime;
            }
            catch (Exception error) { Plugin.Instance.Error("Bird state packet rejected", error); }
        }
        /// <summary>
        /// Returns true when a request was sent, not when it was granted; the grant arrives later
        /// with a state packet.
        /// </summary>
        internal bool RequestToggle()
        {
            var player = Player.m_localPlayer;
            // Refused while state is stale, while a stop is pending, or when there is no session
            // or server.
            if (!player || !CanUse || stopRequested || !session || Server == 0) return false;
            // The direction comes from the received state: a current bird asks to stop, any other
            // player asks to start.
            bool enable = !IsBird(player);
            if (enable && player.IsDebugFlying()) { Plugin.Instance.Message("Turn off debug flight before using bird form."); return false; }
            if (enable && (player.IsDead() || player.InIntro() || player.InCutscene() || player.IsTeleporting() ||
                player.IsAttached() || player.InAttack() || player.IsSwimming()))
            {
                Plugin.Instance.Message("Land and finish your current action first.");
                return false;
            }
            if (enable && !BirdForm.HasModel()) { Plugin.Instance.Message("Bird model is unavailable in this game version."); return false; }
            // Before the request goes out, hands the bird form the current gamepad jump-button
            // state.
            if (enable) BirdForm.For(player).PrepareTakeoffInput(ZInput.GetButton("JoyJump"));
            SendToggle(enable);
            return true;
        }
        internal void StopLocal()
        {
            // Marks the stop, sends it at once when possible and hides the local character
            // locally; Update keeps resending until the server confirms.
            stopRequested = true; nextStop = Time.unscaledTime + 0.5f;
            if (session && Server != 0) SendToggle(false);
            if (Player.m_localPlayer) visible.Remove(Player.m_localPlayer.GetZDOID());
        }
    }
    /// <summary>
    /// VerifyPatches counts every method here that carries HarmonyPatch and expects 17, so adding
    /// or removing a hook requires changing that total.
    /// </summary>
    [HarmonyPatch] static class BirdPatches
    {
        /// <summary>
        /// Radial caption whose name follows the local player's current form; its icon is the
        /// Feathers item icon, or null when ObjectDB or that prefab is missing.
        /// </summary>
        sealed class BirdCaption : IRadialConfig
        {
            public string LocalizedName => BirdForm.IsActive(Player.m_localPlayer) ? "Return to Viking" : "Bird form";
            public Sprite Sprite
            {
                get
                {
                    var feathers = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Feathers") : null;
                    return feathers ? feathers.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
                }
            }
            public void InitRadialConfig(RadialBase radial) { }
        }
        /// <summary>
        /// Holds the radial that just sent an entry request, so that its next Close runs instantly.
        /// </summary>
        static RadialBase fastBirdClose;

        [HarmonyPatch(typeof(ZInput), "ResetKBMButtons"), HarmonyPostfix]
        static void RegisterBinding(ZInput __instance) => BirdBindings.Register(__instance, false);

        /// <summary>
        /// Runs before the game lays out the key rows so the bird row can be added and the bottom
        /// buttons replaced by ref; the postfix below then completes it.
        /// </summary>
        [HarmonyPatch(typeof(KeyboardMouseSettings), "SetupKeys"), HarmonyPrefix]
        static void BindingRow(List<KeySetting> ___m_keys, int ___m_keyRows, int ___m_keyCols, ref Button ___m_bottomLeftKeyButton, ref Button ___m_bottomRightKeyButton)
        {
            BirdBindings.AddSettingsRow(___m_keys, ___m_keyRows, ___m_keyCols, ref ___m_bottomLeftKeyButton, ref ___m_bottomRightKeyButton);
        }

        [HarmonyPatch(typeof(KeyboardMouseSettings), "SetupKeys"), HarmonyPostfix]
        static void BindingNavigation(List<KeySetting> ___m_keys) => BirdBindings.FinishSettingsRow(___m_keys);

        [HarmonyPatch(typeof(RadialBase), "ConstructRadial"), HarmonyPrefix]
        static void Menu(RadialBase __instance, List<RadialMenuElement> elements)
        {
            // The entry is added only to the main game radial, and only while bird state is fresh.
            if (__instance.CurrentConfig is not ValheimRadialConfig || elements == null || Plugin.Instance?.Birds?.CanUse != true) return;
            var element = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
            element.name = "BIRDUP Bird Toggle";
            element.Init(new BirdCaption(), null, __instance);
            element.Interact = () =>
            {
                // Read before the request, because the request itself does not change the active
                // form.
                bool entering = !BirdForm.IsActive(Player.m_localPlayer);
                if (Plugin.Instance?.Birds?.RequestToggle() != true) return false;
                if (entering) fastBirdClose = __instance; return true;
            };
            element.CloseOnInteract = () => true;
            // The last empty slot is reused so the ring keeps its size; otherwise the entry is
            // appended.
            int emptyIndex = elements.FindLastIndex(element => element is EmptyElement);
            if (emptyIndex >= 0)
            {
                UnityEngine.Object.Destroy(elements[emptyIndex].gameObject);
                elements[emptyIndex] = element;
            }
            else elements.Add(element);
        }
        [HarmonyPatch(typeof(RadialBase), "Close"), HarmonyPrefix]
        static void FastBirdClose(RadialBase __instance, ref bool instant)
        {
            if (fastBirdClose != __instance) return;
            fastBirdClose = null;
            // Skips the close animation and the controller's input delay so the first bird inputs
            // reach the player at once.
            instant = true; PlayerController.SetTakeInputDelay(0);
        }
        [HarmonyPatch(typeof(Player), "SetControls"), HarmonyPrefix]
        static void Controls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Remote players and local players not in bird form pass through unchanged.
            if (__instance != Player.m_localPlayer || !BirdForm.IsActive(__instance)) return;
            // Bird controls read movedir, jump and crouch before every action flag is cleared for
            // the game.
            BirdForm.For(__instance).Controls(ref movedir, jump, crouch);
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
        [HarmonyPatch(typeof(Character), "UpdateMotion"), HarmonyPrefix]
        static bool Motion(Character __instance, float dt)
        {
            // A false return from the prefix skips the game's own UpdateMotion, and
            // BirdForm.Motion decides which.
            if (__instance != Player.m_localPlayer || !BirdForm.IsActive(__instance)) return true;
            return BirdForm.For((Player)__instance).Motion(dt);
        }
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate"), HarmonyPrefix]
        static void PrepareVisual(Character __instance) { if (BirdForm.IsActive(__instance)) BirdForm.For((Player)__instance); }
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate"), HarmonyPostfix]
        static void Energy(Character __instance, float dt)
        {
            if (__instance == Player.m_localPlayer) Plugin.Instance?.Energy?.Tick((Player)__instance, dt);
        }
        [HarmonyPatch(typeof(Player), "Save"), HarmonyPrefix]
        static void SaveEnergy(Player __instance) => Plugin.Instance?.Energy?.Save(__instance);
        [HarmonyPatch(typeof(Character), "UpdateGroundContact"), HarmonyPrefix]
        static void SafeBirdLanding(Character __instance, ref float ___m_maxAirAltitude)
        {
            // Keeps the recorded peak air altitude at the current height on every contact check
            // while in bird form.
            if (BirdForm.IsActive(__instance)) ___m_maxAirAltitude = __instance.transform.position.y;
        }
        [HarmonyPatch(typeof(ZNet), "GetOtherPublicPlayers"), HarmonyPostfix]
        static void MapPlayers(List<ZNet.PlayerInfo> playerList) => Plugin.Instance?.Birds?.HideMapBirds(playerList);
        [HarmonyPatch(typeof(EnemyHud), "TestShow"), HarmonyPrefix]
        static bool Nameplate(Character c, ref bool __result)
        {
            // Setting __result to false and skipping TestShow keeps birds without a nameplate.
            if (!BirdForm.IsActive(c)) return true;
            __result = false; return false;
        }
        [HarmonyPatch(typeof(Player), "GetHoverName"), HarmonyPostfix]
        static void HoverName(Player __instance, ref string __result) { if (BirdForm.IsActive(__instance)) __result = ""; }
        [HarmonyPatch(typeof(Player), "GetHoverText"), HarmonyPostfix]
        static void HoverText(Player __instance, ref string __result) { if (BirdForm.IsActive(__instance)) __result = ""; }
        /// <summary>
        /// Skipping the original prevents attack input from being read for a bird.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlayerAttackInput"), HarmonyPrefix]
        static bool Attack(Player __instance) => !BirdForm.IsActive(__instance);
        [HarmonyPatch(typeof(Player), "Interact"), HarmonyPrefix]
        static bool Interact(Player __instance) => !BirdForm.IsActive(__instance);
    }
    /// <summary>
    /// Jotunn requires every connecting client to run this mod at a matching patch version; the
    /// previous plugin GUID is declared incompatible.
    /// </summary>
    [BepInPlugin(Guid, "BIRDUP", Version), BepInDependency(Jotunn.Main.ModGuid), BepInIncompatibility(DataMigration.PreviousPluginGuid), BepInDependency("lormelor.hearthsort", BepInDependency.DependencyFlags.SoftDependency), NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lormelor.birdup", Version = "0.1.5";
        internal static Plugin Instance;
        /// <summary>
        /// The static patches reach Birds and Energy through Instance.
        /// </summary>
        internal BirdNetwork Birds; internal BirdEnergy Energy; BirdBindings bindings; Harmony patches; bool stopped;
        void Awake()
        {
            Instance = this; Birds = new BirdNetwork(); Energy = new BirdEnergy(); bindings = new BirdBindings();
            try
            {
                // A soft-dependency plugin older than the required version aborts loading before
                // any patch is applied.
                if (Chainloader.PluginInfos.TryGetValue("lormelor.hearthsort", out BepInEx.PluginInfo info) &&
                    info.Metadata.Version < new System.Version(0, 1, 15))
                    throw new InvalidOperationException(
                        "Upgrade HearthSort to 0.1.25 or remove the older combined mod before enabling BIRDUP.");
                patches = new Harmony(Guid); patches.PatchAll(typeof(BirdPatches).Assembly);
                VerifyPatches();
                BirdBindings.Register(ZInput.instance, true);
                Logger.LogInfo("BIRDUP " + Version + " loaded; all 17 bird hooks verified.");
            }
            catch (Exception error)
            {
                // Any failure stops Update and LateUpdate work and removes whatever patches did
                // attach.
                stopped = true;
                patches?.UnpatchSelf();
                Logger.LogError("BIRDUP disabled before use: " + error);
            }
        }
        static void VerifyPatches()
        {
            int required = 0;
            // Each hooked method must appear among the prefixes or postfixes owned by this Guid on
            // its target. SetupKeys and CustomFixedUpdate each carry two hooks, and each hook is
            // checked against its own list.
            foreach (MethodInfo patch in typeof(BirdPatches).GetMethods(BindingFlags.NonPublic | BindingFlags.Static))
            {
                var attribute = Attribute.GetCustomAttribute(patch, typeof(HarmonyPatch)) as HarmonyPatch;
                if (attribute == null) continue;
                // The target is resolved by name only, from the attribute's type and method name.
                MethodInfo original = AccessTools.Method(attribute.info.declaringType, attribute.info.methodName);
                var info = Harmony.GetPatchInfo(original);
                var owners = Attribute.IsDefined(patch, typeof(HarmonyPrefix)) ? info?.Prefixes : info?.Postfixes;
                if (owners == null || !owners.Any(p => p.owner == Guid && p.PatchMethod == patch))
                    throw new InvalidOperationException("Required bird hook did not attach: " + original);
                required++;
            }
            if (required != 17) throw new InvalidOperationException("Unexpected BIRDUP hook count: " + required);
        }
        void Update()
        {
            if (stopped) return;
            // Errors are logged each frame without stopping the plugin.
            try
            {
                Birds.Update();
                bindings.Update();
            }
            catch (Exception error)
            {
                Logger.LogError(error);
            }
        }
        void LateUpdate()
        {
            if (stopped) return;
            try { Energy.UpdateHud(); }
            catch (Exception error)
            {
                // A HUD failure destroys the HUD; UpdateHud runs again on the next frame.
                Energy.DestroyHud();
                Logger.LogError(error);
            }
        }
        void OnDestroy()
        {
            Energy?.DestroyHud();
            // Ends bird form on every character that has the component before the patches are
            // removed and Instance is cleared.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character) character.GetComponent<BirdForm>()?.End(false, true);
            }
            patches?.UnpatchSelf(); Instance = null;
        }
        /// <summary>
        /// Logs only the exception message, not its stack trace.
        /// </summary>
        internal void Error(string message, Exception e) => Logger.LogWarning(message + ": " + e.Message);
        internal void Message(string message)
        {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
        }
    }
}
