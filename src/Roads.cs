/*
 * Runs one road recording at a time from static state: Start creates the record, and Update polls
 * four times a second, first waiting for the player to ride a hitched animal, then summing
 * horizontal distance while checking that the mount or its cart stays over stone flooring or
 * blue-painted terrain. When the mount enters another sign's area after at least MinLength metres,
 * Finish writes the road to Store and to both signs. OnGUI and ShowAhead draw progress and the
 * target ring from the same state.
 */
using UnityEngine;

namespace BeastRoads
{
    // Records a road: starting at one sign, the player rides a cart-pulling animal along a
    // stone road until it reaches another sign's area. The road is then stored on both signs.
    internal static class Roads
    {
        /// <summary>
        /// Seconds in a row the mount and its cart may be off the road; any on-road tick resets the
        /// count to zero.
        /// </summary>
        private const float OffLimit = 30f;
        /// <summary>
        /// Seconds from Start the player has to mount; it is only checked before riding begins.
        /// </summary>
        private const float WaitLimit = 180f;
        /// <summary>
        /// Signs whose area center is within this many metres count as the target ahead.
        /// </summary>
        private const float ShowRange = 40f;
        /// <summary>
        /// Metres that must be travelled before arriving at a sign's area finishes the road.
        /// </summary>
        private const float MinLength = 20f;

        /// <summary>
        /// Riding is set once a mount is first seen and never cleared; Off counts seconds off the
        /// road; Length sums horizontal metres from Last, the previous sampled position.
        /// </summary>
        private class Rec
        {
            public long From;
            public string FromName;
            public Vector3 FromPos;
            public float Started;
            public float LastTick;
            public float Off;
            public bool Riding;
            public float Length;
            public Vector3 Last;
        }

        /// <summary>
        /// Null when idle; Start replaces a running record without any message.
        /// </summary>
        private static Rec _rec;
        private static RoadSign _ahead;
        private static float _next;
        /// <summary>
        /// Zero means the mask has not been built yet.
        /// </summary>
        private static int _roadMask;
        private static GUIStyle _style;
        private static GUIStyle _warn;

        internal static void ShowAhead()
        {
            if (_rec == null || _ahead == null || !_ahead.Valid) return;
            Ring.Show(_ahead.AreaCenter, Signs.AreaRadius);
        }

        internal static bool RecordingFrom(long id)
        {
            return _rec != null && _rec.From == id;
        }

        internal static bool Recording { get { return _rec != null; } }

        internal static void Start(Player p, RoadSign s)
        {
            _rec = new Rec
            {
                From = s.Id,
                FromName = s.Name,
                FromPos = s.transform.position,
                Started = Time.time,
                LastTick = Time.time
            };
            Plugin.Say(p, "Ride your animal that pulls a cart along a stone road to another road sign.");
            Plugin.Debug("[road] waiting to record from '" + s.Name + "'");
        }

        internal static void Cancel(string why)
        {
            if (_rec == null) return;
            if (why != null) Plugin.Say(Player.m_localPlayer, why);
            Plugin.Debug("[road] cancelled: " + why);
            _rec = null;
        }

        // The hitched animal the player is riding, if any.
        private static Character Mount(Player p)
        {
            // Scans every character on each call and returns the first non-player hitched one
            // whose rider id matches the player.
            long id = p.GetPlayerID();
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsPlayer() && BK.Rider(c) == id && Hitch.IsHitched(c)) return c;
            return null;
        }

        internal static bool OnRoad(Vector3 pos)
        {
            if (_roadMask == 0) _roadMask = LayerMask.GetMask("terrain", "piece");
            RaycastHit hit;
            // The ray starts 1.5 m above the position and reaches 4 m down, so surfaces down to
            // 2.5 m below count; trigger colliders are ignored.
            if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out hit, 4f, _roadMask, QueryTriggerInteraction.Ignore))
            {
                Piece piece = hit.collider.GetComponentInParent<Piece>();
                // When the hit belongs to a piece, the piece alone decides, so a non-road piece
                // returns false even over painted ground.
                if (piece != null) return IsRoadPiece(piece);
            }
            // With no hit, or a hit without a Piece, the terrain paint decides.
            return Paved(pos);
        }

        internal static bool Paved(Vector3 pos)
        {
            Heightmap hm = Heightmap.FindHeightmap(pos);
            // A blue paint channel above 0.5 counts as paved.
            return hm != null && hm.GetPaintMask(pos).b > 0.5f;
        }

        internal static bool IsRoadPiece(Piece p)
        {
            // Case-insensitive substring match, so any prefab whose name contains one of these
            // parts counts.
            string name = Utils.GetPrefabName(p.gameObject).ToLowerInvariant();
            return name.Contains("stone_floor") || name.Contains("marble_floor") ||
                name.Contains("grausten_floor") || name.Contains("stone_stair");
        }

        internal static void Update()
        {
            if (_rec == null || Time.time < _next) return;
            // Polls every 0.25 s; dt is measured from LastTick, so a late tick still adds the real
            // elapsed time.
            _next = Time.time + 0.25f;
            float dt = Time.time - _rec.LastTick;
            _rec.LastTick = Time.time;

            Player player = Player.m_localPlayer;
            // A missing or dead player drops the recording silently.
            if (player == null || player.IsDead())
            {
                _rec = null;
                return;
            }

            Character mount = Mount(player);
            if (!_rec.Riding)
            {
                // The first tick with a mount only starts riding and sets Last to the mount's
                // position, so distance is measured from there.
                if (mount != null)
                {
                    _rec.Riding = true;
                    _rec.Last = mount.transform.position;
                    Plugin.Say(player, "Recording the road from " + _rec.FromName + ". Stay on the road.");
                    return;
                }
                if (Time.time - _rec.Started > WaitLimit)
                    Cancel("Road recording stopped: you didn't ride an animal that pulls a cart.");
                return;
            }

            // If the player dismounts, the player's position is sampled and onRoad stays false, so
            // Off grows and no arrival is checked.
            Vector3 pos = mount != null ? mount.transform.position : player.transform.position;
            bool onRoad = false;
            if (mount != null)
            {
                onRoad = OnRoad(pos);
                if (!onRoad)
                {
                    Vagon cart = Hitch.CartOf(mount);
                    // The cart is tried only when the mount itself is off the road, so either one
                    // being on it is enough.
                    onRoad = cart != null && OnRoad(cart.transform.position);
                }
            }
            // Example: with 0.25 s ticks, about 121 off-road ticks in a row push Off past 30 and
            // cancel.
            _rec.Off = onRoad ? 0f : _rec.Off + dt;
            if (_rec.Off > OffLimit)
            {
                Cancel("Road recording stopped: you left the road for too long.");
                return;
            }

            Vector3 step = pos - _rec.Last;
            step.y = 0f;
            // A horizontal jump over 40 m between two ticks cancels instead of being added to the
            // length.
            if (step.magnitude > 40f)
            {
                Cancel("Road recording stopped: you went too far at once.");
                return;
            }
            _rec.Length += step.magnitude;
            _rec.Last = pos;
            if (mount == null) return;

            RoadSign nearest = null;
            // Starting at ShowRange limits the search to signs within 40 m; with <=, an equal
            // distance goes to the later sign in the list.
            float best = ShowRange;
            foreach (RoadSign s in RoadSign.All)
            {
                if (s == null || !s.Valid) continue;
                float dist = Vector3.Distance(s.AreaCenter, pos);
                // Id is read only for signs in range, because && short-circuits, but that read may
                // give such a sign an id.
                if (dist <= best && s.Id != _rec.From)
                {
                    best = dist;
                    nearest = s;
                }
            }
            _ahead = nearest;
            // Finishing needs a mount, enough length and the position inside the sign's area as
            // Signs judges it.
            if (nearest != null && _rec.Length >= MinLength && Signs.InArea(nearest, pos))
            {
                _ahead = null;
                Finish(player, nearest);
            }
        }

        private static void Finish(Player p, RoadSign to)
        {
            Rec rec = _rec;
            // The record is cleared before writing, so the recording ends whatever the writes do.
            _rec = null;
            long from = rec.From;
            long toId = to.Id;
            // The length is the larger of the ridden distance and the straight distance between
            // sign pivots: ridden 35 m with signs 50 m apart gives 50.
            float length = Mathf.Max(rec.Length, Vector3.Distance(rec.FromPos, to.transform.position));

            Store.SeeSign(toId, to.transform.position, to.Name);
            Store.AddRoad(from, toId, length);
            // The end sign is always updated; the start sign only if it is loaded, otherwise the
            // road goes to Store.AddPending.
            to.SaveRoad(from, length);
            RoadSign start = RoadSign.Find(from);
            if (start != null) start.SaveRoad(toId, length);
            else Store.AddPending(from, toId, length);
            Pins.Refresh();

            Plugin.Say(p, "Road registered: " + rec.FromName + " - " + to.Name + ", " + Mathf.RoundToInt(length) +
                " m. Animals can now be sent between them.");
            Plugin.Debug("[road] " + rec.FromName + " (" + from + ") <-> " + to.Name + " (" + toId + "), " +
                length.ToString("0") + " m");
        }

        internal static void OnGUI()
        {
            if (_rec == null || Player.m_localPlayer == null) return;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 20,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                _style.normal.textColor = new Color(1f, 0.82f, 0.45f);
                _warn = new GUIStyle(_style);
                _warn.normal.textColor = new Color(1f, 0.45f, 0.35f);
            }

            // Drawing is scaled to a 1080-pixel-high reference and width is divided by scale so
            // labels span the screen; on a 2160-high screen, y 120 lands at 240 pixels.
            float scale = Screen.height / 1080f;
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float width = Screen.width / scale;
            Rect line = new Rect(0f, 120f, width, 30f);
            if (!_rec.Riding)
            {
                GUI.Label(line, "Road from " + _rec.FromName + ": ride your animal that pulls a cart", _style);
            }
            else
            {
                GUI.Label(line, "Recording road from " + _rec.FromName + "  ·  " + Mathf.RoundToInt(_rec.Length) + " m", _style);
                // Since one off-road tick adds about 0.25 s, the warning appears from the second
                // one in a row; Off at 12.4 shows 18 s.
                if (_rec.Off > 0.3f)
                    GUI.Label(new Rect(0f, 152f, width, 30f),
                        "Off the road! Back on it within " + Mathf.CeilToInt(OffLimit - _rec.Off) + " s", _warn);
            }
            // The matrix is restored so other GUI drawing is not scaled.
            GUI.matrix = old;
        }
    }
}
