/*
 * Multiplies the attack's recoil pushback by the configured factor just before the game triggers
 * the attack, for the local player's crossbow attacks only.
 */
using HarmonyLib;
using UnityEngine;

namespace ImprovedCrossbows
{
    // Scales the recoil pushback of the local player's crossbow attacks.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class Recoil
    {
        private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (___m_character != Player.m_localPlayer || !Plugin.IsCrossbow(___m_weapon))
            {
                return;
            }

            __instance.m_recoilPushback *= Plugin.RecoilFactor;
        }
    }
}
