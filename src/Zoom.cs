/*
 * Zooms the camera while the block button is held with a loaded crossbow, using that button for
 * zoom instead of blocking. The SetControls prefix records whether the button is held. The camera
 * postfix then decides each frame whether zooming is active, moves Progress toward 1 or 0, narrows
 * the field of view, muffles sound and keeps the player's meshes updating offscreen. After a
 * crossbow shot, the Attack.Start postfix zooms out quickly and removes the muffle at once, and
 * the speed patches slow jogging and running while zooming in.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ImprovedCrossbows {

   static class Zoom {

      const float MinZoomInSeconds = 0.1f;
      const float ZoomOutSeconds = 0.3f;
      const float ShotZoomOutSeconds = 0.1f;

      internal static float Progress { get; private set; }
      internal static bool IsZoomingIn { get; private set; }
      static bool held;
      static bool shotZoomOut;

      //Low-pass cutoff when not zoomed and when fully zoomed
      const float OpenCutoffHz = 22000f;
      const float MuffledCutoffHz = 8000f;
      static AudioLowPassFilter muffle;

      //While zooming, the player's skinned meshes are set to update offscreen. Rescanning every frame costs
      //too much, so it's done periodically, and everything changed is restored once zooming ends
      const float BoundsRescanSeconds = 0.5f;
      static float nextBoundsScan;
      static readonly List<SkinnedMeshRenderer> boundsChanged = new();

      [HarmonyPatch(typeof(Player), "SetControls")]
      [HarmonyPriority(Priority.Low)]
      static class SetControlsPatch {
         static void Prefix(Player __instance,
            ref bool block, ref bool blockHold, bool jump, bool dodge) {
            bool canZoom = __instance == Player.m_localPlayer && __instance.GetDoodadController() is null;
            held = blockHold && Plugin.ZoomWithBlockButton && canZoom
               && Plugin.IsCrossbow(__instance.GetCurrentWeapon());

            // Uses non-short-circuit ORs. When the button isn't held for zooming, or a jump or
            // dodge is requested, the block input passes through untouched; otherwise both block
            // flags are cleared, so the character doesn't block.
            if (!held | jump | dodge) return;

            block = blockHold = false;
         }
      }

      [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
      static class UpdateCameraPatch {
         static void Postfix(GameCamera __instance, Camera ___m_camera, bool ___m_freeFly,
            AudioListener ___m_listner) {
            var player = Player.m_localPlayer;
            IsZoomingIn = held && !___m_freeFly && player != null && !player.IsDead()
               && Plugin.ZoomWithBlockButton
               && Plugin.IsCrossbow(player.GetCurrentWeapon())
               && player.IsWeaponLoaded() && !player.InMinorAction() && !player.InAttack();

            if (IsZoomingIn) {
               // Zoom-in time shrinks with crossbow skill. A skill factor of 0 gives 2 s and 0.5
               // gives 1 s; 1 would give 0, so the 0.1 s floor applies. Progress moves by
               // deltaTime divided by that time.
               float seconds = Mathf.Max(MinZoomInSeconds, 2f * (1f - player.GetSkillFactor(Skills.SkillType.Crossbows)));
               Progress = Mathf.MoveTowards(Progress, 1f, Time.deltaTime / seconds);
            } else {
               float seconds = shotZoomOut ? ShotZoomOutSeconds : ZoomOutSeconds;
               Progress = Mathf.MoveTowards(Progress, 0f, Time.deltaTime / seconds);
               // The fast shot zoom-out flag is cleared only once fully zoomed out, so the muffle
               // stays off for the whole zoom-out.
               if (Progress <= 0f) shotZoomOut = false;
            }
            UpdateMuffle(___m_listner);
            UpdatePlayerBounds(player);

            // Nothing is written at zero progress or in free-fly, which leaves the camera's field
            // of view to the game.
            if (Progress <= 0f | ___m_freeFly) return;

            // For example, m_fov 65, magnification 2 and Progress 0.5 give Lerp(65, 32.5, 0.5) =
            // 48.75.
            float fov = Mathf.Lerp(__instance.m_fov, __instance.m_fov / Plugin.ZoomMagnification, Progress);
            ___m_camera.fieldOfView = fov;
            __instance.m_skyCamera.fieldOfView = fov;
         }
      }

      [HarmonyPatch]
      static class MoveSpeedPatch {
         static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(Player), "GetJogSpeedFactor");
            yield return AccessTools.Method(typeof(Player), "GetRunSpeedFactor");
         }

         static void Postfix(Player __instance, ref float __result) {
            if (IsZoomingIn && __instance == Player.m_localPlayer)
               __result *= Plugin.MoveSpeedFactorWhileZooming;
         }
      }

      //Just to muffle noises a bit
      static void UpdateMuffle(AudioListener listener) {
         if (listener == null) return;

         // The filter is found or added once and starts disabled, so it is reused on later frames.
         if (muffle == null) {
            muffle = listener.GetComponent<AudioLowPassFilter>();
            if (muffle == null) muffle = listener.gameObject.AddComponent<AudioLowPassFilter>();
            muffle.enabled = false;
         }

         bool active = Progress > 0f && !shotZoomOut && Plugin.MuffleSoundWhileZooming;
         // At Progress 0.5 the log interpolation gives exp of the mean log, √(22000 × 8000) ≈
         // 13266 Hz, rather than the linear 15000 Hz.
         muffle.enabled = active;
         //Interpolate on a log scale so the cutoff changes evenly to the ear
         if (active) muffle.cutoffFrequency =
            Mathf.Exp(Mathf.Lerp(Mathf.Log(OpenCutoffHz), Mathf.Log(MuffledCutoffHz), Progress));
      }

      //Keeps the player's skinned meshes updating offscreen while zoomed, and restores them afterwards
      static void UpdatePlayerBounds(Player player) {
         if (Progress > 0f && player != null) {
            if (Time.time < nextBoundsScan) return;
            nextBoundsScan = Time.time + BoundsRescanSeconds;

            foreach (var renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>()) {
               //Leave renderers that already update offscreen alone
               if (renderer.updateWhenOffscreen) continue;

               renderer.updateWhenOffscreen = true;
               // Only renderers changed here are recorded, so restoring never clears a flag the
               // game had set itself.
               boundsChanged.Add(renderer);
            }
         } else {
            if (boundsChanged.Count == 0) return;

            foreach (var renderer in boundsChanged)
               if (renderer != null) renderer.updateWhenOffscreen = false;
            boundsChanged.Clear();
            // Resetting the timer makes the next zoom scan on its first frame.
            nextBoundsScan = 0f;
         }
      }

      [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
      static class AttackStartPatch {
         static void Postfix(bool __result,
            Humanoid character, ItemDrop.ItemData weapon) {
            if (!__result || character != Player.m_localPlayer || !Plugin.IsCrossbow(weapon)) return;

            //Zoom out quickly after a shot, if zoomed at all
            shotZoomOut = Progress > 0f;
            // Cleared at once so the speed penalty ends with the shot. The next camera update
            // keeps it false while InAttack is true.
            IsZoomingIn = false;

            if (muffle != null) muffle.enabled = false;
         }
      }

   }
}
