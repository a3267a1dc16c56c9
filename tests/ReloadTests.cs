/*
 * Checks how the crossbow reload reacts to running, jumping, unequipping and redrawing, and checks
 * the debug log of its state. Reload() gives the progress of the first queued action. A value of
 * -1 means no reload is queued, and a value near 0 means one has just restarted.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ImprovedCrossbows.Tests
{
    public class ReloadTests : World
    {
        [Fact]
        public void RunningPausesTheReloadWhichGoesOnShortlyAfter()
        {
            Draw(loadSeconds: 0.5f);
            Input(Vector3.forward, run: true);
            Run(1f / 60f);
            float before = Reload();
            Run(1f);
            Assert.Equal(before, Reload());

            Input();
            // After running stops, the progress holds for at least 0.15 s (9 frames) and has moved
            // by 0.3 s.
            Run(0.15f);
            Assert.Equal(before, Reload());
            Run(0.15f);
            Assert.True(Reload() > before);
            Run(2f);
            Assert.True(player.IsWeaponLoaded());
        }

        [Fact]
        public void JumpOrRunningWithTheSettingOffCancelsTheReload()
        {
            Draw(loadSeconds: 0.5f);
            // A jump restarts the reload from near 0.
            Input(jump: true);
            Run(1f / 60f);
            Assert.True(Reload() < 0.02f);

            Set("PauseReloadWhileRunning", false);
            // The 0.5 s lets the reload progress before running again. With pausing off, running
            // clears the queue (-1), and stopping starts a fresh reload.
            Run(0.5f);
            Input(Vector3.forward, run: true);
            Run(0.5f);
            Assert.Equal(-1f, Reload());
            Input();
            Run(1f / 60f);
            Assert.True(Reload() < 0.02f);
            Assert.False(player.IsWeaponLoaded());
        }

        [Fact]
        public void LoadedCrossbowPutAwayIsLoadedWhenDrawnAgain()
        {
            ItemDrop.ItemData crossbow = Draw(loadSeconds: 2.1f);
            player.UnequipItem(crossbow);
            Run(0.1f);
            // A single frame after redrawing is enough, so the load was kept and not redone.
            Draw(loadSeconds: 1f / 60f);
            Assert.True(player.IsWeaponLoaded());
            Assert.Equal(-1f, Reload());
        }

        [Fact]
        public void OnlyTheMarkedCrossbowKeepsItsLoadAndOnlyWithTheSettingOn()
        {
            ItemDrop.ItemData crossbow = Draw(loadSeconds: 2.1f);
            // Drawing the heavy crossbow over the loaded one starts its own reload. Only the first
            // crossbow carries custom data, the mark of its kept load.
            ItemDrop.ItemData heavy = Draw("Heavy crossbow", 1f / 60f);
            Assert.False(player.IsWeaponLoaded());
            Assert.True(Reload() >= 0f);
            Assert.Single(player.GetInventory().GetAllItems(), i => i.m_customData.Count > 0);
            Assert.NotEmpty(crossbow.m_customData);

            // With the setting off, redrawing the crossbow reloads from scratch, and the custom
            // data of both items is cleared.
            Set("KeepLoadedWhenUnequipped", false);
            Draw(loadSeconds: 1f / 60f);
            Assert.False(player.IsWeaponLoaded());
            Assert.True(Reload() >= 0f);
            Assert.Empty(crossbow.m_customData);
            Assert.Empty(heavy.m_customData);
        }

        [Fact]
        public void DebugLogTellsEachChangeOfTheHeldCrossbowOnce()
        {
            Set("LogCrossbowState", true, "Debug");
            Draw(loadSeconds: 0.5f);
            Input(Vector3.forward, run: true);
            Run(0.5f);
            Input();
            Run(3f);
            player.UnequipItem(player.GetCurrentWeapon());
            Draw("Bow", 0.5f);

            // Only lines for the item named Crossbow are kept, so the bow drawn last adds none.
            // Four states appear: started, paused while running, resumed and loaded. The paused
            // and resumed percentages have two digits, from 10 to 99.
            string[] states = Log().Where(l => l.StartsWith("[Info   :ImprovedCrossbows] Crossbow Crossbow: ")).ToArray();
            Assert.Equal(4, states.Length);
            Assert.EndsWith("loaded False, reload running at 0%, zoom out", states[0]);
            Assert.Matches("loaded False, reload paused at [1-9][0-9]%, zoom out$", states[1]);
            Assert.Matches("loaded False, reload running at [1-9][0-9]%, zoom out$", states[2]);
            Assert.EndsWith("loaded True, reload none, zoom out", states[3]);
        }
    }
}
