// The host's part: starts a game session as the game would, loads BIRDUP as BepInEx would, then
// plays one session as a player would and prints what the plugin's code did.
using System;
using BepInEx.Bootstrap;
using BIRDUP;
using TMPro;
using UnityEngine;

// Binding path in the input system's "<Device>/control" form; the same string is rebound to the
// action and then pressed, so changing it here changes both.
const string toggleKey = "<Keyboard>/b";
var player = Game.StartSession();
// Load order matters: Chainloader.Load refuses a type whose hard dependencies are not yet in
// PluginInfos, so a dependency has to be loaded before the plugin that needs it.
Chainloader.Load(typeof(Jotunn.Main));
Chainloader.Load(typeof(Plugin));
Loop.Frame();

ZInput.instance.GetButtonDef(BirdBindings.ActionName).Rebind(toggleKey);
Console.WriteLine($"Bound {BirdBindings.ActionName} to {toggleKey}; pressing it.");
Press(toggleKey);
var visual = player.transform.Find("BIRDUP Bird Visual");
Console.WriteLine($"Bird form: {Plugin.Instance.Birds.IsBird(player)}; bird model shown: {visual && visual.gameObject.activeInHierarchy}; " +
    $"player hidden: {player.transform.Find("Visual").GetComponent<Renderer>().forceRenderingOff}");

Console.WriteLine("Jump.");
Press("<Keyboard>/space");
Fly(new Vector3(0, .6f, .8f), 3, "looking up");
Fly(Vector3.forward, 2, "looking level");

float health = player.m_health;
Console.WriteLine("Crouch.");
Press("<Keyboard>/leftCtrl");
// Waits at most 1000 frames, 20 s at the default 0.02 s step, so the run still ends if the player
// never lands; Run(.5f) then adds 25 more frames.
for (int frame = 0; frame < 1000 && !player.IsOnGround(); frame++) Loop.Frame();
Loop.Run(.5f);
Console.WriteLine($"Landed: altitude {player.transform.position.y:0.00} m; health {health} -> {player.m_health}");

Console.WriteLine($"Pressing {toggleKey} again.");
Press(toggleKey);
var capsule = player.GetCollider();
Console.WriteLine($"Bird form: {Plugin.Instance.Birds.IsBird(player)}; capsule radius {capsule.radius}, height {capsule.height}; " +
    $"renderers hidden: {player.transform.Find("Visual").GetComponent<Renderer>().forceRenderingOff}; bird model gone: {!player.transform.Find("BIRDUP Bird Visual")}");

// Key down and key up fall on separate frames, so one frame sees the key held and the next sees it
// released.
static void Press(string key)
{
    ZInput.SetKey(key, true); Loop.Frame();
    ZInput.SetKey(key, false); Loop.Frame();
}

void Fly(Vector3 look, int seconds, string how)
{
    // (0, .6, .8) already has length 1 because .36 + .64 = 1, so normalizing only matters for
    // other directions.
    player.m_lookDir = look.normalized;
    for (int second = 1; second <= seconds; second++)
    {
        Loop.Run(1f);
        var bar = Hud.instance.m_staminaBar2Root.parent.Find("BIRDUP Flight Energy");
        Console.WriteLine($"  {how}, {second} s: altitude {player.transform.position.y:0.00} m, speed {player.GetVelocity().magnitude:0.00} m/s, " +
            $"flight energy {((RectTransform)bar.Find("Track").Find("Energy")).sizeDelta.x / 2:0.0}, HUD \"{bar.Find("Label").GetComponent<TMP_Text>().text}\"");
    }
}
