/*
 * Base for the plugin tests. One Plugin component is loaded per process with console output
 * captured. Each test instance resets every setting to its default, restarts the host world and
 * drives the local player frame by frame. Helpers set controls, equip items, step time at 60
 * frames per second, read reload progress, drained log lines, crosshair HUD images and the last
 * bolt, and place sphere obstacles. This shared static state is why test parallelization is turned
 * off for the assembly.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImprovedCrossbows.Tests
{
    // The plugin as the host loads it, once per process, and a fresh world for each test with
    // every setting at its default.
    public abstract class World
    {
        internal const string Main = "Improved Crossbows";

        /// <summary>
        /// Each entry holds section, key, default and whether the setting is synced. The
        /// constructor restores these values, and the start test compares the plugin's bindings
        /// with them.
        /// </summary>
        internal static readonly (string Section, string Key, object Default, bool Synced)[] Settings =
        {
            (Main, "PauseReloadWhileRunning", true, true),
            (Main, "KeepLoadedWhenUnequipped", true, true),
            (Main, "AimAtCrosshair", true, true),
            (Main, "ShowImpactMarker", true, true),
            (Main, "PercentRecoil", 50, true),
            (Main, "ZoomWithBlockButton", true, true),
            (Main, "ZoomMagnification", 2f, true),
            (Main, "PercentMoveSpeedWhileZooming", 50, true),
            (Main, "MuffleSoundWhileZooming", true, false),
            (Main, "ShowReloadAroundCrosshair", true, false),
            (Main, "PercentReloadRingOpacity", 25, false),
            (Main, "BigSneakAttackNumbers", true, false),
            ("Debug", "LogCrossbowState", false, false)
        };

        private static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Static initializers run in textual order, so Output exists before Load redirects the
        /// console to it.
        /// </summary>
        internal static readonly Plugin Plugin = Load();

        protected readonly Player player;

        protected World()
        {
            foreach (var setting in Settings)
            {
                // Defaults are restored before the host starts, so no value set by an earlier test
                // carries over.
                Plugin.Config[setting.Section, setting.Key].BoxedValue = setting.Default;
            }
            Host.Start();
            player = Player.m_localPlayer;
            // The controller's input starts empty, and the plugin's zoom and ring from an earlier
            // world wind down.
            Input();
            Run(1f);
            // Clearing here leaves Log with only the lines from the test itself.
            Output.GetStringBuilder().Clear();
        }

        private static Plugin Load()
        {
            Console.SetOut(Output);
            return new GameObject("BepInEx").AddComponent<Plugin>();
        }

        protected static object Set(string key, object value, string section = Main)
        {
            Plugin.Config[section, key].BoxedValue = value;
            return Plugin.Config[section, key].BoxedValue;
        }

        protected static void Run(float seconds)
        {
            // Steps round(seconds x 60) frames of 1/60 s each. For example, 0.5 s is 30 frames,
            // 1/60 s is one, 0.15 s is nine, and 0 runs none.
            for (int frame = 0; frame < Math.Round(seconds * 60f); frame++)
            {
                Host.Frame(1f / 60f);
            }
        }

        /// <summary>
        /// With no arguments every control is released. The block flag fills two of SetControls'
        /// arguments.
        /// </summary>
        protected void Input(Vector3 move = default, bool attack = false, bool block = false, bool jump = false, bool run = false)
            => player.SetControls(move, attack, block, block, jump, run, false);

        /// <summary>
        /// Returns null when no inventory item has that shared name.
        /// </summary>
        protected ItemDrop.ItemData Item(string name) => player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == name);

        protected ItemDrop.ItemData Draw(string name = "Crossbow", float loadSeconds = 0f)
        {
            player.EquipItem(Item(name));
            Run(loadSeconds);
            return Item(name);
        }

        // The first queued action's progress, or -1 with nothing queued.
        protected float Reload()
        {
            player.GetActionProgress(out string _, out float progress, out Player.MinorActionData data);
            // Null action data means nothing is queued, hence -1.
            return data != null ? progress : -1f;
        }

        protected static string[] Log()
        {
            // Clearing after each read makes the next call return only newer lines.
            string[] lines = Output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Output.GetStringBuilder().Clear();
            return lines;
        }

        protected static Image HudImage(string name)
            => Utils.FindChild(Hud.instance.m_crosshair.transform, name, Utils.IterativeSearchType.DepthFirst)?.GetComponent<Image>();

        protected static float Fov => Utils.GetMainCamera().fieldOfView;

        protected static Vector3 LastBolt()
        {
            Projectile[] bolts = UnityEngine.Object.FindObjectsOfType<Projectile>();
            // Takes the velocity direction of the last array element. With no projectile the index
            // is -1 and the call throws.
            return bolts[bolts.Length - 1].m_vel.normalized;
        }

        protected static Transform Obstacle(Vector3 position, float radius)
        {
            // The sphere goes on the static_solid layer. The aim and marker tests expect the
            // crosshair point and the bolt's path to stop at it.
            var obstacle = new GameObject("Obstacle", typeof(SphereCollider)) { layer = LayerMask.NameToLayer("static_solid") };
            obstacle.GetComponent<SphereCollider>().radius = radius;
            obstacle.transform.position = position;
            return obstacle.transform;
        }
    }
}
