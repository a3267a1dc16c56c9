using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ImprovedCrossbows {

   /// <summary>
   /// Runs after the game's own progress bar update each frame, so hiding m_actionBarRoot here
   /// overrides what the game just set
   /// </summary>
   [HarmonyPatch(typeof(Hud), "UpdateActionProgress")]
   static class ReloadRing {

      static readonly Color FlashColor = Color.yellow;
      const float Diameter = 26f;
      const float Thickness = 1.6f;

      const int TextureSize = 256;

      const float FlashSeconds = 0.2f;
      const float FlashMaxScale = 1.25f;

      //Arbitrary, we just don't want it lasting forever in case something goes wrong
      const float MaxFinishSeconds = 2f;

      //Measuring the delay empirically is more accurate, but the number is unintuitive if we can't take a
      //measurement first
      const float DefaultFinishSeconds = 1.16f;

      /// <summary>
      /// Fraction of the ring per second when the measured finish was shorter than expected, e.g.
      /// from 0.6 to full takes 0.1 s
      /// </summary>
      const float SweepFillPerSecond = 4f;

      const float TrackAlpha = 0.15f;
      const float FillAlpha = 0.8f;
      const float PausedAlpha = 0.45f;

      static Sprite ringSprite;
      static Image track;
      static Image fill;
      static Image flash;

      static bool wasReloading;
      static float reloadSeconds;
      static string reloadAnimation;
      static float lastFill;
      static bool sweeping;

      //Seconds from finishing the reload animation to being able to shoot, learned by measurement for each of
      //several animation types. This persists for the session, though, not between sessions.
      static readonly Dictionary<string, float> finishSeconds = new();

      //Seconds since finishing reload animation, measured until being able to shoot. -1 if inactive
      static float finishTime = -1f;

      //Seconds since starting the reload flash. >= FlashSeconds if inactive
      static float flashTime = FlashSeconds;

      static void Postfix(Hud __instance, Player player) {
         player.GetActionProgress(out string _, out float progress, out Player.MinorActionData data);
         bool reloading = data is not null
            && data.m_type == Player.MinorActionData.ActionType.Reload
            && Plugin.IsCrossbow(data.m_item);
         bool show = Plugin.ShowReloadAroundCrosshair;
         bool loaded = player.IsWeaponLoaded();

         //Don't use progress: pausing and using quick slots can change it
         if (reloading) {
            reloadSeconds = data.m_duration;
            reloadAnimation = data.m_item.m_shared.m_attack.m_reloadAnimation;
         }
         // Falls back to the default until a reload with this animation has been measured once
         // this session
         float expectedFinish = finishSeconds.TryGetValue(reloadAnimation ?? "", out float learned)
            ? learned : DefaultFinishSeconds;
         // Total ring span is reload plus finish delay, e.g. 2.0 + 1.16 = 3.16 s; the floor keeps
         // the division below from hitting zero
         float reloadTotal = Mathf.Max(0.01f, reloadSeconds + expectedFinish);

         //Skipped if the reload was interrupted before its animation finished and loaded the weapon
         if (wasReloading && !reloading && loaded) finishTime = 0f;

         wasReloading = reloading;

         bool reloadFinishing = false;

         // Measures the gap after the animation; leaving the minor action marks the moment the
         // shot becomes possible
         if (finishTime >= 0f) {
            finishTime += Time.deltaTime;
            if (!loaded || !Plugin.IsCrossbow(player.GetCurrentWeapon())) {
               finishTime = -1f;
            } else if (!player.InMinorAction() || finishTime > MaxFinishSeconds) {
               // Runs past the cap are not stored, so a stuck measurement never becomes the
               // learned delay
               if (finishTime <= MaxFinishSeconds) finishSeconds[reloadAnimation ?? ""] = finishTime;

               if (Plugin.DebugLogging) Plugin.Log.LogInfo(
                  $"Ready to fire {finishTime:0.00} s after reload (expected {expectedFinish:0.00} s)");

               finishTime = -1f;
               // The sweep carries the ring from wherever it stopped to full, so a shorter real
               // delay does not jump
               sweeping = show;
            } else {
               reloadFinishing = true;
            }
         }

         if (sweeping) {
            if (!loaded || !Plugin.IsCrossbow(player.GetCurrentWeapon())) {
               sweeping = false;
            } else if ((lastFill += Time.deltaTime * SweepFillPerSecond) >= 1f) {
               sweeping = false;
               flashTime = 0f;
            }
         }

         bool overriding = show && (reloading || reloadFinishing || sweeping);

         //Hide the game's progress bar while our ring replaces it
         if (overriding) __instance.m_actionBarRoot.SetActive(false);

         // fill is only null before the first creation; track and flash are created with it, so
         // they are set below
         if (fill == null) {
            if (!overriding) return; //No need to create the indicator if we're never going to show it
            Create(__instance.m_crosshair.transform);
         }

         track.gameObject.SetActive(overriding);
         fill.gameObject.SetActive(overriding);

         // Scales every alpha so the fill alpha equals the configured opacity, e.g. 0.4 / 0.8 =
         // 0.5 gives fill 0.4 and track 0.075
         float opacityFactor = Plugin.ReloadRingOpacity / FillAlpha;

         if (overriding) {
            if (!sweeping) lastFill = Mathf.Clamp01(
               (reloading ? data.m_time : reloadSeconds + finishTime) / reloadTotal);

            fill.fillAmount = lastFill;
            fill.color = White((reloading && Plugin.IsReloadPaused(player) ? PausedAlpha : FillAlpha) * opacityFactor);
            track.color = White(TrackAlpha * opacityFactor);
         }

         // The flash is capped at full alpha even when the opacity factor exceeds 1
         UpdateFlash(Mathf.Min(1f, opacityFactor));
         if (overriding || flash.gameObject.activeSelf) HideStealth(__instance);
      }

      //The game's stealth indicators sit around the crosshair too, so they're hidden while the ring shows.
      //This must be applied every frame, since the game enables them again
      static void HideStealth(Hud hud) {
         hud.m_stealthBar.gameObject.SetActive(false);
         hud.m_hidden.SetActive(false);
         hud.m_targeted.SetActive(false);
         hud.m_targetedAlert.SetActive(false);
      }

      static void UpdateFlash(float maxAlpha) {
         // flashTime starts at FlashSeconds, so nothing flashes until a finished sweep resets it
         // to zero
         bool active = flashTime < FlashSeconds;
         flash.gameObject.SetActive(active);
         if (!active) return;

         flashTime += Time.deltaTime;
         float fraction = Mathf.Clamp01(flashTime / FlashSeconds);
         // Grows from 1x to 1.25x while fading out over 0.2 s
         flash.transform.localScale = Vector3.one * Mathf.Lerp(1f, FlashMaxScale, fraction);
         Color color = FlashColor;
         color.a = (1f - fraction) * maxAlpha;
         flash.color = color;
      }

      static Color White(float alpha) => new(1f, 1f, 1f, alpha);

      static void Create(Transform crosshair) {
         if (ringSprite == null) ringSprite = CreateRingSprite();

         track = CreateImage("ImprovedCrossbows_ReloadTrack", crosshair);
         fill = CreateImage("ImprovedCrossbows_ReloadFill", crosshair);
         fill.type = Image.Type.Filled;
         fill.fillMethod = Image.FillMethod.Radial360;
         fill.fillOrigin = (int) Image.Origin360.Top;
         fill.fillClockwise = true;

         flash = CreateImage("ImprovedCrossbows_ReloadFlash", crosshair);
         flash.gameObject.SetActive(false);
      }

      static Image CreateImage(string name, Transform parent) {
         var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
         var rect = (RectTransform) obj.transform;
         rect.SetParent(parent, false);
         // Centered pivot and anchors put all three images exactly on the crosshair center
         rect.pivot = rect.anchorMin = rect.anchorMax = new(0.5f, 0.5f);
         rect.anchoredPosition = Vector2.zero;
         rect.sizeDelta = new(Diameter, Diameter);

         var image = obj.GetComponent<Image>();
         image.sprite = ringSprite;
         image.raycastTarget = false;
         return image;
      }

      static Sprite CreateRingSprite() {
         var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true) {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear
         };
         float center = (TextureSize - 1) / 2f;
         float outerRadius = TextureSize / 2f - 1f;
         // Thickness is in screen units; with a 256 texture at 26 units, 1.6 units is about 15.75
         // texels
         float innerRadius = outerRadius - TextureSize / Diameter * Thickness;
         var pixels = new Color32[TextureSize * TextureSize];
         for (int y = 0; y < TextureSize; y++) for (int x = 0; x < TextureSize; x++) {
            float distance = Vector2.Distance(new(x, y), new(center, center));
            // Each factor ramps over one texel at an edge, giving an antialiased ring instead of a
            // hard pixel edge
            float alpha =
               Mathf.Clamp01(outerRadius - distance + 0.5f) * Mathf.Clamp01(distance - innerRadius + 0.5f);
            pixels[y * TextureSize + x] = new(255, 255, 255, (byte) (alpha * 255f));
         }
         texture.SetPixels32(pixels);
         texture.Apply();
         return Sprite.Create(texture,
            new(0, 0, TextureSize, TextureSize), new(0.5f, 0.5f));
      }

   }

}
