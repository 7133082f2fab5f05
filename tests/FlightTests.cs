/*
 * Drives a bird-form player through simulated frames and checks its velocity, position, energy and
 * HUD bar. Each test starts from Host.Bird or Host.Start, sets input with ZInput.SetKey or
 * Host.Press, and advances the game with Loop.Run or Loop.Frame before reading player state.
 * Within a test every step relies on the state the earlier steps left, so their order matters. Bar
 * looks the energy bar up by name beside the stamina bar on every call, so a rebuilt bar is found
 * again.
 */
using UnityEngine;
using Xunit;

namespace BIRDUP.Tests
{
    public class FlightTests
    {
        /// <summary>
        /// Returns null when no bar exists, which the HUD test relies on before the player becomes
        /// a bird.
        /// </summary>
        static Transform Bar() => Hud.instance.m_staminaBar2Root.parent.Find("BIRDUP Flight Energy");

        [Fact]
        public void BirdTakesOffFollowsTheLookAndLandsWithoutDamage()
        {
            var player = Host.Bird();
            ZInput.SetKey("<Keyboard>/w", true);
            Loop.Run(.5f);
            // Walking forward on the ground gives exactly 4 units a second along z, the baseline
            // before takeoff.
            Assert.Equal(new Vector3(0, 0, 4), player.GetVelocity());
            ZInput.SetKey("<Keyboard>/w", false);
            Host.Press(Host.Jump);
            Loop.Run(.2f);
            // The fixed takeoff climb, with gravity off.
            Assert.Equal(.545f, player.GetVelocity().normalized.y, .01f);
            Assert.False(player.GetComponent<Rigidbody>().useGravity);
            player.m_lookDir = Vector3.up;
            Loop.Run(2);
            // Looking straight up for two seconds still caps the climb at a normalized y of .64,
            // about a 40° angle, at 9 units a second.
            Assert.Equal(.64f, player.GetVelocity().normalized.y, 2);
            Assert.Equal(9f, player.GetVelocity().magnitude, 1);
            // Turning at most 100° a second: a fifth of a second turns 20° toward level.
            player.m_lookDir = Vector3.forward;
            Loop.Run(.2f);
            // Expected y traced: asin(.64) is about .695 rad, minus π/9 (20°) gives about .346
            // rad, whose sine is about .34.
            Assert.Equal(System.Math.Sin(System.Math.Asin(.64) - System.Math.PI / 9), player.GetVelocity().normalized.y, .01);
            ZInput.SetKey(Host.Run, true);
            Loop.Run(2);
            // Holding run doubles the flight speed from 9 to 18.
            Assert.Equal(18f, player.GetVelocity().magnitude, 1);
            ZInput.SetKey(Host.Run, false);
            // Crouch glides down to land; jump cancels the glide.
            Host.Press(Host.Crouch);
            Loop.Run(.5f);
            Assert.True(player.GetVelocity().y < -3);
            Host.Press(Host.Jump);
            Loop.Run(1);
            // After the jump cancels the glide, vertical speed settles near zero within a second.
            Assert.Equal(0, player.GetVelocity().y, .1);
            Host.Press(Host.Crouch);
            Loop.Run(5);
            // The glide ends with the player grounded at height 0, health still 100 and the bird
            // form kept.
            Assert.Equal((true, 0f, 100f), (player.IsOnGround(), player.transform.position.y, player.m_health));
            Assert.True(Host.IsBird(player));
        }

        [Fact]
        public void BoxInTheWayStopsTheBirdShortOfIt()
        {
            var player = Host.Bird();
            // Off the ground the bird flies, as off a ledge.
            player.transform.position = new Vector3(0, 3, 0);
            new GameObject("wall", typeof(BoxCollider)).transform.position = new Vector3(0, 3, 6);
            Loop.Run(3);
            Assert.False(player.IsOnGround());
            // A default BoxCollider is one unit deep, so the wall's near face is at z 5.5, and the
            // bird ends .22 plus .04 short of it, at 5.24.
            Assert.Equal(5.5f - .22f - .04f, player.transform.position.z, 3);
        }

        sealed class Lever : MonoBehaviour, Interactable
        {
            internal int uses;
            /// <summary>
            /// Counts every call and always returns true, so uses shows whether the player let the
            /// interaction through.
            /// </summary>
            public bool Interact(Player user, bool hold, bool alt) => ++uses > 0;
        }
        [Fact]
        public void BirdCannotAttackOrInteract()
        {
            var player = Host.Bird();
            var lever = new GameObject("lever", typeof(Lever)).GetComponent<Lever>();
            player.PlayerAttackInput(.02f);
            player.Interact(lever.gameObject, false, false);
            // In bird form no attack starts and the lever is never used.
            Assert.Equal((false, 0), (player.InAttack(), lever.uses));
            // The toggle takes effect only after a frame, after which attacking and interacting
            // work again.
            Plugin.Instance.Birds.RequestToggle();
            Loop.Frame();
            player.PlayerAttackInput(.02f);
            player.Interact(lever.gameObject, false, false);
            Assert.Equal((true, 1), (player.InAttack(), lever.uses));
        }

        [Fact]
        public void EnergyComesFromAnEarlierReleasesSaveDrainsRechargesAndFreezes()
        {
            // Seeds 40 energy under the HearthBird-prefixed key before the bird is made, so the
            // value must be read from that key.
            var player = Host.Bird(() => Player.m_localPlayer.m_customData["HearthBird.flightEnergy"] = "40");
            Assert.Equal(40, Host.Energy(player), 1.0);
            Host.Press(Host.Jump);
            double before = Host.Energy(player);
            Loop.Run(1);
            // Flying drains 100/15 a second, about 6.67, so a full bar lasts 15 s.
            Assert.Equal(100 / 15.0, before - Host.Energy(player), 2);
            ZInput.SetKey(Host.Run, true);
            Loop.Frame();
            before = Host.Energy(player);
            Loop.Run(1);
            // Running multiplies the drain by 1.15, about 7.67 a second. The one frame before the
            // baseline lets the run take effect first.
            Assert.Equal(100 / 15.0 * 1.15, before - Host.Energy(player), 2);
            ZInput.SetKey(Host.Run, false);
            Host.Press(Host.Crouch);
            Loop.Run(3);
            before = Host.Energy(player);
            Loop.Run(1);
            // After three seconds of crouching, energy rises by 100/60 a second, so an empty bar
            // refills in 60 s.
            Assert.Equal(100 / 60.0, Host.Energy(player) - before, 2);
            // While teleporting, energy neither drains nor recharges.
            player.m_teleporting = true;
            before = Host.Energy(player);
            Loop.Run(1);
            Assert.Equal(before, Host.Energy(player));
        }

        [Fact]
        public void RunningOutOfEnergyInTheAirEndsTheForm()
        {
            // With 1 energy and a drain of about 6.67 a second, the bird runs dry about .15 s into
            // the flight and the form ends in the air.
            var player = Host.Bird(() => Player.m_localPlayer.m_customData["BIRDUP.flightEnergy"] = "1");
            Host.Press(Host.Jump);
            Loop.Run(.2f);
            Assert.False(player.IsOnGround());
            Loop.Run(1);
            Assert.False(Host.IsBird(player));
            Assert.Equal("Flight energy depleted.", Host.LastMessage);
        }

        [Fact]
        public void HudBarShowsTheEnergyOfABirdBelowFull()
        {
            // Host.Start rather than Host.Bird, so the player begins in normal form and no bar
            // exists yet.
            var player = Host.Start(before: () => Player.m_localPlayer.m_customData["BIRDUP.flightEnergy"] = "15");
            Assert.Null(Bar());
            Plugin.Instance.Birds.RequestToggle();
            Loop.Run(.3f);
            var energy = Host.Energy(player);
            var fill = (RectTransform)Bar().Find("Track").Find("Energy");
            // The fill is 2 units wide per energy point, so 15 energy gives 30. The label shows
            // the percent and the fill takes a fixed colour.
            Assert.Equal(((float)(2 * energy), "15%", new Color(.94f, .48f, .22f)),
                (fill.sizeDelta.x, Bar().Find("Label").GetComponent<TMPro.TMP_Text>().text, fill.GetComponent<UnityEngine.UI.Image>().color));
            Hud.s_userHidden = true;
            Loop.Frame();
            // When the user hides the HUD, the bar is hidden on the next frame.
            Assert.False(Bar().gameObject.activeSelf);
            Hud.s_userHidden = false;
            // A stamina bar under another parent has the energy bar rebuilt beside it.
            var old = Bar();
            Hud.instance.m_staminaBar2Root.SetParent(new GameObject("moved", typeof(RectTransform)).transform);
            Loop.Frame();
            Assert.True(Bar().gameObject.activeSelf);
            // Unity's bool conversion is false for a destroyed object, so the old bar was
            // destroyed when the new one was built.
            Assert.False(old);
            Plugin.Instance.Birds.RequestToggle();
            Loop.Run(.5f);
            // Leaving bird form hides the bar again within half a second.
            Assert.False(Bar().gameObject.activeSelf);
        }
    }
}
