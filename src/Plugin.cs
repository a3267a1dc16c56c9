/*
 * Entry point of the mod. It registers with BepInEx and declares through Jotunn that every client
 * needs the mod at a matching minor version and that admin-only settings are enforced. It binds
 * all settings and applies every Harmony patch in the assembly. Other classes read settings
 * through the static properties here, which return the live ConfigEntry values, so edits take
 * effect at the next read. It also turns percentages into factors and offers shared tests for
 * crossbows and paused reloads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ImprovedCrossbows
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony ID and the prefix of the loaded marker key in item custom data, so
        /// changing it would leave existing markers unmatched.
        /// </summary>
        public const string PluginGuid = "Zenverel.ImprovedCrossbows";
        public const string PluginName = "ImprovedCrossbows";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// The debug toggle is bound under its own section instead.
        /// </summary>
        private const string MainSection = "Improved Crossbows";

        /// <summary>
        /// Assigned at the start of Awake; null before that.
        /// </summary>
        internal static ManualLogSource Log;

        private static ConfigEntry<bool> pauseReloadWhileRunning;
        private static ConfigEntry<bool> keepLoadedWhenUnequipped;
        private static ConfigEntry<bool> aimAtCrosshair;
        private static ConfigEntry<bool> showImpactMarker;
        private static ConfigEntry<int> recoilPercent;
        private static ConfigEntry<bool> zoomWithBlockButton;
        private static ConfigEntry<float> zoomMagnification;
        private static ConfigEntry<int> zoomMoveSpeedPercent;
        private static ConfigEntry<bool> showReloadAroundCrosshair;
        private static ConfigEntry<int> reloadRingOpacityPercent;
        private static ConfigEntry<bool> bigSneakAttackNumbers;
        private static ConfigEntry<bool> muffleSoundWhileZooming;
        private static ConfigEntry<bool> debugLogging;

        internal static bool PauseReloadWhileRunning => pauseReloadWhileRunning.Value;
        internal static bool KeepLoadedWhenUnequipped => keepLoadedWhenUnequipped.Value;
        internal static bool AimAtCrosshair => aimAtCrosshair.Value;
        internal static bool ShowImpactMarker => showImpactMarker.Value;
        /// <summary>
        /// Example: PercentRecoil 50 gives 0.5, halving the pushback in Recoil, and 0 removes it.
        /// </summary>
        internal static float RecoilFactor => recoilPercent.Value / 100f;
        internal static bool ZoomWithBlockButton => zoomWithBlockButton.Value;
        internal static float ZoomMagnification => zoomMagnification.Value;
        /// <summary>
        /// The 10–100 setting maps to a factor of 0.1–1.0.
        /// </summary>
        internal static float MoveSpeedFactorWhileZooming => zoomMoveSpeedPercent.Value / 100f;
        internal static bool ShowReloadAroundCrosshair => showReloadAroundCrosshair.Value;
        /// <summary>
        /// Example: the default 25 gives 0.25.
        /// </summary>
        internal static float ReloadRingOpacity => reloadRingOpacityPercent.Value / 100f;
        internal static bool BigSneakAttackNumbers => bigSneakAttackNumbers.Value;
        internal static bool MuffleSoundWhileZooming => muffleSoundWhileZooming.Value;
        internal static bool DebugLogging => debugLogging.Value;

        // Player.m_actionQueuePause, how long actions wait before starting.
        private static readonly AccessTools.FieldRef<Player, float> ActionQueuePause =
            AccessTools.FieldRefAccess<Player, float>("m_actionQueuePause");

        /// <summary>
        /// ReloadPauseClearActionQueue raises this timer to at least 0.2 s when it keeps a reload,
        /// so the reload counts as paused until the timer runs out.
        /// </summary>
        internal static bool IsReloadPaused(Player player) => ActionQueuePause(player) > 0f;

        private void Awake()
        {
            // Assigned first so that anything running later can log.
            Log = Logger;

            // The last argument to Synced and Local is the display order, running from 12 down to
            // 1 in declaration order.
            pauseReloadWhileRunning = Config.Bind(MainSection, "PauseReloadWhileRunning", true,
                Synced("Running pauses a crossbow reload instead of cancelling it. Jumping and dodging still cancel it. Vanilla: cancels.", null, 12));
            keepLoadedWhenUnequipped = Config.Bind(MainSection, "KeepLoadedWhenUnequipped", true,
                Synced("The last crossbow you put away stays loaded. Vanilla: unloads.", null, 11));
            aimAtCrosshair = Config.Bind(MainSection, "AimAtCrosshair", true,
                Synced("Bolts fly toward your crosshair. Vanilla: parallel to it, so they land low.", null, 10));
            showImpactMarker = Config.Bind(MainSection, "ShowImpactMarker", true,
                Synced("While zoomed, a red X marks an obstacle within 30 m that would block your shot. Vanilla: none.", null, 9));
            // AcceptableValueRange makes BepInEx clamp out-of-range values into 0–100.
            recoilPercent = Config.Bind(MainSection, "PercentRecoil", 50,
                Synced("Crossbow recoil as a percentage of vanilla. Vanilla: 100%.", new AcceptableValueRange<int>(0, 100), 8));
            zoomWithBlockButton = Config.Bind(MainSection, "ZoomWithBlockButton", true,
                Synced("Holding Block with a crossbow zooms in instead of blocking. Vanilla: blocks.", null, 7));
            // Only the listed magnifications are accepted.
            zoomMagnification = Config.Bind(MainSection, "ZoomMagnification", 2f,
                Synced("Zoom strength. Higher Crossbows skill zooms in faster. Vanilla: no zoom.", new AcceptableValueList<float>(1.5f, 2f, 2.5f, 3f, 4f), 6));
            zoomMoveSpeedPercent = Config.Bind(MainSection, "PercentMoveSpeedWhileZooming", 50,
                Synced("Jogging and running speed while zooming, as a percentage of normal. Vanilla: 100% (as it has no zoom).", new AcceptableValueRange<int>(10, 100), 5));
            muffleSoundWhileZooming = Config.Bind(MainSection, "MuffleSoundWhileZooming", true,
                Local("Sounds get slightly muffled while zooming. Local, not synced. Vanilla: no muffle (as it has no zoom : D).", null, 4));
            showReloadAroundCrosshair = Config.Bind(MainSection, "ShowReloadAroundCrosshair", true,
                Local("Reload progress shows as a ring around the crosshair. Local, not synced. Vanilla: bar at the bottom.", null, 3));
            reloadRingOpacityPercent = Config.Bind(MainSection, "PercentReloadRingOpacity", 25,
                Local("Opacity of the reload ring and its yellow flash. 100 = solid, lower = more see-through. Local, not synced. Vanilla: no ring.", new AcceptableValueRange<int>(10, 100), 2));
            bigSneakAttackNumbers = Config.Bind(MainSection, "BigSneakAttackNumbers", true,
                Local("Your sneak attacks show you a big orange damage number with the multiplier. Local, not synced. Vanilla: normal number.", null, 1));
            // A plain description string carries no admin-only flag and no order.
            debugLogging = Config.Bind("Debug", "LogCrossbowState", false,
                "Log your crossbow's loaded, reload and zoom state when it changes. Local, not synced.");

            // Patches are applied only after every entry is bound, because they read the
            // properties above, which dereference these entries.
            new Harmony(PluginGuid).PatchAll();
        }

        private void Update()
        {
            // When the toggle is off, DebugStatus does no work at all.
            if (debugLogging.Value)
            {
                DebugStatus.Update();
            }
        }

        /// <summary>
        /// Admin-only entries are the ones Jotunn synchronizes from the server.
        /// </summary>
        private static ConfigDescription Synced(string description, AcceptableValueBase range, int order)
            => new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order });

        /// <summary>
        /// Without IsAdminOnly, each player sets these entries for themselves.
        /// </summary>
        private static ConfigDescription Local(string description, AcceptableValueBase range, int order)
            => new ConfigDescription(description, range, new ConfigurationManagerAttributes { Order = order });

        /// <summary>
        /// Any item with the Crossbows skill type counts; null never does.
        /// </summary>
        internal static bool IsCrossbow(ItemDrop.ItemData item)
            => item != null && item.m_shared.m_skillType == Skills.SkillType.Crossbows;
    }
}
