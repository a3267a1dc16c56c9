/*
 * Checks where fired bolts fly and how hard the shooter is pushed back, using spheres as targets
 * under the crosshair. Shoot equips a weapon, lets it load for 2.1 s of frames and then sets and
 * clears the attack control. LastBolt then reads the direction of a projectile. Direction checks
 * allow 0.05 degrees, so small numeric drift passes but any real turn of the bolt fails.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ImprovedCrossbows.Tests
{
    public class AimTests : World
    {
        // The hand joint (0.3, 1.4, 0.2) and the crossbow's attack range 0.5 ahead of it.
        private static readonly Vector3 SpawnPoint = new Vector3(0.3f, 1.4f, 0.7f);
        // The camera at (0, 2, -3) looks ahead at the near side of the target.
        private static readonly Vector3 UnderCrosshair = new Vector3(0f, 2f, 19f);

        /// <summary>
        /// Loading takes 2.1 s, the same time the reload tests use for a crossbow that counts as
        /// loaded.
        /// </summary>
        private void Shoot(string weapon = "Crossbow")
        {
            Draw(weapon, 2.1f);
            Input(attack: true);
            Input();
        }

        [Fact]
        public void BoltFliesFromItsSpawnPointToThePointUnderTheCrosshair()
        {
            Obstacle(new Vector3(0f, 2f, 20f), 1f);
            Shoot();
            // The expected direction from the spawn point is (-0.3, 0.6, 18.3), about 2.1 degrees
            // from forward. The 0.05 degree bound therefore tells a turned bolt from a straight
            // one.
            Assert.True(Vector3.Angle(UnderCrosshair - SpawnPoint, LastBolt()) < 0.05f);
        }

        [Fact]
        public void AimKeepsTheGamesDirectionWhenOffTooFarABowOrAnotherShooterAndKeepsTheLaunchAngle()
        {
            Obstacle(new Vector3(0f, 2f, 20f), 1f);
            Set("AimAtCrosshair", false);
            Shoot();
            // With the setting off, the bolt stays along +z.
            Assert.True(Vector3.Angle(Vector3.forward, LastBolt()) < 0.05f);

            Set("AimAtCrosshair", true);
            // A bow keeps its plain direction even with the setting back on.
            Shoot("Bow");
            Assert.True(Vector3.Angle(Vector3.forward, LastBolt()) < 0.05f);

            // A second shooter that is not the local player starts the crossbow attack directly,
            // and its bolt is not turned either.
            var other = new GameObject("Other").AddComponent<Humanoid>();
            other.m_visual = new GameObject("Visual");
            other.m_ammoItem = Item("Bolts");
            Attack attack = Item("Crossbow").m_shared.m_attack.Clone();
            Assert.True(attack.Start(other, Item("Crossbow")));
            attack.OnAttackTrigger();
            Assert.True(Vector3.Angle(Vector3.forward, LastBolt()) < 0.05f);

            // A 5 degree launch angle must survive the turn. The bolt lies 5 degrees from the
            // crosshair line and, by the y check, above it.
            Item("Crossbow").m_shared.m_attack.m_launchAngle = 5f;
            Shoot();
            Assert.Equal(5f, Vector3.Angle(UnderCrosshair - SpawnPoint, LastBolt()), 0.05f);
            Assert.True(LastBolt().y > (UnderCrosshair - SpawnPoint).normalized.y);

            // The launch angle goes back to 0 so the next bolt can be compared with straight
            // forward.
            Item("Crossbow").m_shared.m_attack.m_launchAngle = 0f;
            // This sphere's near side, at about z 1.3, becomes the point under the crosshair. From
            // the spawn point that is (-0.3, 0.6, 0.6), about 48 degrees from forward, so the bolt
            // keeps the forward direction.
            Obstacle(new Vector3(0f, 2f, 1.5f), 0.2f);
            Shoot();
            Assert.True(Vector3.Angle(Vector3.forward, LastBolt()) < 0.05f);
        }

        [Fact]
        public void ZoomingMarksAnObstacleInTheBoltsPathWithARedX()
        {
            Obstacle(new Vector3(0f, 2f, 20f), 1f);
            Vector3 flight = (UnderCrosshair - SpawnPoint).normalized;
            Transform wall = Obstacle(SpawnPoint + flight * 6f, 0.2f);
            Draw(loadSeconds: 2.1f);
            // Zooming is the block control held for 0.5 s with a loaded crossbow.
            Input(block: true);
            Run(0.5f);

            Image marker = HudImage("ImprovedCrossbows_ImpactMarker");
            Assert.True(marker.gameObject.activeSelf);
            Assert.True(marker.color.r > 0.9f && marker.color.g < 0.5f);
            // The line runs through the sphere's centre, so it first meets the surface one radius,
            // 0.2 m, short of the centre. The marker's anchored position is compared with that
            // point's screen offset from (960, 540), which the test takes as the screen centre.
            Vector3 screen = Utils.GetMainCamera().WorldToScreenPoint(wall.position - flight * 0.2f);
            Assert.True(Vector2.Distance(new Vector2(screen.x - 960f, screen.y - 540f), ((RectTransform)marker.transform).anchoredPosition) < 1f);
        }

        [Fact]
        public void MarkerHidesWithoutANearObstacleOrZoomOrWithTheSettingOff()
        {
            Obstacle(new Vector3(0f, 2f, 60f), 1f);
            Vector3 flight = (new Vector3(0f, 2f, 59f) - SpawnPoint).normalized;
            Transform wall = Obstacle(SpawnPoint + flight * 31f, 0.2f);
            Draw(loadSeconds: 2.1f);
            Input(block: true);
            Run(0.5f);
            // At 31 m along the line the wall is too far for a marker, and the marker object is
            // not even created. At 6 m it appears within one frame.
            Assert.Null(HudImage("ImprovedCrossbows_ImpactMarker"));

            wall.position = SpawnPoint + flight * 6f;
            Run(1f / 60f);
            Image marker = HudImage("ImprovedCrossbows_ImpactMarker");
            Assert.True(marker.gameObject.activeSelf);

            // Releasing block ends the zoom and hides the marker.
            Input();
            Run(1f / 60f);
            Assert.False(marker.gameObject.activeSelf);

            Input(block: true);
            Set("ShowImpactMarker", false);
            Run(0.1f);
            Assert.False(marker.gameObject.activeSelf);

            Set("ShowImpactMarker", true);
            // Without the wall the line reaches only the sphere about 59 m out, so the marker
            // stays hidden.
            Object.Destroy(wall.gameObject);
            Run(0.1f);
            Assert.False(marker.gameObject.activeSelf);
        }

        [Fact]
        public void CrossbowRecoilIsScaledFromTheWeaponsOwnPushbackEachShot()
        {
            Shoot();
            // At the default 50 percent the push is 10. A second shot gives 10 again, so the
            // percentage is applied to the weapon's own push each time, not to an already scaled
            // value.
            Assert.Equal(10f, player.m_pushForce.magnitude, 0.01f);
            Shoot();
            Assert.Equal(10f, player.m_pushForce.magnitude, 0.01f);
        }

        [Fact]
        public void NoRecoilAtZeroPercentAndABowsPushbackIsKept()
        {
            Set("PercentRecoil", 0);
            Shoot();
            Assert.Equal(0f, player.m_pushForce.magnitude);

            // A bow's push of 10 is left as is, even at 0 percent.
            Shoot("Bow");
            Assert.Equal(10f, player.m_pushForce.magnitude, 0.01f);
        }
    }
}
