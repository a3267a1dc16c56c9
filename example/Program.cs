using System;
using ImprovedCrossbows;
using UnityEngine;

// The host's part: BepInEx loads the plugin before the world is built; the player draws a
// crossbow, runs for a moment during the reload, holds block to zoom and fires.
Plugin plugin = new GameObject("BepInEx").AddComponent<Plugin>();
plugin.Config.Bind("Debug", "LogCrossbowState", false).Value = true;
Host.Start();

Player player = Player.m_localPlayer;
player.EquipItem(player.GetInventory().GetAllItems()[0]);
Run(0.5f, Vector3.zero, false, false);
Run(0.5f, Vector3.forward, false, true);
Run(2.5f, Vector3.zero, false, false);
Run(2.5f, Vector3.zero, true, false);
player.SetControls(Vector3.zero, true, true, true, false, false, false);

Vector3 bolt = UnityEngine.Object.FindObjectsOfType<Projectile>()[0].m_vel.normalized;
Console.WriteLine($"Field of view {Utils.GetMainCamera().fieldOfView}, bolt direction {bolt}");

static void Run(float seconds, Vector3 move, bool block, bool run)
{
    Player.m_localPlayer.SetControls(move, false, block, block, false, run, false);
    for (float t = 0f; t < seconds; t += 1f / 60f)
    {
        Host.Frame(1f / 60f);
    }
}
