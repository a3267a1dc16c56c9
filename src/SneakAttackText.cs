using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;

namespace ImprovedCrossbows {
   static class SneakAttackText {

      /// <summary>
      /// Must match on sender and receiver, since routed RPCs are looked up by this name
      /// </summary>
      const string RpcName = "Zenverel.ImprovedCrossbows.SneakAttackText";
      const float SuppressWindowSeconds = 2f;

      static Character victim;
      static HitData currentHit;
      static float backstabTimeBefore;
      static float suppressUntil = -1f;
      static Vector3 suppressPos;

      static readonly AccessTools.FieldRef<Character, float> BackstabTime =
         AccessTools.FieldRefAccess<Character, float>("m_backstabTime");

      //Open delegate: the DamageText instance is passed as the first argument
      static readonly Action<DamageText, long, ZPackage> ShowDamageTextLocally =
         AccessTools.MethodDelegate<Action<DamageText, long, ZPackage>>(
            AccessTools.Method(typeof(DamageText), "RPC_DamageText"));

      [HarmonyPatch(typeof(Character), "RPC_Damage")]
      static class RpcDamagePatch {
         /// <summary>
         /// Saves the current state so nested damage calls restore it, keeping victim and hit
         /// paired with the right call
         /// </summary>
         static void Prefix(Character __instance, HitData hit, out HitState __state) {
            __state = new() {
               Victim = victim,
               Hit = currentHit,
               BackstabTimeBefore = backstabTimeBefore
            };
            victim = __instance;
            currentHit = hit;
            backstabTimeBefore = BackstabTime(__instance);
         }

         /// <summary>
         /// A finalizer runs even if RPC_Damage throws, so the static state cannot stay pointing at
         /// a finished hit
         /// </summary>
         static void Finalizer(HitState __state) {
            victim = __state.Victim;
            currentHit = __state.Hit;
            backstabTimeBefore = __state.BackstabTimeBefore;
         }
      }

      //This grabs attacker and base damage from hits that resulted in backstabs, so we can send them to the
      //attacker in a large-font "Sneak Attack!" DamageText
      [HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText), typeof(HitData.DamageModifier),
         typeof(Vector3), typeof(float), typeof(bool))]
      static class ShowTextPatch {
         /// <summary>
         /// A changed backstab time during this damage call counts as a sneak attack
         /// </summary>
         static void Prefix(Vector3 pos, float dmg) {
            //Is this a critical hit by our definition?
            if (victim == null || BackstabTime(victim) == backstabTimeBefore) return;
            // Updated so further ShowText calls in the same hit do not send the message again
            backstabTimeBefore = BackstabTime(victim);

            if (currentHit.GetAttacker() is not Player) return;

            // Sent to the attacker only, who shows the big number through the registered handler
            ZRoutedRpc.instance.InvokeRoutedRPC(currentHit.m_attacker.UserID,
               RpcName, pos, dmg, currentHit.m_backstabBonus);
         }
      }

      //This registers our RPC on the DamageText object (in each instance, just as RPC_DamageText does)
      [HarmonyPatch(typeof(DamageText), "Awake")]
      static class RegisterPatch {
         /// <summary>
         /// Registers again every time a DamageText wakes, like the game's own handler
         /// </summary>
         static void Postfix() => ZRoutedRpc.instance.Register<Vector3, float, float>(
            RpcName, OnSneakAttackText);
      }

      static void OnSneakAttackText(long sender, Vector3 pos, float dmg, float bonus) {
         if (!Plugin.BigSneakAttackNumbers || DamageText.instance == null) return;

         // The attacker's normal number for this hit arrives at the same position, and is dropped
         // within two seconds
         suppressPos = pos;
         suppressUntil = Time.time + SuppressWindowSeconds;

         //Show the damage together with the backstab multiplier
         string damage = dmg.ToString("0.#", CultureInfo.InvariantCulture) + " (x"
            + bonus.ToString("0.#", CultureInfo.InvariantCulture) + ")";

         // Built in the field order that RPC_DamageText reads, then rewound so it reads from the
         // start
         var package = new ZPackage();
         package.Write((int) DamageText.TextType.Bonus);
         package.Write(pos);
         package.Write(damage);
         package.Write(false);
         package.SetPos(0);
         ShowDamageTextLocally(DamageText.instance, ZNet.GetUID(), package);
      }

      [HarmonyPatch(typeof(DamageText), "RPC_DamageText")]
      static class SuppressPatch {
         static bool Prefix(ZPackage pkg) {
            if (Time.time > suppressUntil) return true; //Nothing to do - it's been too long

            int type = pkg.ReadInt();
            var pos = pkg.ReadVector3();
            pkg.SetPos(0); //Next method reads it again

            // Lets the Bonus text itself through and any text elsewhere; only one matching plain
            // number is dropped
            if (type == (int) DamageText.TextType.Bonus || pos != suppressPos) return true;

            suppressUntil = -1f; //None left to suppress!
            return false;
         }
      }

      struct HitState {
         public Character Victim;
         public HitData Hit;
         public float BackstabTimeBefore;
      }

   }

}
