using System;
using System.Collections.Generic;
using UnityEngine;

namespace BeastRoads
{
    // Pullable creatures.
    internal class Kind
    {
        internal string Prefab;   // the creature, as the world knows it
        internal string Name;     // what is said
        internal string Trophy;   // the animal's item, looked up for its portrait
        internal int Slots;       // what its saddlebags hold; 0 is none at all
        internal float Pull;      // how hard it pulls
    }

    internal static class Beasts
    {
        internal const float MinTravelSeconds = 20f;
        /// <summary>
        /// Kinds are matched by exact prefab name, and only these prefabs can pull. Lox has Slots
        /// 0, so it pulls with no saddlebags.
        /// </summary>
        private static readonly Kind[] Kinds = new Kind[]
        {
            new Kind {Prefab="Lox",     Name="Lox",     Trophy="TrophyLox",     Slots=0,  Pull=4.0f},
            new Kind {Prefab="Bjorn",   Name="Bear",    Trophy="TrophyBjorn",   Slots=9,  Pull=3.2f},
            new Kind {Prefab="Asksvin", Name="Asksvin", Trophy="TrophyAsksvin", Slots=13, Pull=5.0f},
        };
        /// <summary>
        /// Time before which Refresh does nothing; Forget sets it to 0 so the next call rebuilds.
        /// </summary>
        private static float _next;

        // Every beast is remembered by this and nothing else, so the pull survives the world
        // reloading it with a fresh reference underneath.
        internal static readonly int IdKey = "BeastRoads_id".GetStableHashCode();
        /// <summary>
        /// These keys live in the creature's ZDO. The hashed strings must not change, or saved
        /// values are no longer found.
        /// </summary>
        internal static readonly int CartKey = "BeastRoads_cart".GetStableHashCode();
        internal static readonly int SignKey = "BeastRoads_sign".GetStableHashCode();
        internal static readonly int SignNameKey = "BeastRoads_signName".GetStableHashCode();
        internal static readonly int OwnerKey = "BeastRoads_owner".GetStableHashCode();
        internal static readonly int OwnerNameKey = "BeastRoads_ownerName".GetStableHashCode();

        internal static Kind KindOf(string prefab)
        {
            // The first match wins. Names are compared case-sensitively, and null means the prefab
            // cannot pull.
            foreach (Kind k in Kinds) if (k.Prefab == prefab) return k;
            return null;
        }

        internal static Kind KindOf(Character c)
        {
            // A player never counts, whatever its prefab name.
            if (c == null || c.IsPlayer()) return null;
            return KindOf(Utils.GetPrefabName(c.gameObject));
        }

        internal static bool CanPull(Character c)
        {
            // Dead or untamed beasts never pull, even when their kind is listed.
            return c != null && !c.IsDead() && c.IsTamed() && KindOf(c) != null;
        }

        // A name to show; "it" when there is none.
        internal static string Name(Character c)
        {
            if (c == null) return "it";
            string n = c.GetHoverName();
            return string.IsNullOrEmpty(n) ? "it" : n;
        }

        // The creature's own picture, from the item it would drop.
        internal static Sprite Icon(string prefab)
        {
            Kind k = KindOf(prefab);
            // Before ObjectDB is loaded there is no portrait, only null.
            if (k == null || ObjectDB.instance == null) return null;
            var item = ObjectDB.instance.GetItemPrefab(k.Trophy);
            if (item == null) return null;
            var d = item.GetComponent<ItemDrop>();
            Sprite[] icons = d != null ? d.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        // A random id, never 0.
        internal static long NewId()
        {
            // Range with int bounds excludes the upper one, so r is 1 to int.MaxValue - 1.
            long r = UnityEngine.Random.Range(1, int.MaxValue);
            long t = DateTime.UtcNow.Ticks & 0x7fffffffL;
            // r fills bits 31 to 61 and t bits 0 to 30, so they never overlap and the id stays
            // positive. For example, r=1 and t=5 give 2^31 + 5 = 2147483653.
            long id = (r << 31) ^ t;
            return id != 0 ? id : 1L;
        }

        internal static long Id(Character c)
        {
            ZDO z = BK.Zdo(c);
            // 0 means either no id yet or no valid network view.
            return z != null ? z.GetLong(IdKey, 0L) : 0L;
        }

        // Gives the beast an id if it has none yet, taking ownership to write it.
        internal static long EnsureId(Character c)
        {
            ZNetView v = BK.View(c);
            // Without a valid view nothing is written and 0 is returned.
            if (v == null || !v.IsValid()) return 0L;
            ZDO z = v.GetZDO();
            long id = z.GetLong(IdKey, 0L);
            if (id != 0) return id;
            if (!v.IsOwner()) v.ClaimOwnership();
            id = NewId();
            z.Set(IdKey, id);
            return id;
        }

        /// <summary>
        /// Maps id to character. It is rebuilt whole by Refresh, so it can lag by up to a quarter
        /// second.
        /// </summary>
        private static readonly Dictionary<long, Character> _byId = new Dictionary<long, Character>();

        // The living beast with that id among the loaded characters, or null.
        internal static Character Find(long id)
        {
            if (id == 0) return null;
            // A beast that just got its id may not be found until the next rebuild, unless Forget
            // was called first.
            Refresh();
            Character c;
            // The cached character may have died or been destroyed since the rebuild. The Unity
            // null check catches destroyed ones.
            return _byId.TryGetValue(id, out c) && c != null && !c.IsDead() ? c : null;
        }

        // Rebuilds the id list from the world's characters, at most once a quarter second.
        internal static void Refresh()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            // Clearing drops beasts that have unloaded since the last rebuild.
            _byId.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                ZDO z = BK.Zdo(c);
                if (z == null) continue;
                long id = z.GetLong(IdKey, 0L);
                // If two characters carry the same id, the later one in the list wins.
                if (id != 0) _byId[id] = c;
            }
        }

        // Makes the next Find rebuild the list.
        internal static void Forget()
        {
            _next = 0f;
        }
    }
}
