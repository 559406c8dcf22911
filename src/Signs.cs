using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BeastRoads
{
    /// <summary>
    /// The Road Sign piece: built from the game's sign on a post, put on the Hammer, and
    /// opened by interacting. Signs near the player are found and their roads gathered.
    /// </summary>
    [HarmonyPatch]
    internal static class Signs
    {
        /// <summary>
        /// This name is hashed into m_namedPrefabs and matched by IsRoadSignGhost. Renaming it
        /// changes that hash.
        /// </summary>
        internal const string PrefabName = "BeastRoads_RoadSign";

        internal const float AreaDistance = 6f;
        internal const float AreaRadius = 4.5f;

        // Signs within this range of the player are found and their roads gathered.
        internal const float SeeRange = 12f;

        private static GameObject _prefab;
        private static float _next;
        // Set in Build: which side of the board is the front (where the lettering is).
        internal static Vector3 FrontLocal = Vector3.forward;

        internal static void Update()
        {
            if (Time.time < _next)
            {
                return;
            }
            // Sign checks run at most once a second.
            _next = Time.time + 1f;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Vector3 here = player.transform.position;

            // The loop walks a copy, so RoadSign.All may change during the loop without breaking
            // it.
            foreach (RoadSign sign in RoadSign.All.ToArray())
            {
                if (sign == null || !sign.Valid || Vector3.Distance(sign.transform.position, here) > SeeRange)
                {
                    continue;
                }
                long id = sign.Id;
                // The message and pin refresh happen only when SeeSign returns true.
                if (Store.SeeSign(id, sign.transform.position, sign.Name))
                {
                    player.Message(MessageHud.MessageType.TopLeft, "Road sign found: " + sign.Name);
                    Pins.Refresh();
                }
                foreach (KeyValuePair<long, float> road in sign.SavedRoads())
                {
                    Store.AddRoad(id, road.Key, road.Value);
                }
                List<Road> pending = Store.Pending();
                bool matched = false;
                // Pending roads that start at this sign are written onto it. DonePending runs only
                // if at least one matched.
                foreach (Road r in pending.ToArray())
                {
                    if (r.A != id)
                    {
                        continue;
                    }
                    sign.SaveRoad(r.B, r.Length);
                    matched = true;
                }
                if (matched)
                {
                    Store.DonePending(id);
                }
            }

            // Forget a sign the player saw that is now gone, with its roads. Loaded areas
            // only, so a sign in an unloaded area is never forgotten.
            foreach (SignInfo info in new List<SignInfo>(Store.Signs().Values))
            {
                // A stored sign counts as gone when its area is loaded and no RoadSign with its id
                // is found.
                if (Vector3.Distance(info.Pos, here) > 9f
                    || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(info.Pos))
                {
                    continue;
                }
                if (RoadSign.Find(info.Id) == null)
                {
                    Store.ForgetSign(info.Id);
                    Pins.Refresh();
                    Plugin.Debug("[sign] '" + info.Name + "' (" + info.Id + ") at " + info.Pos.ToString("0")
                        + " is gone, forgotten with its roads");
                }
            }
        }

        /// <summary>All roads out of a sign: the stored ones and the sign's saved ones, the shorter of each.</summary>
        internal static Dictionary<long, float> RoadsFrom(long id)
        {
            Dictionary<long, float> roads = new Dictionary<long, float>();
            foreach (Road r in Store.Roads())
            {
                if (r.A == id || r.B == id)
                {
                    // If the pair is stored twice, the later road wins. Saved roads below replace
                    // a length only when shorter: stored 40 and saved 35 give 35.
                    roads[r.Other(id)] = r.Length;
                }
            }
            RoadSign s = RoadSign.Find(id);
            if (s != null)
            {
                foreach (KeyValuePair<long, float> road in s.SavedRoads())
                {
                    if (!roads.TryGetValue(road.Key, out float have) || road.Value < have)
                    {
                        roads[road.Key] = road.Value;
                    }
                }
            }
            return roads;
        }

        /// <summary>Whether a position is in the sign's area (within AreaRadius on its ground).</summary>
        internal static bool InArea(RoadSign s, Vector3 pos)
        {
            if (s == null)
            {
                return false;
            }
            // Distance is measured flat, with height checked on its own. A point 3 to the side and
            // 5 above is inside; 9 above is not.
            Vector3 d = pos - s.AreaCenter;
            d.y = 0f;
            return d.magnitude <= AreaRadius && Mathf.Abs(pos.y - s.AreaCenter.y) < 8f;
        }

        internal static string NameOf(long id)
        {
            RoadSign s = RoadSign.Find(id);
            if (s != null)
            {
                return s.Name;
            }
            SignInfo info = Store.Sign(id);
            return info != null ? info.Name : "an unknown sign";
        }

        [HarmonyPatch(typeof(Sign), "Interact")]
        [HarmonyPrefix]
        private static bool SignInteract(Sign __instance, Humanoid character, bool hold, ref bool __result)
        {
            RoadSign sign = __instance.GetComponent<RoadSign>();
            // Returning true lets the game's own Interact run for ordinary signs or when the mod
            // is disabled.
            if (sign == null || !Plugin.Enabled.Value)
            {
                return true;
            }
            // A hold or another character gets false, and the game's Interact is skipped.
            __result = false;
            if (hold || character != Player.m_localPlayer)
            {
                return false;
            }
            SignWindow.Show(sign);
            __result = true;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sign), "GetHoverText")]
        private static void SignHover(Sign __instance, ref string __result)
        {
            RoadSign sign = __instance.GetComponent<RoadSign>();
            if (sign == null || !Plugin.Enabled.Value)
            {
                return;
            }
            __result = "Road Sign\n\"" + sign.Name + "\"\n[<color=yellow><b>E</b></color>] Open";
        }

        [HarmonyPatch(typeof(Sign), "GetHoverName")]
        [HarmonyPostfix]
        private static void SignName(Sign __instance, ref string __result)
        {
            // A road sign is not an ordinary sign, whatever its board says: name it so in its own hover.
            if (__instance.GetComponent<RoadSign>() != null)
            {
                __result = "Road Sign";
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void RegisterPrefabs(ZNetScene __instance)
        {
            // Build runs once and the holder survives scene loads, but each new ZNetScene gets the
            // prefab added again.
            if (_prefab == null)
            {
                _prefab = Build(__instance);
            }
            Add(__instance, _prefab);
            Add(__instance, Deliveries.Prefab());
            if (ObjectDB.instance != null)
            {
                AddToHammer(ObjectDB.instance);
            }
        }

        private static void Add(ZNetScene scene, GameObject p)
        {
            if (p == null)
            {
                return;
            }
            if (!scene.m_prefabs.Contains(p))
            {
                scene.m_prefabs.Add(p);
            }
            // The dictionary is keyed by the stable hash of the name, so lookups by name find the
            // piece. If the field is absent or of another type, only m_prefabs gets it.
            if (AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) is Dictionary<int, GameObject> named)
            {
                named[p.name.GetStableHashCode()] = p;
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void DBAwake(ObjectDB __instance)
        {
            AddToHammer(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        private static void DBCopy(ObjectDB __instance)
        {
            AddToHammer(__instance);
        }

        /// <summary>
        /// Puts the Road Sign on the Hammer's build pieces, with its cost and workbench.
        /// </summary>
        private static void AddToHammer(ObjectDB db)
        {
            // An empty item list has nothing to look up yet. The ObjectDB Awake and CopyOtherDB
            // patches call again later.
            if (_prefab == null || db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }
            GameObject hammerObj = db.GetItemPrefab("Hammer");
            PieceTable table = hammerObj != null ? hammerObj.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                return;
            }
            // The cost and the bench are set on the prefab itself: six wood and a coal,
            // each left out when the game does not have that item.
            Piece piece = _prefab.GetComponent<Piece>();
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            AddReq(db, reqs, "Wood", 6);
            AddReq(db, reqs, "Coal", 1);
            // The list is replaced rather than added to, so repeated calls never pile up
            // requirements.
            piece.m_resources = reqs.ToArray();
            GameObject station = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            // With no workbench found, the piece needs no crafting station.
            piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            // Three callers reach this method, so the piece is added only once.
            if (!table.m_pieces.Contains(_prefab))
            {
                table.m_pieces.Add(_prefab);
            }
        }

        private static void AddReq(ObjectDB db, List<Piece.Requirement> reqs, string item, int amount)
        {
            GameObject prefab = db.GetItemPrefab(item);
            if (prefab != null)
            {
                reqs.Add(new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
            }
        }

        /// <summary>
        /// The holder: a copy of the game's own sign, its board hung on a post sized
        /// from its own meshes.
        /// </summary>
        private static GameObject Build(ZNetScene scene)
        {
            GameObject sign = scene.GetPrefab("sign");
            if (sign == null)
            {
                Plugin.Log.LogWarning("The game's sign was not found: no Road Sign piece.");
                return null;
            }
            GameObject holder = new GameObject("BeastRoads_Holder");
            // The holder stays inactive, so the copy made under it is inactive in the hierarchy
            // and its components do not wake as a live sign; the copy serves only as a template.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            GameObject part = Object.Instantiate(sign, holder.transform, false);
            part.name = PrefabName;
            GameObject board = new GameObject("board");
            board.layer = part.layer;
            Transform boardT = board.transform;
            boardT.SetParent(part.transform, false);

            // The sign's original parts move under `board`, so the board can be moved as one.
            List<Transform> kids = new List<Transform>();
            // The children are collected first because reparenting while iterating a transform
            // changes the list being walked.
            foreach (Transform t in part.transform)
            {
                if (t != boardT)
                {
                    kids.Add(t);
                }
            }
            foreach (Transform t in kids)
            {
                t.SetParent(boardT, false);
            }

            if (!MeshBounds(boardT, part.transform, out Bounds b))
            {
                // If the board has no shown meshes, use a 1 by 0.6 by 0.08 box standing 0.3 up.
                b = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(1f, 0.6f, 0.08f));
            }

            // The post: the visible parts of the game's wood pole, or a cylinder when the
            // pole has no meshes. Its local origin is its foot, so it stands on the ground
            // the sign is placed on.
            GameObject postObj = new GameObject("post");
            postObj.layer = part.layer;
            Transform postT = postObj.transform;
            postT.SetParent(part.transform, false);
            float postH = 2.2f;
            float postR = 0.1f;
            GameObject poleSrc = scene.GetPrefab("wood_pole2");
            bool made = false;
            if (poleSrc != null)
            {
                foreach (Transform src in poleSrc.transform)
                {
                    if (!src.gameObject.activeSelf)
                    {
                        continue;
                    }
                    GameObject copy = Object.Instantiate(src.gameObject, postT, false);
                    copy.name = src.name;
                    // Only the pole's visuals and colliders are wanted, so every script on the
                    // copy is removed.
                    foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        Object.DestroyImmediate(mb);
                    }
                }
                if (MeshBounds(postT, part.transform, out Bounds pb))
                {
                    // A box collider is built from the bounds only when the copied pole brings no
                    // collider of its own.
                    if (postT.GetComponentInChildren<Collider>(true) == null)
                    {
                        BoxCollider col = postObj.AddComponent<BoxCollider>();
                        col.center = pb.center;
                        col.size = pb.size;
                    }
                    // Moves the post so the bottom centre of its bounds is the origin. For
                    // example, min.y -1 and centre x 0.2 give a local position of (-0.2, 1, -z).
                    postT.localPosition = new Vector3(-pb.center.x, -pb.min.y, -pb.center.z);
                    postH = pb.size.y;
                    // The thinnest horizontal half extent, never under 0.04.
                    postR = Mathf.Max(0.04f, Mathf.Min(pb.extents.x, pb.extents.z));
                    made = true;
                }
            }
            if (!made)
            {
                GameObject pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                pole.name = "pole";
                pole.layer = part.layer;
                pole.transform.SetParent(postT, false);
                // The Unity cylinder primitive is 2 units tall with radius 0.5. A 2.2 tall post
                // with radius 0.1 is therefore centred 1.1 up and scaled (0.2, 1.1, 0.2).
                pole.transform.localPosition = new Vector3(0f, postH / 2f, 0f);
                pole.transform.localScale = new Vector3(postR * 2f, postH / 2f, postR * 2f);
            }

            // The board hangs near the top of the post, on its front side: the front is the
            // board's narrow horizontal axis, turned toward the side its lettering is on.
            Vector3 horiz = b.size.x < b.size.z ? Vector3.right : Vector3.forward;
            // The board's thickness along horiz, the smaller of its x and z sizes.
            float thickness = Mathf.Abs(Vector3.Dot(b.size, horiz));
            float front = 1f;
            Sign engSign = part.GetComponent<Sign>();
            if (engSign != null && engSign.m_textWidget != null)
            {
                Vector3 textP = part.transform.InverseTransformPoint(engSign.m_textWidget.transform.position);
                float fs = Vector3.Dot(textP - b.center, horiz);
                // If the lettering sits at the box centre it gives no side, so the front stays on
                // the positive axis.
                if (Mathf.Abs(fs) > 0.001f)
                {
                    front = Mathf.Sign(fs);
                }
            }
            FrontLocal = horiz * front;
            // Worked example: post 2.2 high with radius 0.1, board 0.6 high (extents.y 0.3) and
            // 0.08 thick gives a board centre 1.8 up and 0.1 + 0.04 + 0.01 = 0.15 out along the
            // front.
            Vector3 hangP = new Vector3(0f, postH - 0.1f - b.extents.y, 0f) + FrontLocal * (postR + thickness * 0.5f + 0.01f);
            // Subtracting the bounds centre puts the board box's centre at hangP rather than the
            // board's own origin.
            boardT.localPosition = hangP - b.center;

            Piece piece = part.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = "Road Sign";
                piece.m_description = "A sign on a post, by a stone road. Name it, record a road to another sign while riding an animal that pulls a cart, and send the animal with its cart along the road.";
                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_groundOnly = false;
            }
            if (engSign != null)
            {
                engSign.m_name = "Road Sign";
                engSign.m_characterLimit = 30;
                engSign.m_defaultText = "";
            }
            // The patches above recognise a road sign only by this component.
            part.AddComponent<RoadSign>();
            Plugin.Debug("[sign] built: board " + b.size.ToString("0.00") + ", pole top " + postH.ToString("0.00") + " r " + postR.ToString("0.00")
                + (made ? "" : " (made up)") + ", front " + FrontLocal);
            return part;
        }

        /// <summary>All the shown meshes under one transform, in the root's space, as one box.</summary>
        private static bool MeshBounds(Transform under, Transform root, out Bounds b)
        {
            b = default;
            bool any = false;
            foreach (MeshFilter mf in under.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null)
                {
                    continue;
                }
                Bounds mb = mf.sharedMesh.bounds;
                // Carries mesh-local points into the root's space through world space.
                Matrix4x4 to = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                // The bits of i pick the sign of each axis, so the eight values give all eight box
                // corners. For example, i = 5 is (+, -, +).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 w = to.MultiplyPoint3x4(c);
                    if (!any)
                    {
                        // Start from the first corner so the default box at the origin is never
                        // included.
                        b = new Bounds(w, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(w);
                    }
                }
            }
            return any;
        }

        internal static bool IsRoadSignGhost(GameObject g)
        {
            // StartsWith also matches instances whose names carry a suffix, such as Unity's
            // "(Clone)".
            return g != null && g.name.StartsWith(PrefabName);
        }
    }
}
