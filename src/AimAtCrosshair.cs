/*
 * Turns the local player's crossbow bolts from the game's camera-parallel aim toward the point
 * under the crosshair. A Harmony postfix on Attack.GetProjectileSpawnPoint asks TryGetCorrectedDir
 * for a new direction. That method casts a ray from the main camera through FindCrosshairTarget
 * and rejects any result more than 15 degrees off the game's direction. The postfix then adds the
 * attack's launch angle back onto the corrected direction. TryGetCrosshairTarget and RayMask are
 * also used by the impact marker, and the mask is cached after its first nonzero result.
 */
using HarmonyLib;
using UnityEngine;

namespace ImprovedCrossbows
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
    internal static class AimAtCrosshair
    {
        /// <summary>
        /// Both the crosshair ray's length and the fallback distance when it hits nothing, so
        /// aiming at open sky targets a point 500 units along the camera's forward.
        /// </summary>
        private const float MaxAimDistance = 500f;

        private const float MaxCorrectionDegrees = 15f;

        /// <summary>
        /// Reused buffer for RaycastNonAlloc, so at most 32 hits along the ray are ever considered.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        /// <summary>
        /// Zero means not computed yet; RayMask fills it on first read.
        /// </summary>
        private static int rayMask;

        // Runs after Attack.GetProjectileSpawnPoint and replaces its aim direction.
        private static void Postfix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon,
            Vector3 spawnPoint, ref Vector3 aimDir)
        {
            // Other characters and other weapons keep the game's aim untouched.
            if (___m_character != Player.m_localPlayer || !Plugin.IsCrossbow(___m_weapon))
            {
                return;
            }

            if (!TryGetCorrectedDir(___m_character, spawnPoint, aimDir, out Vector3 corrected))
            {
                return;
            }

            float launchAngle = __instance.m_launchAngle;
            // A negative angle about the axis that is horizontal and perpendicular to the bolt
            // tilts the bolt upward. Example: launchAngle 5 on a level shot raises it 5 degrees
            // above the line to the crosshair point; with launchAngle 0 the corrected direction is
            // used as is.
            aimDir = launchAngle != 0f ? Quaternion.AngleAxis(-launchAngle, Vector3.Cross(Vector3.up, corrected)) * corrected : corrected;
        }

        // The world position under the crosshair.
        internal static bool TryGetCrosshairTarget(Humanoid shooter, Vector3 spawnPoint, out Vector3 target)
        {
            target = default;

            // This fails only without a main camera; otherwise a point always comes back, at worst
            // MaxAimDistance along the view.
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return false;
            }

            target = FindCrosshairTarget(cam.transform, shooter, spawnPoint);
            return true;
        }

        // Three things decide whether the correction applies: the option, the
        // target, and whether the change is small.
        private static bool TryGetCorrectedDir(Humanoid shooter, Vector3 spawnPoint, Vector3 vanillaDir, out Vector3 corrected)
        {
            corrected = vanillaDir;

            if (!Plugin.AimAtCrosshair || !TryGetCrosshairTarget(shooter, spawnPoint, out Vector3 target))
            {
                return false;
            }

            // Measured from the spawn point rather than the camera, so the bolt converges on the
            // crosshair point despite the weapon's offset from the camera.
            Vector3 crosshairDir = (target - spawnPoint).normalized;

            // Too far off the vanilla direction to correct.
            if (Vector3.Angle(vanillaDir, crosshairDir) > MaxCorrectionDegrees)
            {
                // Returning false leaves corrected at the game's direction, and the postfix then
                // leaves aimDir unchanged.
                return false;
            }

            corrected = crosshairDir;
            return true;
        }

        /// <summary>
        /// Also used by ImpactMarker's casts; trigger colliders are excluded separately at each
        /// cast by QueryTriggerInteraction.Ignore.
        /// </summary>
        internal static int RayMask => rayMask != 0 ? rayMask : rayMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

        // The nearest thing the crosshair is over.
        private static Vector3 FindCrosshairTarget(Transform camera, Humanoid shooter, Vector3 spawnPoint)
        {
            Vector3 origin = camera.position;
            Vector3 forward = camera.forward;

            // Hits between the camera and the spawn point are ignored.
            float spawnDistance = Vector3.Dot(spawnPoint - origin, forward);

            // The hits come back in no particular order, hence the loop that keeps the smallest
            // distance.
            int count = Physics.RaycastNonAlloc(origin, forward, Hits, MaxAimDistance, RayMask, QueryTriggerInteraction.Ignore);

            float nearest = MaxAimDistance;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                // Example: spawnDistance 2.5 with hits at 1.0, 8.0 and 14.0, none on the shooter,
                // leaves nearest at 8.0. The 1.0 hit lies before the spawn point, and 14.0 is
                // farther than the best so far.
                if (hit.distance <= spawnDistance || hit.distance >= nearest ||
                    hit.collider.GetComponentInParent<Character>() == shooter)
                {
                    continue;
                }
                nearest = hit.distance;
            }

            // With no accepted hit, nearest stays 500.
            return origin + forward * nearest;
        }
    }
}
