namespace ImprovedCrossbows
{
    // Logs whether the crossbow is loaded, whether the reload is paused or
    // running, and where the zoom is. On change only, so it stays quiet during
    // normal play.
    internal static class DebugStatus
    {
        /// <summary>
        /// Null means no crossbow was held last frame, so the next one drawn is always logged.
        /// </summary>
        private static string lastKey;

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData crossbow = player != null ? player.GetCurrentWeapon() : null;
            if (!Plugin.IsCrossbow(crossbow))
            {
                lastKey = null;
                return;
            }

            player.GetActionProgress(out string _, out float progress, out Player.MinorActionData data);

            bool reloading = data != null && data.m_type == Player.MinorActionData.ActionType.Reload;
            string reload = !reloading ? "none" : Plugin.IsReloadPaused(player) ? "paused" : "running";
            string zoom = Zoom.Progress <= 0f ? "out" : Zoom.Progress >= 1f ? "full" : Zoom.IsZoomingIn ? "zooming in" : "zooming out";

            // The key holds only coarse states, not reload progress, so it changes and logs only
            // when a state changes.
            string key = $"{crossbow.m_shared.m_name}|{player.IsWeaponLoaded()}|{reload}|{zoom}";
            if (key == lastKey)
            {
                return;
            }

            lastKey = key;
            string reloadDetail = reloading ? $"{reload} at {progress:0%}" : reload;
            Plugin.Log.LogInfo($"Crossbow {crossbow.m_shared.m_name}: " +
                $"loaded {player.IsWeaponLoaded()}, reload {reloadDetail}, zoom {zoom}");
        }
    }
}
