/*
 * Reaches the Beastkeeper mod by name, with no compile-time reference. Init looks up its Leash,
 * Lasso and Rope types once and caches the methods it finds, plus Lasso's static Set object. The
 * readers go straight to the creature's ZDO under Beastkeeper's hashed keys, and give 0, false or
 * null when the component, view or ZDO is missing. When reflection found nothing, LetGo writes the
 * leash key itself and LassoInHand checks equipped item prefabs, while OnRope does nothing and
 * RopeMaterial returns null. Init must run first for the reflected paths to be used.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BeastRoads
{
    // Beastkeeper, reached by name through reflection.
    internal static class BK
    {
        // Beastkeeper's own keys.
        internal static readonly int LeashKey = "Beastkeeper_leash".GetStableHashCode();   // who has it
        internal static readonly int RiderKey = "Beastkeeper_rider".GetStableHashCode();   // who is on it
        internal static readonly int HomeKey = "Beastkeeper_home".GetStableHashCode();
        /// <summary>
        /// Tied reads a stored Vector3.zero, which is also the default when the key is absent, as
        /// not tied.
        /// </summary>
        internal static readonly int TieKey = "Beastkeeper_tie".GetStableHashCode();      // where it is tied

        private static MethodInfo _release;
        private static MethodInfo _catch;
        private static MethodInfo _equipped;
        private static MethodInfo _material;
        private static object _lassoSet;

        internal static void Init()
        {
            Type leash = AccessTools.TypeByName("Beastkeeper.Leash");
            Type lasso = AccessTools.TypeByName("Beastkeeper.Lasso");
            Type rope = AccessTools.TypeByName("Beastkeeper.Rope");
            if (leash != null)
            {
                _release = AccessTools.Method(leash, "Release", new[] {typeof(Character), typeof(bool)});
                _catch = AccessTools.Method(leash, "CatchTamed", new[] {typeof(Character), typeof(Player)});
            }
            if (lasso != null)
            {
                FieldInfo f = AccessTools.Field(lasso, "Set");
                _lassoSet = f != null ? f.GetValue(null) : null;
                // Equipped is an instance method, so it is looked up on the runtime type of the
                // Set value and later invoked on that same object.
                if (_lassoSet != null) _equipped = AccessTools.Method(_lassoSet.GetType(), "Equipped", new[] {typeof(Player)});
            }
            if (rope != null) _material = AccessTools.Method(rope, "Material");
            if (_release == null || _catch == null || _equipped == null)
                Plugin.Log.LogWarning("Beastkeeper was found, but not all of it: hitching may not work. Is Beastkeeper up to date?");
        }

        internal static ZDO Zdo(Component c)
        {
            if (c == null) return null;
            var v = c.GetComponent<ZNetView>();
            // An invalid view yields null, so every reader below reports 0 or false for a creature
            // whose network object is not valid.
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }

        internal static ZNetView View(Component c)
        {
            return c != null ? c.GetComponent<ZNetView>() : null;
        }

        internal static long Holder(Character c)
        {
            ZDO z = Zdo(c);
            return z != null ? z.GetLong(LeashKey, 0L) : 0L;
        }

        internal static long Rider(Character c)
        {
            ZDO z = Zdo(c);
            return z != null ? z.GetLong(RiderKey, 0L) : 0L;
        }

        internal static bool Ridden(Character c) { return Rider(c) != 0; }
        internal static bool RiddenBy(Character c, Player p)
        {
            // A null player returns false before any read, so an unridden creature with rider 0
            // cannot match.
            return p != null && Rider(c) == p.GetPlayerID();
        }

        internal static bool Tied(Character c)
        {
            ZDO z = Zdo(c);
            return z != null && z.GetVec3(TieKey, Vector3.zero) != Vector3.zero;
        }

        internal static bool LassoInHand(Player p)
        {
            if (p == null) return false;
            if (_equipped != null && _lassoSet != null)
            {
                // 0 must be asked as false, or an empty hand reads as lassoing.
                try
                {
                    object r = _equipped.Invoke(_lassoSet, new object[] {p});
                    // A non-int result, or an exception, falls through to the inventory check
                    // below.
                    if (r is int) return (int)r > 0;
                }
                catch (Exception e) { Plugin.Debug("[bk] lasso check failed: " + e.Message); }
            }
            // Otherwise known by the prefab of an equipped item.
            if (p.GetInventory() == null) return false;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                if (IsLasso(it)) return true;
            return false;
        }

        private static bool IsLasso(ItemDrop.ItemData item)
        {
            // This is a prefix match, so any drop prefab whose name begins with Beastkeeper_Lasso
            // counts.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("Beastkeeper_Lasso");
        }

        internal static void LetGo(Character c)
        {
            // Without the reflected Release, only the leash key on the ZDO is set to 0.
            if (_release != null) { _release.Invoke(null, new object[] {c, true}); return; }
            ZDO z = Zdo(c);
            if (z != null) z.Set(LeashKey, 0L);
        }

        internal static void OnRope(Character c, Player p)
        {
            // Without the reflected CatchTamed, this does nothing.
            if (_catch != null) _catch.Invoke(null, new object[] {c, p});
        }

        internal static Material RopeMaterial()
        {
            if (_material != null)
            {
                var m = _material.Invoke(null, null) as Material;
                if (m != null) return m;
            }
            return null;
        }
    }
}
