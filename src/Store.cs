/*
 * Keeps the local player's known signs, the roads between them, pending links and animal records,
 * storing each kind as one text string in the player's m_customData under a key that includes the
 * world UID. Each accessor first calls Ready, which rebuilds the in-memory cache from those
 * strings when the local player or world has changed. Mutators change the cache and then rewrite
 * the whole string for that kind. Records are joined by ';' and fields by '|', with numbers in
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BeastRoads
{
    internal static class Store
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Together with _world, this records whose data the cache holds; Ready compares both
        /// against the current player and world to decide whether to reload.
        /// </summary>
        private static Player _for;
        private static long _world;
        private static Dictionary<long, SignInfo> _signs;
        private static List<Road> _roads;
        private static List<Road> _pending;
        private static Dictionary<long, BeastRec> _beasts;

        /// <summary>
        /// Swaps out the record and field separators and newlines so free text cannot split a
        /// stored record; "A|B; c" becomes "A/B, c". Null or empty input gives "".
        /// </summary>
        internal static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("|", "/").Replace(";", ",").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Writes at most two decimals with a '.' decimal point whatever the machine locale, so P
        /// reads it back the same way; 3.5f gives "3.5" and 2f gives "2".
        /// </summary>
        private static string F(float f) => f.ToString("0.##", Inv);
        /// <summary>
        /// Unparsable text yields 0 instead of throwing, so a damaged field loads as zero.
        /// </summary>
        private static float P(string s)
        {
            if (!float.TryParse(s, NumberStyles.Float, Inv, out float v)) return 0f;
            return v;
        }
        /// <summary>
        /// Yields 0 on bad input; the loaders treat id 0 as absent and drop that record.
        /// </summary>
        private static long L(string s)
        {
            if (!long.TryParse(s, NumberStyles.Integer, Inv, out long v)) return 0L;
            return v;
        }

        /// <summary>
        /// Without a network instance the world part of the key is 0.
        /// </summary>
        private static string Key(string what) => "BeastRoads_" + what + "_" + (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);

        /// <summary>
        /// False when there is no local player or network, and callers then fall back to empty
        /// results. The collections stay null until the first Load, so every accessor must pass
        /// through here before touching them.
        /// </summary>
        private static bool Ready()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return false;
            if (p != _for || _world != ZNet.instance.GetWorldUID()) Load(p);
            return true;
        }

        private static string Get(Player p, string what)
        {
            return p.m_customData.TryGetValue(Key(what), out string v) ? v : "";
        }
        private static void Put(string what, string value)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.m_customData[Key(what)] = value;
        }

        /// <summary>
        /// Discards the cache and parses all four strings again. An empty stored string splits into
        /// one empty part, which has too few fields and is skipped. A repeated id keeps the later
        /// record.
        /// </summary>
        private static void Load(Player p)
        {
            _for = p;
            _world = ZNet.instance.GetWorldUID();
            _signs = new Dictionary<long, SignInfo>();
            _roads = new List<Road>();
            _pending = new List<Road>();
            _beasts = new Dictionary<long, BeastRec>();
            foreach (string part in Get(p, "signs").Split(';'))
            {
                string[] bits = part.Split('|');
                if (bits.Length < 5) continue;
                var s = new SignInfo { Id = L(bits[0]), Pos = new Vector3(P(bits[1]), P(bits[2]), P(bits[3])), Name = bits[4] };
                if (s.Id != 0) _signs[s.Id] = s;
            }
            ReadRoads(Get(p, "roads"), _roads);
            ReadRoads(Get(p, "pending"), _pending);
            foreach (string part in Get(p, "beasts").Split(';'))
            {
                string[] bits = part.Split('|');
                if (bits.Length < 6) continue;
                var b = new BeastRec { Id = L(bits[0]), Sign = L(bits[1]), SignName = bits[2], Name = bits[3], Prefab = bits[4], ArriveMs = L(bits[5]) };
                if (b.Id != 0) _beasts[b.Id] = b;
            }
            Plugin.Debug("[store] " + _signs.Count + " signs, " + _roads.Count + " roads, " + _beasts.Count + " animals known");
        }

        /// <summary>
        /// Shared by roads and pending links, which use the same three-field format; entries with
        /// either end 0 are dropped.
        /// </summary>
        private static void ReadRoads(string s, List<Road> into)
        {
            foreach (string part in s.Split(';'))
            {
                string[] bits = part.Split('|');
                if (bits.Length < 3) continue;
                var r = new Road { A = L(bits[0]), B = L(bits[1]), Length = P(bits[2]) };
                if (r.A != 0 && r.B != 0) into.Add(r);
            }
        }

        private static string WriteRoads(List<Road> l)
        {
            var parts = new List<string>();
            foreach (Road r in l) parts.Add(r.A + "|" + r.B + "|" + F(r.Length));
            return string.Join(";", parts.ToArray());
        }
        private static void SaveSigns()
        {
            var parts = new List<string>();
            foreach (SignInfo s in _signs.Values) parts.Add(s.Id + "|" + F(s.Pos.x) + "|" + F(s.Pos.y) + "|" + F(s.Pos.z) + "|" + Clean(s.Name));
            Put("signs", string.Join(";", parts.ToArray()));
        }
        private static void SaveBeasts()
        {
            var parts = new List<string>();
            foreach (BeastRec b in _beasts.Values) parts.Add(b.Id + "|" + b.Sign + "|" + Clean(b.SignName) + "|" + Clean(b.Name) + "|" + b.Prefab + "|" + b.ArriveMs);
            Put("beasts", string.Join(";", parts.ToArray()));
        }

        internal static string Raw(string what)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return "";
            return Get(p, what);
        }
        internal static void SetRaw(string what, string value)
        {
            if (ZNet.instance != null) Put(what, value);
            // The cache may hold what was replaced, so it is reloaded before its next use.
            _for = null;
        }

        // --- signs

        internal static Dictionary<long, SignInfo> Signs()
        {
            return Ready() ? _signs : new Dictionary<long, SignInfo>();
        }
        internal static SignInfo Sign(long id)
        {
            return Ready() && _signs.TryGetValue(id, out SignInfo s) ? s : null;
        }
        internal static bool Knows(long id)
        {
            return Sign(id) != null;
        }
        // Records (or updates) a sign from a read of one; true when it was new.
        internal static bool SeeSign(long id, Vector3 pos, string name)
        {
            if (!Ready() || id == 0) return false;
            bool had = _signs.TryGetValue(id, out SignInfo old);
            // A re-read with the same name and a position under 0.5 units away changes nothing, so
            // repeated reads do not rewrite storage.
            if (had && old.Name == name && Vector3.Distance(old.Pos, pos) < 0.5f) return false;
            _signs[id] = new SignInfo { Id = id, Pos = pos, Name = name };
            SaveSigns();
            return old == null;
        }
        internal static void ForgetSign(long id)
        {
            if (!Ready()) return;
            if (!_signs.Remove(id)) return;
            SaveSigns();
            // Roads that touch the removed sign go too, so no road points at an unknown sign.
            _roads.RemoveAll(r => r.A == id || r.B == id);
            Put("roads", WriteRoads(_roads));
        }

        // --- roads

        internal static List<Road> Roads()
        {
            return Ready() ? _roads : new List<Road>();
        }
        internal static Road RoadBetween(long a, long b)
        {
            if (!Ready()) return null;
            // Roads are undirected: a road stored as 5→9 is returned for both (5, 9) and (9, 5).
            foreach (Road r in _roads) if ((r.A == a && r.B == b) || (r.A == b && r.B == a)) return r;
            return null;
        }
        internal static void AddRoad(long a, long b, float length)
        {
            if (!Ready() || a == 0 || b == 0 || a == b) return;
            Road r = RoadBetween(a, b);
            if (r != null)
            {
                // Only a shorter length replaces the stored one: with 40 stored, adding 30 sets
                // 30, while adding 50 returns without writing.
                if (r.Length <= length) return;
                r.Length = length;
            }
            else _roads.Add(new Road { A = a, B = b, Length = length });
            Put("roads", WriteRoads(_roads));
        }

        // --- pending links
        internal static List<Road> Pending()
        {
            return Ready() ? _pending : new List<Road>();
        }
        internal static void AddPending(long sign, long other, float length)
        {
            if (!Ready()) return;
            // No duplicate check is made, so the same pair can be queued more than once.
            _pending.Add(new Road { A = sign, B = other, Length = length });
            Put("pending", WriteRoads(_pending));
        }
        internal static void DonePending(long sign)
        {
            if (!Ready()) return;
            // Drops every pending link whose first end is this sign, and writes only when at least
            // one was removed.
            if (_pending.RemoveAll(r => r.A == sign) > 0) Put("pending", WriteRoads(_pending));
        }

        // --- animals

        internal static Dictionary<long, BeastRec> Beasts()
        {
            // Hands out the live cache, so changes made by callers are not saved until a mutator
            // writes this kind. Without a player a new empty map is returned.
            return Ready() ? _beasts : new Dictionary<long, BeastRec>();
        }
        internal static void SetBeast(BeastRec b)
        {
            // A record with the same id is replaced whole.
            if (!Ready() || b == null || b.Id == 0) return;
            _beasts[b.Id] = b;
            SaveBeasts();
        }
        internal static void ForgetBeast(long id)
        {
            if (!Ready()) return;
            if (!_beasts.Remove(id)) return;
            SaveBeasts();
        }
    }
}
