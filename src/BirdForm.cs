/*
 * Turns a player into a bird while the plugin's bird registry says it should be one. LateUpdate
 * compares that registry with the component's own state, then starts or ends the form and drives
 * the visual each frame. Starting shrinks the collider, hides the human renderers and lights, and
 * clones a bird model; ending restores everything that was saved. For the local player, Controls
 * filters input, Motion takes over the rigidbody while flying, and clearance probes record where
 * the human capsule fits so End can move the player back there. The landed or flying state reaches
 * other clients through a shared network flag.
 */
using BIRDUP.Core;
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace BIRDUP
{
    internal sealed class BirdForm : MonoBehaviour
    {
        /// <summary>
        /// Binds PlayerController's TakeInput method into a typed delegate once, so Controls can
        /// call it each frame without a reflection lookup.
        /// </summary>
        private static readonly Func<PlayerController, bool, bool> TakeInput = AccessTools.MethodDelegate< Func<PlayerController, bool, bool>>(AccessTools.Method(typeof(PlayerController), "TakeInput"));
        /// <summary>
        /// Key for the networked flag that the owning client writes and other clients read to
        /// choose the landed or flying model.
        /// </summary>
        private static readonly int LandedKey = "BIRDUP.bird.landed".GetStableHashCode();
        /// <summary>
        /// Field accessors that let this component write the Character and Player private timers
        /// and flags directly, through references rather than copies.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> GroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
        private static readonly AccessTools.FieldRef<Character, float> JumpTimer = AccessTools.FieldRefAccess<Character, float>("m_jumpTimer");
        private static readonly AccessTools.FieldRef<Character, float> FallTimer = AccessTools.FieldRefAccess<Character, float>("m_fallTimer");
        private static readonly AccessTools.FieldRef<Character, float> AirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Player, bool> Crouch = AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");
        /// <summary>
        /// The bird capsule is clamped to these sizes but never grows past the original human
        /// capsule.
        /// </summary>
        private const float BirdRadius = 0.22f;
        private const float BirdHeight = 0.55f;
        /// <summary>
        /// Seconds between clearance probes; the same interval limits how often HumanFits runs
        /// while flying.
        /// </summary>
        private const float ClearanceInterval = 0.5f;
        private Player player;
        private ZNetView networkView;
        private Rigidbody body;
        private CapsuleCollider capsule;
        private float oldRadius, oldHeight;
        private Vector3 oldCenter;
        private int oldCapsuleDirection;
        /// <summary>
        /// Last position where the human capsule was found to fit; the first choice when restoring
        /// the player's position.
        /// </summary>
        private Vector3 lastClearPosition;
        private Vector3 entryPosition;
        /// <summary>
        /// Position of the last probe, so a probe is skipped while the bird has barely moved.
        /// </summary>
        private Vector3 lastClearanceProbe;
        private float nextClearanceProbe;
        /// <summary>
        /// Overlap buffer; it is only allocated for the local player, because only local code paths
        /// call HumanFits.
        /// </summary>
        private Collider[] clearanceHits;
        private GameObject modelRoot, flyingModel, landedModel;
        /// <summary>
        /// Each renderer or light is stored with its state from when it was first seen, so End can
        /// put back exactly what was there before hiding.
        /// </summary>
        private readonly Dictionary<Renderer, bool> renderers = new();
        private readonly Dictionary<Light, bool> lights = new();
        /// <summary>
        /// Scratch lists that are reused for scans and for pruning destroyed entries, so no lists
        /// are allocated each scan.
        /// </summary>
        private readonly List<Renderer> rendererScan = new();
        private readonly List<Light> lightScan = new();
        private readonly List<BirdAnimator> animators = new();
        /// <summary>
        /// Null means unknown, so the next LateUpdate applies the model, the animator and the
        /// network flag even when nothing seems to have changed.
        /// </summary>
        private bool? displayedInAir;
        private bool? displayedFlapping;
        private bool? publishedLanded;
        private float nextVisualAttempt;
        private bool active, flying, takeoff, landing, sprinting, oldGravity;
        private CollisionDetectionMode oldCollision;
        private Vector3 oldEye;
        private float launchedAt;
        private float nextRenderScan;
        /// <summary>
        /// Until this time a grounded bird is not switched back to flying when it leaves the
        /// ground, which lets a crash landing settle.
        /// </summary>
        private float settlingUntil;
        private Vector3 direction;
        private float airspeed;
        private BirdSprint sprintInput;
        private BirdJump jumpInput;
        private PlayerController controller;
        internal const string FeatherPrefabName = "vfx_raven_feathers";
        /// <summary>
        /// Shared by all birds and resolved lazily on the first puff; warnedFeathers keeps the
        /// warning to once per process.
        /// </summary>
        private static GameObject featherPrefab;
        private static bool warnedFeathers;
        internal bool InFlight => active && flying;
        internal bool IsSprinting => sprinting;
        /// <summary>
        /// Passes whether the confirmation input is held to the jump handler before Controls reads
        /// takeoff input.
        /// </summary>
        internal void PrepareTakeoffInput(bool confirmationHeld) => jumpInput.Arm(confirmationHeld);

        /// <summary>
        /// Cached animator together with the hashes of its bool parameters named flying and
        /// flapping; the Has flags record which of those parameters exist.
        /// </summary>
        private struct BirdAnimator
        {
            internal Animator Animator;
            internal int FlyingHash, FlappingHash;
            internal bool HasFlying, HasFlapping;
        }
        /// <summary>
        /// Returns false when the plugin instance or its bird registry is missing, so a
        /// half-initialised plugin never turns anyone into a bird.
        /// </summary>
        internal static bool IsActive(Character c) => Plugin.Instance?.Birds?.IsBird(c) ?? false;

        /// <summary>
        /// Returns the existing component or adds one, so each player carries at most one BirdForm
        /// through this path.
        /// </summary>
        internal static BirdForm For(Player p)
        {
            var result = p.GetComponent<BirdForm>();
            return result ? result : p.gameObject.AddComponent<BirdForm>();
        }

        /// <summary>
        /// Tries the named prefabs in order and returns the first one that has a flying model plus
        /// a single or landed model; it returns null before the scene exists or when neither prefab
        /// qualifies.
        /// </summary>
        private static RandomFlyingBird Prefab()
        {
            if (!ZNetScene.instance) return null;
            foreach (string name in new[] { "Crow", "Seagal" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab && prefab.TryGetComponent<RandomFlyingBird>(out var bird) && bird.m_flyingModel &&
                    (bird.m_singleModel || bird.m_landedModel)) return bird;
            }
            return null;
        }

        internal static bool HasModel() => Prefab() != null;

        /// <summary>
        /// Caches the components that every later method relies on; capsule is the player's own
        /// collider, so resizing it changes real collisions.
        /// </summary>
        private void Awake()
        {
            player = GetComponent<Player>();
            networkView = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            capsule = player.GetCollider();
            controller = GetComponent<PlayerController>();
        }

        private GameObject CloneVisual(GameObject source)
        {
            // The clone keeps only visuals: scripts, colliders, rigidbodies and audio are
            // destroyed at once, so the copy cannot move, collide or play sounds as a second bird.
            var clone = Instantiate(source, modelRoot.transform, false);
            foreach (var script in clone.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(script);
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
            foreach (var rigidbody in clone.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rigidbody);
            foreach (var sound in clone.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(sound);
            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// Returns false without changing anything when the model or physics parts are missing.
        /// Otherwise it saves every value that End restores and only then changes the player.
        /// </summary>
        private bool Begin()
        {
            var bird = Prefab();
            if (!bird || !body || !capsule) return false;
            // The root stays inactive until setup is done, so the clones never show or animate
            // half-built.
            modelRoot = new GameObject("BIRDUP Bird Visual");
            modelRoot.SetActive(false);
            modelRoot.transform.SetParent(player.transform, false);
            flyingModel = CloneVisual(bird.m_flyingModel);
            // A single-model bird uses one object for both states, and LateUpdate then skips
            // swapping it.
            landedModel = bird.m_singleModel ? flyingModel : CloneVisual(bird.m_landedModel);
            // Aborts and cleans up when the clones have nothing to render, because hiding the
            // player would then leave an invisible character.
            if (modelRoot.GetComponentsInChildren<Renderer>(true).Length == 0)
            {
                Destroy(modelRoot);
                modelRoot = null;
                return false;
            }
            animators.Clear();
            // Only animators that have a flying or flapping bool are kept; the rest are never
            // driven.
            foreach (var visualAnimator in modelRoot.GetComponentsInChildren<Animator>(true))
            {
                var visual = new BirdAnimator { Animator = visualAnimator };
                foreach (var parameter in visualAnimator.parameters)
                {
                    if (parameter.type != AnimatorControllerParameterType.Bool) continue;
                    if (parameter.name == "flying") { visual.HasFlying = true; visual.FlyingHash = parameter.nameHash; }
                    if (parameter.name == "flapping") { visual.HasFlapping = true; visual.FlappingHash = parameter.nameHash; }
                }
                if (visual.HasFlying || visual.HasFlapping) animators.Add(visual);
            }
            // Clearing the cached flags makes the first LateUpdate push the model, the animator
            // parameters and the landed flag.
            displayedInAir = displayedFlapping = publishedLanded = null;
            oldGravity = body.useGravity;
            oldCollision = body.collisionDetectionMode;
            oldEye = player.m_eye.localPosition;
            oldRadius = capsule.radius;
            oldHeight = capsule.height;
            oldCenter = capsule.center;
            oldCapsuleDirection = capsule.direction;
            lastClearPosition = entryPosition = lastClearanceProbe = body.position;
            nextClearanceProbe = Time.time + ClearanceInterval;
            if (player == Player.m_localPlayer && clearanceHits == null) clearanceHits = new Collider[32];
            active = true;
            // A form that starts in mid-air begins flying at takeoff speed; one that starts on the
            // ground begins landed and still.
            flying = !player.IsOnGround();
            direction = player.transform.forward;
            capsule.direction = 1;
            capsule.radius = Mathf.Min(oldRadius, BirdRadius);
            capsule.height = Mathf.Min(oldHeight, BirdHeight);
            // Keeps the capsule's bottom where it was while shrinking it. Example: height 1.8,
            // radius 0.4 and centre y 0.9 give a bottom of 0; the new height min(1.8, 0.55) = 0.55
            // puts the centre at 0 + max(0.55, 0.44) / 2 = 0.275.
            float bottom = oldCenter.y - Mathf.Max(oldHeight, oldRadius * 2f) * 0.5f;
            capsule.center = new Vector3(oldCenter.x, bottom + Mathf.Max(capsule.height, capsule.radius * 2f) * 0.5f, oldCenter.z);
            airspeed = flying ? BirdFlight.TakeoffSpeed : 0f;
            sprinting = false;
            sprintInput = default;
            if (player == Player.m_localPlayer)
            {
                // Only the owning client changes the physics mode, the camera eye height, crouch
                // and auto-run, because remote copies do not simulate this player.
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                player.m_eye.localPosition = new Vector3(oldEye.x, 0.65f, oldEye.z);
                Crouch.Invoke(player) = false;
                player.m_autoRun = false;
                PlayerController.SetTakeInputDelay(0f);
            }
            modelRoot.SetActive(true);
            nextRenderScan = 0f;
            HidePlayer();
            Puff(player.transform.position + Vector3.up * 0.5f);
            return true;
        }

        /// <summary>
        /// Every 0.25 s of unscaled time it rescans for renderers and lights added to the player,
        /// such as new equipment, and prunes destroyed ones. On every call it forces all recorded
        /// items off again, in case other code turned them back on.
        /// </summary>
        private void HidePlayer()
        {
            if (Time.unscaledTime >= nextRenderScan)
            {
                nextRenderScan = Time.unscaledTime + 0.25f;
                player.GetComponentsInChildren<Renderer>(true, rendererScan);
                // Parts of the bird model are excluded. An item is recorded only on first sight,
                // so its saved state is the one from before it was hidden.
                foreach (var r in rendererScan) if (!r.transform.IsChildOf(modelRoot.transform) && !renderers.ContainsKey(r)) renderers.Add(r, r.forceRenderingOff);
                player.GetComponentsInChildren<Light>(true, lightScan);
                foreach (var l in lightScan) if (!l.transform.IsChildOf(modelRoot.transform) && !lights.ContainsKey(l)) lights.Add(l, l.enabled);
                rendererScan.Clear();
                lightScan.Clear();
                // Destroyed Unity objects compare as false; they are collected first and removed
                // afterwards, because the dictionary cannot change during foreach.
                foreach (var entry in renderers) if (!entry.Key) rendererScan.Add(entry.Key);
                foreach (var entry in lights) if (!entry.Key) lightScan.Add(entry.Key);
                foreach (var r in rendererScan) renderers.Remove(r);
                foreach (var l in lightScan) lights.Remove(l);
                rendererScan.Clear();
                lightScan.Clear();
            }
            foreach (var entry in renderers) if (entry.Key && !entry.Key.forceRenderingOff) entry.Key.forceRenderingOff = true;
            foreach (var entry in lights) if (entry.Key && entry.Key.enabled) entry.Key.enabled = false;
        }

        /// <summary>
        /// Runs after the other updates so the visual follows the final pose of each frame. It
        /// starts or ends the form to match the registry, then updates the model, the animation
        /// and, for the local player, the shared landed flag.
        /// </summary>
        private void LateUpdate()
        {
            if (!player) return;
            bool shouldBeBird = IsActive(player);
            if (shouldBeBird && !active)
            {
                // Failed starts are retried at most every 0.5 s, and the local player's bird is
                // cancelled at once, so a missing model does not leave a bird without visuals.
                if (Time.unscaledTime < nextVisualAttempt) return;
                try
                {
                    if (!Begin())
                    {
                        nextVisualAttempt = Time.unscaledTime + 0.5f;
                        if (player == Player.m_localPlayer) Plugin.Instance.Birds.StopLocal();
                        return;
                    }
                }
                catch (Exception error)
                {
                    // End(false) undoes any partial setup without a puff; relocate stays true, so
                    // a half-shrunk capsule can still be moved clear.
                    End(false);
                    nextVisualAttempt = Time.unscaledTime + 0.5f;
                    Plugin.Instance.Error("Bird visual restored after an error", error);
                    if (player == Player.m_localPlayer) Plugin.Instance.Birds.StopLocal();
                    return;
                }
            }
            else if (!shouldBeBird)
            {
                // Only the local player tells the registry to stop, and only while the network
                // exists; remote copies only tear down their visuals.
                if (active && player == Player.m_localPlayer && ZNet.instance) Plugin.Instance?.Birds?.StopLocal();
                if (active) End(true);
                nextVisualAttempt = 0f;
                return;
            }
            HidePlayer();
            RememberClearPosition();
            var shared = networkView ? networkView.GetZDO() : null;
            // The local player trusts its own flying state. Remote copies read the shared flag,
            // which counts as landed when missing, so an unsynced bird shows the landed model.
            bool inAir = player == Player.m_localPlayer ? flying : shared != null && !shared.GetBool(LandedKey, true);
            bool visualChanged = displayedInAir != inAir;
            if (visualChanged && flyingModel != landedModel) { flyingModel.SetActive(inAir); landedModel.SetActive(!inAir); }
            Vector3 velocity = player.GetVelocity();
            // In flight the model faces its velocity once the squared speed is above 0.2;
            // otherwise it faces the player's forward. The slerp with a factor of deltaTime × 10
            // smooths the turn.
            Quaternion targetRotation = Quaternion.LookRotation(inAir && velocity.sqrMagnitude > 0.2f ? velocity.normalized : player.transform.forward, Vector3.up);
            modelRoot.transform.rotation = Quaternion.Slerp(modelRoot.transform.rotation, targetRotation, Time.deltaTime * 10f);
            // Flaps for 2.8 s of every 4 s cycle while in the air, then glides for 1.2 s; on the
            // ground it never flaps.
            bool flapping = inAir && Mathf.Repeat(Time.time, 4f) < 2.8f;
            bool flappingChanged = displayedFlapping != flapping;
            // Animator bools are written only on a change, so transitions do not restart every
            // frame.
            if (visualChanged || flappingChanged)
            foreach (var visual in animators)
            {
                if (!visual.Animator) continue;
                if (visualChanged && visual.HasFlying) visual.Animator.SetBool(visual.FlyingHash, inAir);
                if ((flappingChanged || visualChanged) && visual.HasFlapping) visual.Animator.SetBool(visual.FlappingHash, flapping);
            }
            displayedInAir = inAir;
            displayedFlapping = flapping;
            if (player == Player.m_localPlayer)
            {
                // The landed flag is written only when it differs from the last value sent, which
                // avoids a network write every frame.
                if (shared != null && publishedLanded != !flying) { shared.Set(LandedKey, !flying); publishedLanded = !flying; }
                // These states are incompatible with the bird, so the form is cancelled and the
                // next LateUpdate ends it.
                if (player.IsAttached() || player.InIntro() || player.IsSwimming() || player.IsDebugFlying()) Plugin.Instance.Birds.StopLocal();
            }
        }

        /// <summary>
        /// Reads bird input and rewrites the normal move vector. The form is started lazily here if
        /// it is not yet active.
        /// </summary>
        internal void Controls(ref Vector3 movedir, bool jump, bool crouch)
        {
            if (!active && !Begin()) return;
            // Input counts only when the controller accepts input and no inventory, store, map or
            // radial menu is open.
            bool input = controller && TakeInput(controller, false) && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() && !Hud.InRadial();
            sprinting = sprintInput.Update(ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"), ZInput.ToggleRun, input);
            bool jumpPressed = jumpInput.Update(ZInput.GetButton("Jump"), ZInput.GetButton("JoyJump"), jump, input);
            // The takeoff request stays latched until Motion consumes it, and is accepted only on
            // the ground while energy allows flight.
            takeoff |= jumpPressed && !flying && Plugin.Instance.Energy.CanFly;
            // Crouch in flight requests a landing, and jump cancels it; a press in the same frame
            // as crouch leaves landing off.
            if (crouch && flying) landing = true; if (jumpPressed) landing = false;
            // In flight the normal movement is zeroed because Motion sets the velocity itself. On
            // the ground only forward walking survives: (1, 0, 0.5) becomes (0, 0, 0.5) and (0, 0,
            // -1) becomes zero.
            movedir = flying ? Vector3.zero : new Vector3(0f, 0f, Mathf.Clamp01(movedir.z));
        }

        /// <summary>
        /// Returns true when the normal character movement should run this step, and false when the
        /// bird flight has already set the rigidbody velocity.
        /// </summary>
        internal bool Motion(float dt)
        {
            if (!active && !Begin()) return true;
            // Resetting the peak altitude and the fall timer every step stops the character's fall
            // tracking from building up during flight or landing.
            AirAltitude.Invoke(player) = player.transform.position.y;
            FallTimer.Invoke(player) = 0f;
            if (takeoff)
            {
                takeoff = false; flying = true; launchedAt = Time.time; airspeed = BirdFlight.TakeoffSpeed;
                // Launches forward and upward: (forward + 0.65 up) normalised is about 33 degrees
                // above horizontal for a flat forward.
                direction = (player.transform.forward + Vector3.up * 0.65f).normalized;
                GroundTouch.Invoke(player) = 1f;
            }
            // Leaving the ground without a takeoff, for example off a ledge, starts flight.
            // launchedAt is moved back 1 s so the forced climb and the early-crash grace period do
            // not apply.
            if (!flying && Time.time >= settlingUntil && !player.IsOnGround()) { flying = true; launchedAt = Time.time - 1f; direction = player.transform.forward; airspeed = BirdFlight.TakeoffSpeed; }
            if (flying && BirdFlight.CanLand(Time.time - launchedAt, player.IsOnGround(), direction.y, landing))
            {
                flying = false; airspeed = 0f; landing = false; body.useGravity = true;
                // On landing, horizontal speed is removed and only a downward vertical speed is
                // kept, so the bird neither slides nor bounces up.
                body.linearVelocity = new Vector3(0f, Mathf.Min(body.linearVelocity.y, 0f), 0f);
            }
            if (!flying) { airspeed = 0f; body.useGravity = true; return true; }
            // Running out of energy in the air ends the form at once, and gravity takes over from
            // the restored human state.
            if (!Plugin.Instance.Energy.CanFly) { Plugin.Instance.Birds.StopLocal(); End(true); return true; }
            Vector3 look = player.GetLookDir(), horizontal = new(look.x, 0f, look.z);
            // When looking straight up or down the horizontal look part nearly vanishes, so the
            // body's forward keeps a heading.
            if (horizontal.sqrMagnitude < 0.001f) horizontal = player.transform.forward;
            float pitch = BirdFlight.Pitch(look.y);
            Vector3 desired = horizontal.normalized * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
            // Landing overrides the pitch with a shallow dive, and the first 0.35 s after launch
            // overrides everything with a climb.
            if (landing) desired = (horizontal.normalized - Vector3.up * 0.45f).normalized;
            if (Time.time - launchedAt < 0.35f) desired = (horizontal.normalized + Vector3.up * 0.65f).normalized;
            // The heading turns by at most TurnDegrees per second toward the desired direction, so
            // sharp look changes become smooth arcs.
            direction = Vector3.RotateTowards(direction, desired, BirdFlight.TurnDegrees * Mathf.Deg2Rad * dt, 1f).normalized;
            airspeed = BirdFlight.StepSpeed(airspeed, direction.y, sprinting, dt);
            float step = airspeed * dt;
            // Sweeps the body one step ahead plus the skin margin; trigger colliders are ignored
            // so they cannot stop flight.
            bool crashed = body.SweepTest(direction, out var crash, step + BirdFlight.Skin, QueryTriggerInteraction.Ignore);
            // A hit on a surface whose normal points up by more than 0.55, while descending and
            // more than 0.45 s after launch, counts as touching down. Gravity resumes with a small
            // downward push, and auto-flight waits 0.25 s.
            if (crashed && crash.normal.y > BirdHeight && direction.y < 0f && Time.time - launchedAt > 0.45f)
            {
                flying = false; airspeed = 0f; landing = false; settlingUntil = Time.time + 0.25f;
                body.useGravity = true; body.linearVelocity = Vector3.down;
                return true;
            }
            body.useGravity = false;
            // Passes the hit distance when something lies ahead, so the speed can be limited short
            // of the obstacle.
            airspeed = BirdFlight.SweptSpeed(airspeed, dt, crashed ? crash.distance : null);
            body.linearVelocity = direction * airspeed;
            body.angularVelocity = Vector3.zero;
            Vector3 facing = new(direction.x, 0f, direction.z);
            if (facing.sqrMagnitude > 0.001f) body.MoveRotation(Quaternion.LookRotation(facing));
            // Advancing these timers while flying keeps the character's own ground and jump logic
            // treating it as airborne.
            GroundTouch.Invoke(player) += dt; JumpTimer.Invoke(player) += dt;
            return false;
        }

        /// <summary>
        /// Tests the original human capsule at a position, rebuilt in world space with the
        /// transform's scale. Example: vertical axis, height 1.8, radius 0.4, scale 1 gives half
        /// 0.9, end points 0.5 above and below the centre and a test radius of 0.38.
        /// </summary>
        private bool HumanFits(Vector3 position)
        {
            var scale = capsule.transform.lossyScale;
            var axis = oldCapsuleDirection == 0 ? Vector3.right : oldCapsuleDirection == 2 ? Vector3.forward : Vector3.up;
            float height = Mathf.Abs(oldCapsuleDirection == 0 ? scale.x : oldCapsuleDirection == 2 ? scale.z : scale.y);
            float lateral = oldCapsuleDirection == 0 ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)) : oldCapsuleDirection == 2 ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)) : Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float radius = oldRadius * lateral;
            float half = Mathf.Max(oldHeight * height * 0.5f, radius);
            Vector3 center = position + capsule.transform.TransformVector(oldCenter);
            Vector3 offset = capsule.transform.TransformDirection(axis) * (half - radius);
            int count = Physics.OverlapCapsuleNonAlloc(center - offset, center + offset, Mathf.Max(0.01f, radius - 0.02f),
                clearanceHits, ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may hide more hits, so it is treated as blocked rather than guessed
            // clear.
            if (count == clearanceHits.Length) return false;
            for (int slot = 0; slot < count; slot++)
            {
                var hit = clearanceHits[slot];
                // The player's own colliders and its children never block; other hits block only
                // when the physics settings let them collide with the capsule.
                if (!hit || hit.attachedRigidbody == body || hit.transform.IsChildOf(player.transform)) continue;
                if (!Physics.GetIgnoreLayerCollision(capsule.gameObject.layer, hit.gameObject.layer) &&
                    !Physics.GetIgnoreCollision(capsule, hit)) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs only for the local player, every 0.5 s, and only after moving at least 0.1 m since
        /// the last probe, which limits overlap queries.
        /// </summary>
        private void RememberClearPosition()
        {
            if (player != Player.m_localPlayer || !body || Time.time < nextClearanceProbe) return;
            nextClearanceProbe = Time.time + ClearanceInterval;
            Vector3 position = body.position;
            if ((position - lastClearanceProbe).sqrMagnitude < 0.01f) return;
            lastClearanceProbe = position;
            if (HumanFits(position)) lastClearPosition = position;
        }

        /// <summary>
        /// Tries in order: the last clear position, the entry position, eight ring points 0.75 m
        /// out at 45° steps and 0.5 m up, then 0.5, 1.0, 1.5 and 2.0 m straight up. Generated
        /// points also need a clear sweep from the body, so the player is not moved through walls.
        /// </summary>
        private bool TryRestorePosition(out Vector3 safe)
        {
            safe = lastClearPosition;
            if (HumanFits(safe)) return true;
            safe = entryPosition;
            if (HumanFits(safe)) return true;
            for (int slot = 0; slot < 12; slot++)
            {
                float angle = slot * Mathf.PI * 0.25f;
                Vector3 vector = slot < 8 ? new Vector3(Mathf.Cos(angle) * 0.75f, 0.5f, Mathf.Sin(angle) * 0.75f)
                    : Vector3.up * ((slot - 7) * 0.5f);
                safe = body.position + vector;
                if (HumanFits(safe) && !body.SweepTest(vector.normalized, out _, vector.magnitude, QueryTriggerInteraction.Ignore)) return true;
            }
            return false;
        }

        /// <summary>
        /// Relocation happens only for the local, living, free-moving player whose human capsule
        /// would overlap at the current spot. The capsule sizes are always restored afterwards.
        /// </summary>
        private void RestoreCapsule(bool relocate)
        {
            if (!capsule) return;
            if (relocate && player && player == Player.m_localPlayer && body && !player.IsDead() && !player.IsTeleporting() &&
                !player.InCutscene() && !player.InIntro() && !player.IsAttached() && !HumanFits(body.position) &&
                TryRestorePosition(out var safe))
            {
                // If the shape changed from underneath the player, move them to the last proven-clear place
                // instead of trying to make the restored human shape overlap world geometry.
                body.position = safe;
                player.transform.position = safe;
                body.linearVelocity = Vector3.zero;
                // Setting the ground touch timer makes the character treat the move as airborne.
                GroundTouch.Invoke(player) = 1f;
            }
            capsule.radius = oldRadius;
            capsule.height = oldHeight;
            capsule.center = oldCenter;
            capsule.direction = oldCapsuleDirection;
        }

        /// <summary>
        /// Restores only what Begin changed, and only when active. The resets after that always
        /// run, so repeated calls and calls after a failed Begin are harmless.
        /// </summary>
        internal void End(bool effect, bool relocate = true)
        {
            if (active)
            {
                jumpInput = default;
                RestoreCapsule(relocate);
                // Puts back each renderer's and light's saved state instead of forcing it on, so
                // parts hidden before the form stay hidden.
                foreach (var p in renderers) if (p.Key) p.Key.forceRenderingOff = p.Value;
                foreach (var p in lights) if (p.Key) p.Key.enabled = p.Value;
                if (player && player == Player.m_localPlayer)
                {
                    if (body) { body.useGravity = oldGravity; body.collisionDetectionMode = oldCollision; }
                    player.m_eye.localPosition = oldEye;
                    AirAltitude.Invoke(player) = player.transform.position.y;
                    FallTimer.Invoke(player) = 0f;
                }
                if (effect && player && !player.IsDead()) Puff(player.transform.position + Vector3.up * 0.5f);
            }
            active = flying = takeoff = landing = sprinting = false; airspeed = 0f; sprintInput = default;
            renderers.Clear(); lights.Clear(); animators.Clear(); rendererScan.Clear(); lightScan.Clear();
            displayedInAir = displayedFlapping = publishedLanded = null; nextVisualAttempt = 0f;
            // Destroy only takes effect at the end of the frame, so the root is deactivated first
            // to hide the model at once.
            if (modelRoot) { modelRoot.SetActive(false); Destroy(modelRoot); }
            modelRoot = null;
        }

        /// <summary>
        /// Teardown on destroy shows no puff and does not move the player.
        /// </summary>
        private void OnDestroy() { End(false, false); }

        /// <summary>
        /// Plays a short one-shot feather burst built from the feather prefab. It does nothing
        /// without a graphics device, and on a failure it logs a single warning and cleans up.
        /// </summary>
        private static void Puff(Vector3 position)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            GameObject burst = null;
            try
            {
                if (!featherPrefab) featherPrefab = PrefabManager.Instance.GetPrefab(FeatherPrefabName);
                var source = featherPrefab ? featherPrefab.GetComponent<ParticleSystem>() : null;
                var sourceRenderer = source ? source.GetComponent<ParticleSystemRenderer>() : null;
                // A missing prefab or an unsupported shader would show nothing or broken
                // particles, so the effect is skipped with a one-time warning.
                if (!source || !sourceRenderer || !sourceRenderer.sharedMaterial || !sourceRenderer.sharedMaterial.shader ||
                    !sourceRenderer.sharedMaterial.shader.isSupported)
                { WarnFeathers(new InvalidOperationException("Native feather prefab or particle material is unavailable.")); return; }
                // An inactive parent lets the copy be stripped and set up before anything emits.
                burst = new GameObject("BIRDUP Feather Puff");
                burst.SetActive(false);
                burst.transform.position = position;
                var feathers = UnityEngine.Object.Instantiate(featherPrefab, burst.transform, false);
                feathers.transform.localPosition = Vector3.zero;
                feathers.transform.localRotation = Quaternion.identity;
                foreach (var script in feathers.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(script);
                feathers.SetActive(true);
                var particles = feathers.GetComponent<ParticleSystem>();
                // Clears anything the prefab started when it was activated, so only the burst set
                // up below plays.
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = particles.main;
                main.loop = false;
                main.playOnAwake = false;
                main.duration = 0.15f;
                main.startDelay = 0f;
                // Nine particles are emitted at time zero with a 0.75–1.10 s lifetime; the alpha
                // stays full until 25% of a particle's life, then fades to zero.
                main.startLifetime = new(0.75f, 1.10f);
                main.startSpeed = new(0.35f, 0.75f);
                main.startSize = new(0.16f, 0.24f);
                main.startColor = new Color(0.75f, 0.78f, 0.82f, 0.85f);
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 12;
                main.stopAction = ParticleSystemStopAction.None;
                var emission = particles.emission;
                emission.enabled = true;
                emission.rateOverTime = 0f;
                emission.rateOverDistance = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)9) });
                var shape = particles.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.28f;
                var colour = particles.colorOverLifetime;
                colour.enabled = true;
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
                colour.color = gradient;
                burst.SetActive(true);
                particles.Play();
                // The 1.5 s lifetime is longer than the 0.15 s duration plus the 1.10 s maximum
                // particle life, so every particle finishes before the object is removed.
                UnityEngine.Object.Destroy(burst, 1.5f);
            }
            catch (Exception error)
            {
                if (burst) UnityEngine.Object.Destroy(burst);
                WarnFeathers(error);
            }
        }
        /// <summary>
        /// The static flag limits feather warnings to one per process, whatever the cause.
        /// </summary>
        private static void WarnFeathers(Exception error)
        {
            if (!warnedFeathers) { warnedFeathers = true; Plugin.Instance?.Error("Bird feather effect skipped", error); }
        }
    }
}
