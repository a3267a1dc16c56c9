using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImprovedCrossbows
{
    // Marks when the local player's run check is in progress, so the action
    // queue clear it triggers can keep a crossbow reload.
    [HarmonyPatch(typeof(Player), nameof(Player.CheckRun))]
    internal static class ReloadPause
    {
        internal static bool InCheckRun;

        internal static void Prefix(Player __instance)
        {
            // Set per call so a stale flag from another player's run check never carries over.
            InCheckRun = __instance == Player.m_localPlayer && Plugin.PauseReloadWhileRunning;
        }

        /// <summary>
        /// The finalizer resets the flag even if the run check throws, so later queue clears are
        /// never mistaken for run-check ones.
        /// </summary>
        private static void Finalizer()
        {
            InCheckRun = false;
        }
    }

    // While running, a queued crossbow reload is kept and paused instead of
    // being cleared.
    [HarmonyPatch(typeof(Player), nameof(Player.ClearActionQueue))]
    internal static class ReloadPauseClearActionQueue
    {
        private const float ResumeDelaySeconds = 0.2f;

        // A false return skips the clear.
        private static bool Prefix(List<Player.MinorActionData> ___m_actionQueue, ref float ___m_actionQueuePause)
        {
            if (!ReloadPause.InCheckRun)
            {
                return true;
            }

            Player.MinorActionData reload = ___m_actionQueue.Find(a =>
                a.m_type == Player.MinorActionData.ActionType.Reload);

            if (reload == null || !Plugin.IsCrossbow(reload.m_item))
            {
                return true;
            }

            // Everything else queued is dropped as vanilla would, leaving only the crossbow
            // reload.
            ___m_actionQueue.Clear();
            ___m_actionQueue.Add(reload);
            // The pause is at least 0.2 s, so the reload resumes shortly after running stops; a
            // longer existing pause is kept.
            ___m_actionQueuePause = Mathf.Max(___m_actionQueuePause, ResumeDelaySeconds);
            return false;
        }
    }
}
