/*
 * Checks that the plugin starts, that it refuses to start, and that it unloads, reading results
 * from Host.Log, Harmony's patch registry and the player. On start it must verify all seventeen
 * hooks and register the toggle button. A conflicting plugin entry in the chainloader must stop it
 * before any patch or button exists, and destroying the plugin must remove its hooks and restore
 * the player's collider and visual.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BIRDUP.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadsWithAllSeventeenHooksVerified()
        {
            Host.Start();
            Assert.Contains("BIRDUP 0.1.5 loaded; all 17 bird hooks verified.", Host.Log.ToString());
            // Seventeen hooks on fifteen game methods.
            Assert.Equal(15, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
            // The toggle button is registered with an empty path, so it starts unbound.
            Assert.Equal("", ZInput.instance.GetButtonDef("BIRDUPToggle").Path);
            Assert.True(Plugin.Instance.Birds.CanUse);
        }

        [Fact]
        public void OldHearthSortStopsThePluginBeforeAnyHook()
        {
            // The conflicting chainloader entry is inserted before start, which triggers the
            // refusal.
            Host.Start(before: () => Chainloader.PluginInfos["lormelor.hearthsort"] =
                new PluginInfo { Metadata = new BepInPlugin("lormelor.hearthsort", "HearthSort", "0.1.14") });
            Assert.Contains("BIRDUP disabled before use: System.InvalidOperationException: Upgrade HearthSort", Host.Log.ToString());
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            Assert.Null(ZInput.instance.GetButtonDef("BIRDUPToggle"));
            Loop.Run(1);
            // Even after a second of frames the form stays unusable.
            Assert.False(Plugin.Instance.Birds.CanUse);
        }

        [Fact]
        public void UnloadingEndsBirdFormAndRemovesTheHooks()
        {
            var player = Host.Bird();
            Object.Destroy(Plugin.Instance);
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            // The collider radius goes back to .4, the player's renderer is no longer forced off,
            // and the bird visual is destroyed.
            Assert.Equal(.4f, player.GetCollider().radius);
            Assert.False(player.transform.Find("Visual").GetComponent<Renderer>().forceRenderingOff);
            Assert.False(Host.Visual(player));
        }
    }
}
