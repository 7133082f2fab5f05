/*
 * Drives the bird form through the test host: each test starts a session, presses keys or confirms
 * radial entries, advances time with Loop, and then asserts on the player, the HUD, the published
 * network state and the visual hierarchy. The tests cover when the toggle key counts, where its
 * binding is saved, the radial entry, refusals, publishing and lapsing, the model and collider
 * swap, and where the player reappears on turning back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Valheim.UI;
using Xunit;

namespace BIRDUP.Tests
{
    public class BirdFormTests
    {
        [Fact]
        public void ToggleKeyTogglesOncePerPressOnlyInLiveGameplay()
        {
            var player = Host.Start();
            // The plugin is expected to add its own "BIRDUPToggle" button; rebinding it to b lets
            // the test press it by path.
            ZInput.instance.GetButtonDef("BIRDUPToggle").Rebind("<Keyboard>/b");
            ZInput.SetKey("<Keyboard>/b", true);
            // The key stays held for half a second, yet the single press turns the player into a
            // bird only once.
            Loop.Run(.5f);
            Assert.True(Host.IsBird(player));
            ZInput.SetKey("<Keyboard>/b", false);
            var blocks = new (Action on, Action off)[]
            {
                (() => Game.OpenSettings(), () => UnityEngine.Object.Destroy(Valheim.SettingsGui.Settings.instance.gameObject)),
                (() => ZInput.s_IsRebindActive = true, () => ZInput.s_IsRebindActive = false),
                (() => Hud.instance.m_radialMenu.gameObject.SetActive(true), () => Hud.instance.m_radialMenu.gameObject.SetActive(false)),
                (() => Hud.s_pieceSelection = true, () => Hud.s_pieceSelection = false),
                (() => InventoryGui.s_visible = true, () => InventoryGui.s_visible = false),
            };
            // Each state is switched on, the key is pressed and released inside it, and the state
            // is switched off again; one more frame passes with input live, so a press during a
            // block must never be counted later. After every state the player must still be a
            // bird.
            foreach (var (on, off) in blocks)
            {
                on(); Host.Press("<Keyboard>/b"); off(); Loop.Frame();
                Assert.True(Host.IsBird(player));
            }
            Host.Press("<Keyboard>/b");
            Assert.False(Host.IsBird(player));
        }

        [Fact]
        public void SavedBindingIsRestoredAndThePreviousReleasesIsMigrated()
        {
            // Only the older key is saved here; the test expects it to be applied and copied under
            // the newer key.
            Host.Start(before: () => PlatformPrefs.SetString("kbmBinding_HearthBirdToggle", "<Keyboard>/h"));
            Assert.Equal("<Keyboard>/h", ZInput.instance.GetButtonDef("BIRDUPToggle").Path);
            Assert.Equal("<Keyboard>/h", PlatformPrefs.GetString("kbmBinding_BIRDUPToggle"));
            // After a reset of the default buttons the toggle still exists but is unbound, with an
            // empty path.
            ZInput.instance.ResetKBMButtons();
            Assert.Equal("", ZInput.instance.GetButtonDef("BIRDUPToggle").Path);
            // The newer key is read on the next start.
            Host.Start(before: () => PlatformPrefs.SetString("kbmBinding_BIRDUPToggle", "<Keyboard>/n"));
            Assert.Equal("<Keyboard>/n", ZInput.instance.GetButtonDef("BIRDUPToggle").Path);
        }

        [Fact]
        public void RadialEntryTurnsThePlayerIntoABirdAndBack()
        {
            var player = Host.Start();
            var radial = Hud.instance.m_radialMenu;
            radial.Open(new ValheimRadialConfig());
            var entry = radial.m_elements.Last();
            // The main config builds a group element and two empty slots, so a count of 3 with the
            // entry last means the entry took an empty slot rather than being added.
            Assert.Equal(3, radial.m_elements.Count);
            Assert.Equal(("BIRDUP Bird Toggle", "Bird form", "feathers icon"), (entry.name, entry.m_label, entry.m_icon.name));
            radial.Confirm(entry);
            Assert.True(Host.IsBird(player));
            // The radial must be hidden at once, although Close(false) in the radial only hides it
            // after 0.25 s.
            Assert.False(Hud.InRadial());
            Loop.Run(.5f);
            radial.Open(new ValheimRadialConfig());
            Assert.Equal("Return to Viking", radial.m_elements.Last().m_label);
            radial.Confirm(radial.m_elements.Last());
            Assert.False(Host.IsBird(player));
            // Other radials get nothing; a main radial without an empty slot gets the entry appended.
            var empty = new List<RadialMenuElement> { new GameObject("Empty").AddComponent<EmptyElement>() };
            radial.CurrentConfig = null;
            radial.ConstructRadial(empty);
            Assert.IsType<EmptyElement>(Assert.Single(empty));
            var full = new List<RadialMenuElement>();
            radial.CurrentConfig = new ValheimRadialConfig();
            radial.ConstructRadial(full);
            Assert.Equal("BIRDUP Bird Toggle", Assert.Single(full).name);
        }

        /// <summary>
        /// Each entry puts the fresh player into one state that must refuse the toggle; "no bird"
        /// removes the Crow prefab.
        /// </summary>
        static readonly Dictionary<string, Action<Player>> refusals = new()
        {
            ["debug flight"] = player => player.m_debugFly = true,
            ["swimming"] = player => player.m_swimming = true,
            ["no bird"] = player => ZNetScene.instance.m_prefabs.RemoveAll(prefab => prefab.name == "Crow"),
        };
        [Theory]
        [InlineData("debug flight", "Turn off debug flight before using bird form.")]
        [InlineData("swimming", "Land and finish your current action first.")]
        [InlineData("no bird", "Bird model is unavailable in this game version.")]
        public void RefusedToggleSaysWhyAndChangesNothing(string state, string message)
        {
            var player = Host.Start();
            refusals[state](player);
            Assert.False(Plugin.Instance.Birds.RequestToggle());
            Loop.Run(.5f);
            // Exactly one message is expected, even after half a second has passed.
            Assert.Equal(message, Assert.Single(MessageHud.instance.m_messages));
            Assert.False(Host.IsBird(player));
        }

        [Fact]
        public void HostsStatePublishesTheToggleRetriesAStopAndLapsesUnpublished()
        {
            var player = Host.Start();
            var sizes = new List<int>();
            // A second peer records the first int of every "BIRDUP_BirdState" package; 1 follows a
            // turn into a bird and 0 follows a turn back.
            Game.Connect(2).Register<ZPackage>("BIRDUP_BirdState", (_, packet) => sizes.Add(packet.ReadInt()));
            Loop.Frame();
            Assert.True(Plugin.Instance.Birds.RequestToggle());
            Assert.True(Host.IsBird(player));
            Assert.Equal(1, sizes.Last());
            // Swimming stops the form; the stop comes too soon after the start and is throttled.
            player.m_swimming = true;
            Loop.Frame();
            Assert.False(Host.IsBird(player));
            // The form has already stopped, but no 0 has been sent yet.
            Assert.Equal(1, sizes.Last());
            Loop.Run(.6f);
            // The held-back 0 is sent once 0.6 s has passed.
            Assert.Equal(0, sizes.Last());
            player.m_swimming = false;
            Loop.Run(.3f);
            Assert.True(Plugin.Instance.Birds.RequestToggle());
            // With the plugin component disabled, nothing more is published, and the form is
            // expected to lapse between 7.9 s and 8.1 s after the toggle.
            Plugin.Instance.enabled = false;
            Loop.Run(7.9f);
            Assert.True(Host.IsBird(player));
            Loop.Run(.2f);
            Assert.False(Host.IsBird(player));
        }

        [Fact]
        public void BirdModelReplacesThePlayerAndTurningBackRestoresIt()
        {
            // Host.Bird gives a player already in bird form.
            var player = Host.Bird();
            var visual = Host.Visual(player);
            var models = new[] { visual.Find("flying(Clone)"), visual.Find("landed(Clone)") };
            // The flying and landed clones keep only Transform, Renderer and Animator; scripts
            // such as CharacterAnimEvent are removed.
            Assert.All(models, model => Assert.Equal(new[] { typeof(Transform), typeof(Renderer), typeof(Animator) },
                model.GetComponentsInChildren<Component>(true).Select(c => c.GetType())));
            Assert.True(player.transform.Find("Visual").GetComponent<Renderer>().forceRenderingOff);
            Assert.False(player.transform.Find("Torch").GetComponent<Light>().enabled);
            var capsule = player.GetCollider();
            // A direction of 1 is Unity's Y axis. The centre, .275, is half of the .55 height, so
            // the capsule's bottom stays at the feet.
            Assert.Equal((.22f, .55f, 1, .275f, .65f), (capsule.radius, capsule.height, capsule.direction, capsule.center.y, player.m_eye.localPosition.y));
            var puff = GameObject.Find("BIRDUP Feather Puff").transform.GetComponentInChildren<ParticleSystem>();
            // The feather puff is a single, non-looping burst of 9 particles that is already
            // playing.
            Assert.Equal((true, false, (short)9), (puff.isPlaying, puff.main.loop, puff.emission.bursts.Single().count));
            var landed = "BIRDUP.bird.landed".GetStableHashCode();
            // The form starts landed: the landed model is shown and the flag is set on the ZDO for
            // other peers.
            Assert.Equal((false, true, true), (models[0].gameObject.activeSelf, models[1].gameObject.activeSelf, player.GetComponent<ZNetView>().GetZDO().GetBool(landed)));
            Host.Press(Host.Jump);
            Loop.Run(.5f);
            // Jumping takes off, which swaps the models, clears the landed flag and sets the
            // animator's "flying" bool.
            Assert.Equal((true, false, false), (models[0].gameObject.activeSelf, models[1].gameObject.activeSelf, player.GetComponent<ZNetView>().GetZDO().GetBool(landed)));
            Assert.True(models[0].GetComponent<Animator>().GetBool("flying"));
            Plugin.Instance.Birds.RequestToggle();
            Loop.Frame();
            // Turning back restores the human capsule and eye height. The visual root is
            // destroyed, so the Unity null check on it is false.
            Assert.Equal((.4f, 1.8f, .9f, 1.6f), (capsule.radius, capsule.height, capsule.center.y, player.m_eye.localPosition.y));
            Assert.False(player.transform.Find("Visual").GetComponent<Renderer>().forceRenderingOff);
            Assert.True(player.transform.Find("Torch").GetComponent<Light>().enabled);
            Assert.False(visual);
        }

        [Fact]
        public void TurningBackUnderABoxMovesThePlayerToTheLastClearSpot()
        {
            var player = Host.Bird();
            player.transform.position = new Vector3(5, 0, 0);
            // The player waits 0.6 s at each spot before the next step.
            Loop.Run(.6f);
            // A beam over the bird, and at the clear spot a box on a layer that never collides with the player.
            new GameObject("beam", typeof(BoxCollider)).transform.position = new Vector3(10, 1.2f, 0);
            new GameObject("mist", typeof(BoxCollider)) { layer = 9 }.transform.position = new Vector3(5, 1.2f, 0);
            Physics.IgnoreLayerCollision(0, 9);
            player.transform.position = new Vector3(10, 0, 0);
            Loop.Run(.6f);
            Plugin.Instance.Birds.RequestToggle();
            Loop.Frame();
            // At x = 10 the beam at 1.2 m would cut through the 1.8 m human capsule, though not
            // the .55 m bird, so the player is moved back to x = 5. The mist box there does not
            // count as blocking, because its layer ignores collisions with layer 0.
            Assert.Equal(new Vector3(5, 0, 0), player.transform.position);
        }
    }
}
