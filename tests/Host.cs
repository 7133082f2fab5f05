using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BIRDUP.Tests
{
    /// <summary>The host's part in each test: a fresh session with the plugin loaded as the loader loads it.</summary>
    static class Host
    {
        internal const string Jump = "<Keyboard>/space", Crouch = "<Keyboard>/leftCtrl", Run = "<Keyboard>/leftShift";
        internal static StringWriter Log;
        internal static Player Start(bool server = true, long uid = 1, Action before = null)
        {
            PlatformPrefs.DeleteAll();
            var player = Game.StartSession(server, uid);
            before?.Invoke();
            Console.SetOut(Log = new StringWriter());
            Chainloader.Load(typeof(Jotunn.Main));
            Chainloader.Load(typeof(Plugin));
            Loop.Frame();
            return player;
        }
        internal static Player Bird(Action before = null)
        {
            var player = Start(before: before);
            Plugin.Instance.Birds.RequestToggle();
            // Past the server's quarter second between one player's toggles.
            Loop.Run(.3f);
            return player;
        }
        internal static void Press(string key)
        {
            ZInput.SetKey(key, true); Loop.Frame();
            ZInput.SetKey(key, false); Loop.Frame();
        }
        internal static bool IsBird(Character character) => BirdForm.IsActive(character);
        internal static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();
        internal static Transform Visual(Player player) => player.transform.Find("BIRDUP Bird Visual");
        // The energy as the profile save writes it.
        internal static double Energy(Player player)
        {
            player.Save();
            return double.Parse(player.m_customData["BIRDUP.flightEnergy"], System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
