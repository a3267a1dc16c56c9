using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImprovedCrossbows
{
    // When the local player puts away the loaded crossbow, it is marked so that
    // it can be loaded again the next time it is drawn.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class LoadedStateSave
    {
        /// <summary>
        /// The key lives in the item's custom data, so the marker is saved and travels with the
        /// item.
        /// </summary>
        internal const string LoadedKey = Plugin.PluginGuid + ".Loaded";

        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!Plugin.KeepLoadedWhenUnequipped || !Plugin.IsCrossbow(item))
            {
                return;
            }

            // Only the local player's state matters.
            if (!(__instance is Player player) || player != Player.m_localPlayer)
            {
                return;
            }

            // Only the crossbow that is actually loaded is marked; unequipping any other crossbow
            // leaves the existing marker.
            if (LoadedStateRestore.WeaponLoaded(player) != item)
            {
                return;
            }

            // Keep exactly one copy, on the crossbow being unequipped.
            foreach (ItemDrop.ItemData stored in player.GetInventory().GetAllItems())
            {
                // Stale markers on other items in the inventory are cleared so at most one
                // crossbow carries it.
                stored.m_customData.Remove(LoadedKey);
            }

            item.m_customData[LoadedKey] = "1";
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateWeaponLoading))]
    internal static class LoadedStateRestore
    {
        internal static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> WeaponLoaded =
            AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");

        private static readonly System.Action<Player, ItemDrop.ItemData> SetWeaponLoaded =
            AccessTools.MethodDelegate<System.Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "SetWeaponLoaded"));

        private static void Prefix(Player __instance, ItemDrop.ItemData weapon)
        {
            // Skipped when nothing is held or the held weapon is already the loaded one, so an
            // already loaded weapon is not touched again.
            if (weapon == null || weapon == WeaponLoaded(__instance))
            {
                return;
            }

            // Consume the marker whether or not we act on it, so it never
            // lingers on a crossbow and cannot load one we are not holding.
            // This also releases it when the toggle is switched off.
            if (!weapon.m_customData.Remove(LoadedStateSave.LoadedKey))
            {
                return;
            }

            if (!Plugin.KeepLoadedWhenUnequipped || __instance != Player.m_localPlayer)
            {
                return;
            }

            SetWeaponLoaded(__instance, weapon);
            if (Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo($"Restored loaded state of {weapon.m_shared.m_name}");
            }
        }
    }
}
