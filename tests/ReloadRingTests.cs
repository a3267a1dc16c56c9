/*
 * Checks the reload ring drawn as images under the crosshair. Its fill grows while a crossbow
 * reloads, and a yellow flash follows when loading ends. Meanwhile the action bar, stealth bar and
 * hidden indicator are hidden. The second test covers turning the ring off and the ring's opacity.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ImprovedCrossbows.Tests
{
    public class ReloadRingTests : World
    {
        [Fact]
        public void RingFillsAroundTheCrosshairThenFlashesAndHides()
        {
            Draw(loadSeconds: 0.5f);
            Image fill = HudImage("ImprovedCrossbows_ReloadFill");
            float early = fill.fillAmount;
            Run(1f);
            Assert.True(fill.fillAmount > early && early > 0f);
            Assert.True(HudImage("ImprovedCrossbows_ReloadTrack").gameObject.activeSelf);
            Assert.False(HudImage("ImprovedCrossbows_ReloadFlash").gameObject.activeSelf);
            Assert.False(Hud.instance.m_actionBarRoot.activeSelf);
            Assert.False(Hud.instance.m_stealthBar.gameObject.activeSelf);
            Assert.False(Hud.instance.m_hidden.activeSelf);

            // At 2.15 s after drawing, the crossbow is loaded, and 0.2 s later both flash and fill
            // are gone.
            Run(0.65f);
            Assert.True(player.IsWeaponLoaded());
            Image flash = HudImage("ImprovedCrossbows_ReloadFlash");
            Assert.True(flash.gameObject.activeSelf);
            Assert.True(fill.fillAmount > 0.9f);
            Assert.Equal(Color.yellow.g, flash.color.g);
            Run(0.2f);
            Assert.False(flash.gameObject.activeSelf);
            Assert.False(fill.gameObject.activeSelf);
        }

        [Fact]
        public void SettingOffShowsTheBarPausedRingDimsAndOpacityFollowsTheSetting()
        {
            Set("ShowReloadAroundCrosshair", false);
            Draw(loadSeconds: 0.5f);
            Assert.Null(HudImage("ImprovedCrossbows_ReloadFill"));
            Assert.True(Hud.instance.m_actionBarRoot.activeSelf);

            Set("ShowReloadAroundCrosshair", true);
            Run(1f / 60f);
            Image fill = HudImage("ImprovedCrossbows_ReloadFill");
            // Alpha 0.25 is the default 25 percent opacity. Running pauses the reload and dims the
            // ring below 0.2.
            Assert.Equal(0.25f, fill.color.a, 3);
            Input(Vector3.forward, run: true);
            Run(0.1f);
            Assert.True(fill.color.a < 0.2f);

            Set("PercentReloadRingOpacity", 100);
            Input();
            // The 0.3 s covers the short delay before a paused reload resumes, after which the
            // ring shows at full opacity.
            Run(0.3f);
            Assert.Equal(1f, fill.color.a, 3);
        }
    }
}
