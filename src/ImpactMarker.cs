/*
 * Draws a red X on the HUD, while zooming in, over the first collider the bolt would strike
 * between its launch point and the crosshair point. A Harmony postfix on GameCamera.UpdateCamera
 * runs on each camera update. FindObstacle rebuilds the launch position from the weapon's attack
 * settings, gets the crosshair point from AimAtCrosshair, and sweeps the projectile's ray radius
 * along that line. Postfix then projects the hit to the screen and moves a lazily created Image
 * under the HUD crosshair. The marker, its generated sprite and the cached origin joint are static
 * fields reused across frames.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ImprovedCrossbows
{
    // While zooming, raycasts along the bolt's flight toward the crosshair and
    // marks the first obstacle on screen.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
    [HarmonyPriority(Priority.Low)]
    internal static class ImpactMarker
    {
        /// <summary>
        /// Measured from the player's root position, not the launch point; farther hits are dropped
        /// even when the cast reached them.
        /// </summary>
        private const float MaxObstacleDistance = 30f;

        /// <summary>
        /// Reused cast buffer; at most 16 hits are examined.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        private static readonly Color MarkerColor = new Color(1f, 0.3f, 0.25f, 0.9f);
        /// <summary>
        /// Shortens the cast so the surface at the crosshair point itself, which ends the line, is
        /// not reported as an obstacle.
        /// </summary>
        private const float TargetTolerance = 0.5f;
        /// <summary>
        /// Marker width and height in the crosshair canvas's units.
        /// </summary>
        private const float Size = 12f;
        /// <summary>
        /// Side of the generated square texture in pixels.
        /// </summary>
        private const int TextureSize = 64;

        private static Image marker;
        private static Sprite sprite;

        /// <summary>
        /// The joint name and the transform found for it; GetAttackOrigin searches again when the
        /// name changes, the transform is gone, or it no longer sits under the current player.
        /// </summary>
        private static string originJointName;
        private static Transform originJoint;

        /// <summary>
        /// Last frame's visibility, used only so debug logging reports show and hide transitions
        /// once.
        /// </summary>
        private static bool wasShown;

        private static void Postfix(Camera ___m_camera)
        {
            bool shown = false;
            Vector3 screen = default;

            Player player = Player.m_localPlayer;
            if (Plugin.ShowImpactMarker && Zoom.IsZoomingIn && player != null && Hud.instance != null &&
                FindObstacle(player, out RaycastHit obstacle))
            {
                screen = ___m_camera.WorldToScreenPoint(obstacle.point);
                // The z value is depth in front of the camera; a point behind it would map to a
                // mirrored screen position, so z of zero or less counts as not shown.
                shown = screen.z > 0f;

                if (shown && !wasShown && Plugin.DebugLogging)
                {
                    Plugin.Log.LogInfo($"Impact marker: bolt would hit {obstacle.collider.name} at {Vector3.Distance(player.transform.position, obstacle.point):0.0} m");
                }
            }

            if (!shown && wasShown && Plugin.DebugLogging)
            {
                Plugin.Log.LogInfo("Impact marker: hidden");
            }
            wasShown = shown;

            // Unity's null check is also true for a marker destroyed with the HUD, so it is
            // rebuilt then.
            if (marker == null)
            {
                if (!shown)
                {
                    return;
                }
                // Hud.instance is non-null here, because shown can only be true after that check
                // passed above.
                Create(Hud.instance.m_crosshair.transform);
            }

            marker.gameObject.SetActive(shown);
            if (!shown)
            {
                return;
            }

            // Offset from the crosshair centre, so it works wherever the game
            // keeps the crosshair and whatever camera the canvas renders with.
            RectTransform crosshair = (RectTransform)Hud.instance.m_crosshair.transform;
            Canvas canvas = Hud.instance.m_crosshair.canvas;
            // For an overlay canvas the conversion needs a null camera; other render modes need
            // the canvas's camera.
            Camera uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

            // The marker is anchored at the parent's centre, and local is relative to the pivot,
            // so subtracting rect.center makes the offset centre-relative. Example: local (40,
            // -10) in a rect centred at (0, 0) places the marker 40 right of and 10 below the
            // crosshair centre.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(crosshair, screen, uiCamera, out Vector2 local);
            ((RectTransform)marker.transform).anchoredPosition = local - crosshair.rect.center;
        }

        private static bool FindObstacle(Player player, out RaycastHit obstacle)
        {
            obstacle = default;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (!Plugin.IsCrossbow(weapon))
            {
                return false;
            }

            Attack attack = weapon.m_shared.m_attack;
            ItemDrop.ItemData ammo = player.GetAmmoItem();
            // The loaded ammo's projectile wins when it has one. Its m_rayRadius decides between a
            // sphere cast and a thin ray, so a wide bolt is blocked by edges that a ray would slip
            // past.
            GameObject projectile = ammo != null && ammo.m_shared.m_attack.m_attackProjectile != null
                ? ammo.m_shared.m_attack.m_attackProjectile
                : attack.m_attackProjectile;
            Projectile projectileComponent = projectile != null ? projectile.GetComponent<Projectile>() : null;
            float rayRadius = projectileComponent != null ? projectileComponent.m_rayRadius : 0f;

            // The launch position from the attack origin and the attack's offsets.
            Transform origin = GetAttackOrigin(player, attack);
            Transform tform = player.transform;
            // Example: attackHeight 1.5, attackRange 0.3 and attackOffset 0.2 put the launch point
            // 1.5 up, 0.3 forward and 0.2 right of the origin, along the player's axes rather than
            // the joint's.
            Vector3 launchPos = origin.position + tform.up * attack.m_attackHeight +
                tform.forward * attack.m_attackRange + tform.right * attack.m_attackOffset;

            // The crosshair's world position.
            if (!AimAtCrosshair.TryGetCrosshairTarget(player, launchPos, out Vector3 target))
            {
                return false;
            }

            Vector3 flight = target - launchPos;
            // Example: a crosshair point 20.6 units away gives a 20.1-unit cast, and one 50 away
            // is capped at 32. Within 0.5 units nothing is cast and no marker shows.
            float flightLength = Mathf.Min(flight.magnitude - TargetTolerance, 32f);
            if (flightLength <= 0f)
            {
                return false;
            }
            Vector3 flightDir = flight.normalized;

            int count = rayRadius > 0f
                ? Physics.SphereCastNonAlloc(launchPos, rayRadius, flightDir, Hits, flightLength, AimAtCrosshair.RayMask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(launchPos, flightDir, Hits, flightLength, AimAtCrosshair.RayMask, QueryTriggerInteraction.Ignore);

            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Hits[i];
                // Hits are unordered, so the nearest non-self hit is kept; the && binds tighter,
                // so the player's own colliders are always skipped.
                if (found && hit.distance >= obstacle.distance ||
                    hit.collider.GetComponentInParent<Character>() == player)
                {
                    continue;
                }

                // A sphere cast reports point as zero when it starts out
                // touching the collider. The nearest answer we have is where
                // the cast began.
                if (hit.distance == 0f && hit.point == Vector3.zero)
                {
                    hit.point = launchPos;
                }

                obstacle = hit;
                found = true;
            }

            return found && Vector3.Distance(tform.position, obstacle.point) <= MaxObstacleDistance;
        }

        // Where the game fires the bolt from.
        private static Transform GetAttackOrigin(Player player, Attack attack)
        {
            // No joint name means the attack starts from the player's root transform.
            if (string.IsNullOrEmpty(attack.m_attackOriginJoint))
            {
                return player.transform;
            }

            if (originJoint == null || originJointName != attack.m_attackOriginJoint || !originJoint.IsChildOf(player.transform))
            {
                originJointName = attack.m_attackOriginJoint;
                // Searched depth-first under the player's visual. A missing joint leaves
                // originJoint null, so the search repeats on each call until it is found.
                originJoint = Utils.FindChild(player.GetVisual().transform, originJointName, Utils.IterativeSearchType.DepthFirst);
            }

            return originJoint != null ? originJoint : player.transform;
        }

        private static void Create(Transform crosshair)
        {
            if (sprite == null)
            {
                sprite = CreateCrossSprite();
            }

            // Parenting under the crosshair means the marker is destroyed together with it.
            GameObject go = new GameObject("ImprovedCrossbows_ImpactMarker", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(crosshair, false);
            // The centre anchor and pivot match the centre-relative offset that Postfix computes.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Size, Size);

            marker = go.GetComponent<Image>();
            // The sprite is shared, so a rebuilt marker reuses the texture made the first time.
            marker.sprite = sprite;
            marker.color = MarkerColor;
            // Keeps the marker from catching UI pointer events.
            marker.raycastTarget = false;
        }

        // Generated, so the mod ships no art asset. An X of two diagonal strokes.
        private static Sprite CreateCrossSprite()
        {
            // Mipmaps with trilinear filtering let the 64-pixel texture shrink to the 12-unit
            // marker smoothly.
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;

            float size = TextureSize;
            // bar is the half-width of each stroke, 5.12 pixels, and arm is the transparent margin
            // trimmed from the stroke ends, 6.4 pixels.
            float bar = size * 0.08f;
            float arm = size * 0.1f;
            Color32[] pixels = new Color32[TextureSize * TextureSize];

            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    // da is the distance from the pixel centre to the diagonal y = x, and db is
                    // the distance to the other diagonal x + y = size.
                    float da = Mathf.Abs(px - py) / Mathf.Sqrt(2f);
                    float db = Mathf.Abs(px + py - size) / Mathf.Sqrt(2f);
                    // The +0.5 and clamp give a one-pixel linear ramp at each edge for
                    // anti-aliasing. Example: pixel (10, 12) has centre (10.5, 12.5), da ≈ 1.41
                    // and ends 10.5, so it is fully opaque. Pixel (3, 3) has ends 3.5, and 3.5 −
                    // 6.4 + 0.5 is below zero, so it is transparent.
                    float strokes = Mathf.Clamp01(bar - Mathf.Min(da, db) + 0.5f);
                    float ends = Mathf.Min(Mathf.Min(px, size - px), Mathf.Min(py, size - py));
                    strokes *= Mathf.Clamp01(ends - arm + 0.5f);

                    // White pixels let the Image's MarkerColor tint produce the red.
                    pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)(strokes * 255f));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();

            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
