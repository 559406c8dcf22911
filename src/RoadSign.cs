/*
 * Wraps a sign object as a road endpoint: a static registry of loaded instances, an id created on
 * first read and kept in the networked object's data, a display name taken from the sign text, a
 * flattened front direction that places the area center, and a road list stored as one delimited
 * string. Roads scans the registry while recording and calls SaveRoad on both ends when a road is
 * finished.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BeastRoads
{
    // A road sign is a trail marker: your animals travel between marked destinations, and a
    // beast only crosses between two signs when a marked road connects them.
    //
    // The sign's front is the side its text faces; its area sits in front of the plank.
    internal class RoadSign : MonoBehaviour
    {
        /// <summary>
        /// Filled in Awake only when the net view already has a ZDO, and emptied in OnDestroy, so
        /// it holds loaded signs only; Find and Roads.Update scan it linearly.
        /// </summary>
        internal static readonly List<RoadSign> All = new List<RoadSign>();
        /// <summary>
        /// The id and the road string live in the ZDO under these hashed keys rather than in
        /// fields, so they persist with the networked object.
        /// </summary>
        internal static readonly int IdKey = "BeastRoads_signId".GetStableHashCode();
        internal static readonly int RoadsKey = "BeastRoads_roads".GetStableHashCode();

        private ZNetView _nv;
        private Sign _sign;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _sign = GetComponent<Sign>();
            // A sign without a ZDO at Awake never enters the registry.
            if (_nv != null && _nv.GetZDO() != null) All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        internal bool Valid { get { return _nv != null && _nv.IsValid(); } }

        // The sign's own text part.
        internal Sign Sign { get { return _sign; } }

        internal long Id
        {
            get
            {
                // An invalid sign reports 0, which SaveRoad and Find treat as no sign.
                if (!Valid) return 0;
                long id = _nv.GetZDO().GetLong(IdKey, 0L);
                // A stored 0 means no id yet; one is created and written on first read, claiming
                // ownership first, so merely reading Id can move ZDO ownership.
                if (id == 0)
                {
                    if (!_nv.IsOwner()) _nv.ClaimOwnership();
                    id = Beasts.NewId();
                    _nv.GetZDO().Set(IdKey, id);
                }
                return id;
            }
        }

        internal string Name
        {
            get
            {
                string t = _sign != null ? _sign.GetText() : "";
                t = Store.Clean(t);
                // Name falls back to a placeholder when the cleaned text is empty, while Named
                // reports the same test without the fallback.
                return t.Length > 0 ? t : "Unnamed sign";
            }
        }

        internal bool Named { get { return _sign != null && Store.Clean(_sign.GetText()).Length > 0; } }

        // Front in world space, from the plank's own placement.
        internal Vector3 Front
        {
            get
            {
                Vector3 f = transform.TransformDirection(Signs.FrontLocal);
                // Dropping Y keeps the front horizontal on a tilted plank; if almost nothing is
                // left (squared length under 0.001), transform.forward is used instead.
                f.y = 0f;
                return f.sqrMagnitude < 0.001f ? transform.forward : f.normalized;
            }
        }

        /// <summary>
        /// The area center sits AreaDistance along the flattened front, at the pivot's height.
        /// </summary>
        internal Vector3 AreaCenter { get { return transform.position + Front * Signs.AreaDistance; } }

        internal Dictionary<long, float> SavedRoads()
        {
            Dictionary<long, float> d = new Dictionary<long, float>();
            if (!Valid) return d;
            // The format is "id|length;id|length"; entries that fail to parse, including the
            // single empty entry from an empty string, are skipped, and a repeated id keeps its
            // last entry. Example: "42|55.3;7|120" gives {42: 55.3, 7: 120}.
            string data = _nv.GetZDO().GetString(RoadsKey, "");
            foreach (string entry in data.Split(';'))
            {
                string[] a = entry.Split('|');
                long other;
                float len;
                if (a.Length >= 2 && long.TryParse(a[0], out other) && float.TryParse(a[1],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out len)) d[other] = len;
            }
            return d;
        }

        internal void SaveRoad(long other, float length)
        {
            if (!Valid || other == 0) return;
            Dictionary<long, float> d = SavedRoads();
            float current;
            // Only the shortest length per road is kept: with 50 stored, a new 60 returns here,
            // while a new 40 replaces it.
            if (d.TryGetValue(other, out current) && current <= length) return;
            d[other] = length;
            List<string> parts = new List<string>();
            foreach (KeyValuePair<long, float> kv in d)
                parts.Add(kv.Key + "|" + kv.Value.ToString("0.#", CultureInfo.InvariantCulture));
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            _nv.GetZDO().Set(RoadsKey, string.Join(";", parts.ToArray()));
        }

        // Find a loaded sign by id (zones holding unloaded signs won't show here).
        internal static RoadSign Find(long id)
        {
            // Find compares the raw ZDO value instead of calling Id, so searching never creates
            // ids or claims ownership.
            if (id == 0) return null;
            foreach (RoadSign s in All)
                if (s != null && s.Valid && s._nv.GetZDO().GetLong(IdKey, 0L) == id) return s;
            return null;
        }
    }
}
