using System.Reflection;
using HarmonyLib;

namespace BeastRoads
{
    // Blocks Beastkeeper's tie interaction on the same frame that
    // Hitch.HandledFrame marks as already handled; any other frame is
    // left untouched.
    [HarmonyPatch]
    internal static class TieBlock
    {
        private static MethodBase _target;

        /// <summary>
        /// Returning false makes Harmony skip this patch rather than fail on a missing target.
        /// </summary>
        private static bool Prepare()
        {
            _target = AccessTools.Method("Beastkeeper.Tie:Interact");
            if (_target == null) Plugin.Log.LogWarning("Beastkeeper's tie wasn't found: E on a cart may also tie the animal to it.");
            return _target != null;
        }

        private static MethodBase TargetMethod()
        {
            return _target;
        }

        /// <summary>
        /// Returning false skips the original, and a false result reports the press as unhandled.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (Hitch.HandledFrame != UnityEngine.Time.frameCount) return true;
            __result = false;
            return false;
        }
    }
}
