/*
 * Checks that holding block with a loaded crossbow narrows the camera view instead of blocking,
 * slows movement and muffles sound until the shot or release. Each test drives the World harness:
 * Draw readies a weapon, Input sets held controls, Run advances time, and the assertions read
 * camera, player and filter state.
 */
using UnityEngine;
using Xunit;

namespace ImprovedCrossbows.Tests
{
    public class ZoomTests : World
    {
        /// <summary>
        /// Fetched on each access, so every assertion sees the filter's current state and cutoff.
        /// </summary>
        private AudioLowPassFilter Muffle => GameCamera.instance.GetComponent<AudioLowPassFilter>();

        [Fact]
        public void BlockWithLoadedCrossbowZoomsInsteadOfBlocking()
        {
            player.m_skillFactors[Skills.SkillType.Crossbows] = 0.5f;
            Draw(loadSeconds: 2.1f);
            SkinnedMeshRenderer body = player.GetVisual().GetComponent<SkinnedMeshRenderer>();
            Input(block: true);
            // Half a second in, the view is halfway from 65 to 32.5 degrees, at 48.75, and no
            // block is raised.
            Run(0.5f);
            Assert.False(player.IsBlocking());
            Assert.Equal(48.75f, Fov, 0.1f);
            Run(0.55f);
            // After 1.05 seconds the zoom has settled at half the default 65, and the sky camera
            // matches it.
            Assert.Equal(32.5f, Fov, 3);
            Assert.Equal(32.5f, GameCamera.instance.m_skyCamera.fieldOfView, 3);
            Assert.True(body.updateWhenOffscreen);

            Input();
            // Releasing block eases back: 0.15 seconds reaches the 48.75 midpoint and 0.35 seconds
            // the full 65.
            Run(0.15f);
            Assert.Equal(48.75f, Fov, 0.1f);
            Run(0.2f);
            Assert.Equal(65f, Fov);
            Assert.False(body.updateWhenOffscreen);
        }

        [Fact]
        public void ZoomingSlowsJoggingAndRunningUntilItEnds()
        {
            Draw(loadSeconds: 2.1f);
            Input(Vector3.forward, block: true);
            Run(1f / 60f);
            Vector3 start = player.transform.position;
            Run(0.5f);
            // One unit in half a second is 2 units per second while jogging zoomed.
            Assert.Equal(1f, (player.transform.position - start).magnitude, 3);

            Input(Vector3.forward, block: true, run: true);
            start = player.transform.position;
            Run(0.5f);
            // Running while zoomed covers 1.75 units, or 3.5 per second.
            Assert.Equal(1.75f, (player.transform.position - start).magnitude, 3);

            Input(Vector3.forward);
            Run(1f / 60f);
            start = player.transform.position;
            Run(0.5f);
            // Once block is released, jogging covers 2 units, or 4 per second.
            Assert.Equal(2f, (player.transform.position - start).magnitude, 3);
        }

        [Fact]
        public void ZoomMufflesSoundButNotTheShot()
        {
            Draw(loadSeconds: 2.1f);
            Input(block: true);
            Run(1f);
            Assert.True(Muffle.enabled);
            // After one second the cutoff is still falling toward 8000, which it reaches by 2.1
            // seconds.
            Assert.InRange(Muffle.cutoffFrequency, 8100f, 21000f);
            Run(1.1f);
            Assert.Equal(8000f, Muffle.cutoffFrequency, 0);

            Input(attack: true, block: true);
            // Firing turns the filter off within one frame, and the view is back at 65 within 0.1
            // seconds more.
            Run(1f / 60f);
            Assert.False(Muffle.enabled);
            Assert.True(Fov < 65f);
            Run(0.1f);
            Assert.Equal(65f, Fov);
            Assert.False(Muffle.enabled);
        }

        [Fact]
        public void NoZoomWithoutALoadedCrossbowOrWithTheSettingOff()
        {
            Draw();
            Input(block: true);
            Run(0.5f);
            Assert.Equal(65f, Fov);

            Draw("Bow");
            Input(block: true);
            Run(0.5f);
            Assert.True(player.IsBlocking());
            Assert.Equal(65f, Fov);

            Draw(loadSeconds: 2.1f);
            // Jumping while holding block leaves an ordinary block.
            Input(block: true, jump: true);
            Assert.True(player.IsBlocking());

            Set("ZoomWithBlockButton", false);
            Input(block: true);
            Run(0.5f);
            Assert.True(player.IsBlocking());
            Assert.Equal(65f, Fov);

            Set("ZoomWithBlockButton", true);
            // With muffling off, the zoom still narrows the view but the filter stays disabled.
            Set("MuffleSoundWhileZooming", false);
            Input(block: true);
            Run(0.5f);
            Assert.True(Fov < 65f);
            Assert.False(Muffle.enabled);
        }
    }
}
