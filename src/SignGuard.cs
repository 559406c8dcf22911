using HarmonyLib;
using UnityEngine;

namespace BeastRoads
{
    // Road signs must not break — they are trail markers your animals travel between, so
    // an attacked or damaged sign would break the whole road network. This keeps them
    // unkillable: hits do no damage and nothing destroys them.
    [HarmonyPatch]
    internal static class SignGuard
    {
        /// <summary>
        /// Runs before WearNTear.ApplyDamage. Pieces without a RoadSign fall through to the
        /// original method unchanged.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static bool NoDamage(WearNTear __instance, float __0, HitData __1, ref bool __result)
        {
            if (__instance == null) return true;
            RoadSign sign = __instance.GetComponent<RoadSign>();
            if (sign == null) return true;
            __result = false; // no destruction, no wear — whatever the attack or weather
            // log at most every few seconds so repeated hits don't flood the log
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 5f;
                Character attacker = __1 != null ? __1.GetAttacker() : null;
                Plugin.Debug("[sign] '" + sign.Name + "' would have taken " + __0.ToString("0.#") + " damage" +
                    (attacker != null ? " from " + attacker.name : (__1 == null ? " (wear)" : "")) +
                    ": road signs don't break");
            }
            // Returning false skips the original ApplyDamage, so the sign's health never changes.
            // Callers receive the false set in __result.
            return false;
        }
        private static float _nextLog;
    }
}
