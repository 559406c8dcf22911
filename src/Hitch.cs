/*
 * Hitches a tamed beast to a cart (Vagon) by building a ConfigurableJoint from the cart's attach
 * point to an anchor on the beast, and stores that joint where the game keeps its own attach
 * joint. The link lives in ZDO values: the cart holds its own id, the beast's id and the anchor,
 * and the beast holds the cart's id, so any client can find the pair again. TryHitch writes these
 * values and joins the two. Update then visits every cart at most five times a second: whoever
 * owns the beast rebuilds, paces and watches the joint, and a cart owner who does not own the
 * beast drops its copy. Clear undoes both sides, and the Harmony patches bend the game's detach,
 * attach, mass, interact, AI and hover code around hitched carts.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BeastRoads
{
    // A tamed lox, bear or asksvin hitched to a cart. The cart is joined to the
    // beast with a joint of the mod's own, and the anchor on the beast is kept on
    // the cart's ZDO, so whoever owns the beast can rebuild the joint from it.
    [HarmonyPatch]
    static class Hitch
    {
        /// <summary>
        /// Cart ZDO values. CartIdKey is the cart's own id, made once and kept across hitches.
        /// BeastKey is the id of the pulling beast, 0 when none. AnchorKey is the hitch point in
        /// the beast's local space, Vector3.zero when none. GetStableHashCode gives every client
        /// the same key for the same string.
        /// </summary>
        public static readonly int CartIdKey = "BeastRoads_cartId".GetStableHashCode();
        public static readonly int BeastKey = "BeastRoads_beast".GetStableHashCode();
        public static readonly int AnchorKey = "BeastRoads_anchor".GetStableHashCode();

        /// <summary>
        /// Join compares this with the distance between the cart's attach point and the anchor's
        /// world position. When a rebuild fails this check, EachCart unhitches the pair.
        /// </summary>
        const float MaxGap = 4.0f;        // farther apart than this, the joint is not built
        /// <summary>
        /// Read only by CanAttachPre, which reports a beast-pulled cart as no longer attachable
        /// once the gap reaches 10 m.
        /// </summary>
        const float LooseGap = 10.0f;     // farther apart than this, the cart is no longer attached
        /// <summary>
        /// CartInteract uses this as the seconds E must be held. Watch reuses the same value as its
        /// stuck speed in m/s, its stuck time and the height of its forward ray.
        /// </summary>
        const float HoldToUnhitch = 0.6f;
        /// <summary>
        /// OnMyRope's search radius in metres. The comparison is strict, so a beast exactly 20 m
        /// away is not picked.
        /// </summary>
        const float LeadRange = 20f;
        /// <summary>
        /// Used by Weigh. With a cart base mass of 30, the beast is brought up to at least 120 in
        /// total.
        /// </summary>
        const float PullMassTimes = 4f;
        /// <summary>
        /// Relative speed in m/s below which CartKnock ignores a hitched cart's collisions.
        /// </summary>
        const float CrashSpeed = 8f;

        /// <summary>
        /// True only while Clear calls the game's Detach. It tells DetachPre to let Detach run
        /// without redoing the hitch bookkeeping that Clear does itself.
        /// </summary>
        static bool _unhitching;
        /// <summary>
        /// Set to Time.frameCount on the frame PlayerInteract turns E on a cart into a hitch
        /// attempt.
        /// </summary>
        public static int HandledFrame = -1;

        // Non-public members of the game, looked up once by name.
        static readonly FieldInfo JointF = AccessTools.Field(typeof(Vagon), "m_attachJoin");
        static readonly FieldInfo AttachedF = AccessTools.Field(typeof(Vagon), "m_attachedObject");
        static readonly FieldInfo InstancesF = AccessTools.Field(typeof(Vagon), "m_instances");
        static readonly FieldInfo LineF = AccessTools.Field(typeof(Vagon), "m_lineRenderer");
        /// <summary>
        /// Watch reads the beast's wanted move direction through this field to tell trying to move
        /// from standing.
        /// </summary>
        static readonly FieldInfo MoveDirF = AccessTools.Field(typeof(Character), "m_moveDir");
        static readonly Func<BaseAI, ZNetView> AIView = Getter();
        /// <summary>
        /// Builds a fast reader for BaseAI's non-public m_nview by compiling an expression tree
        /// once. If compiling throws, it falls back to a plain reflection read that returns null
        /// for a null AI. Stand and Still call it on every AI update.
        /// </summary>
        static Func<BaseAI, ZNetView> Getter()
        {
            FieldInfo f = AccessTools.Field(typeof(BaseAI), "m_nview");
            try
            {
                ParameterExpression o = Expression.Parameter(typeof(BaseAI), "o");
                return Expression.Lambda<Func<BaseAI, ZNetView>>(
                        Expression.Field(o, f), o).Compile();
            }
            catch (Exception)
            {
                return x => x != null ? (ZNetView)f.GetValue(x) : null;
            }
        }
        /// <summary>
        /// Clear and DetachAllPre invoke DetachM, UpdateMassPre invokes SetMassM and TryHitch
        /// invokes UpdateMassM; each of these calls is skipped when its lookup came back null.
        /// </summary>
        static readonly MethodInfo DetachM = AccessTools.Method(typeof(Vagon), "Detach");
        static readonly MethodInfo SetMassM = AccessTools.Method(typeof(Vagon), "SetMass");
        static readonly MethodInfo UpdateMassM = AccessTools.Method(typeof(Vagon), "UpdateMass");

        /// <summary>
        /// Reads the game's static list of live carts. When the field or the list is missing, it
        /// returns a new empty list, so callers can always iterate. Callers that may detach carts
        /// while looping take a ToArray copy first.
        /// </summary>
        public static List<Vagon> Carts()
        {
            List<Vagon> all = InstancesF != null ? InstancesF.GetValue(null) as List<Vagon> : null;
            return all != null ? all : new List<Vagon>();
        }

        /// <summary>
        /// These three return 0 or Vector3.zero when the cart has no ZDO, the same values that mean
        /// "not hitched" and "no stored anchor".
        /// </summary>
        public static long BeastOf(Vagon v)
        {
            ZDO z = BK.Zdo(v);
            return z != null ? z.GetLong(BeastKey) : 0L;
        }
        public static long CartIdOf(Vagon v)
        {
            ZDO z = BK.Zdo(v);
            return z != null ? z.GetLong(CartIdKey) : 0L;
        }
        public static Vector3 AnchorOf(Vagon v)
        {
            ZDO z = BK.Zdo(v);
            return z != null ? z.GetVec3(AnchorKey, Vector3.zero) : Vector3.zero;
        }

        /// <summary>
        /// Reads the beast's own side of the link, so it works without finding the cart.
        /// </summary>
        public static bool IsHitched(Character c)
        {
            ZDO z = BK.Zdo(c);
            return z != null && z.GetLong(Beasts.CartKey) != 0;
        }
        /// <summary>
        /// Scans every cart for one whose BeastKey equals this beast's id, and returns the first
        /// match in list order. A beast with id 0 never matches, because 0 means "no beast" on a
        /// cart.
        /// </summary>
        public static Vagon CartOf(Character c)
        {
            long id = Beasts.Id(c);
            if (id == 0) return null;
            foreach (Vagon v in Carts())
            {
                if (v != null && BeastOf(v) == id) return v;
            }
            return null;
        }

        /// <summary>
        /// Null when the cart or its container is missing; Used and Limit then fall back to their
        /// defaults.
        /// </summary>
        static Inventory Inv(Vagon v)
        {
            return v != null && v.m_container != null ? v.m_container.GetInventory() : null;
        }

        /// <summary>
        /// Counts the item entries in the cart's inventory, which Limit and TooFull weigh against
        /// slots; 0 when there is no inventory.
        /// </summary>
        public static int Used(Vagon v)
        {
            Inventory inv = Inv(v);
            return inv != null ? inv.GetAllItems().Count : 0;
        }
        /// <summary>
        /// Capacity is the grid's width times height, or 18 when there is no inventory. A kind's
        /// positive Slots value caps it. For a 6x3 grid (18), Slots 12 gives 12, Slots 20 gives 18,
        /// and Slots 0 gives 18.
        /// </summary>
        public static int Limit(Vagon v, Kind k)
        {
            Inventory inv = Inv(v);
            int all = inv != null ? inv.GetWidth() * inv.GetHeight() : 18;
            return k != null && k.Slots > 0 ? Mathf.Min(k.Slots, all) : all;
        }

        // Whether the cart holds more than the beast may pull.
        public static bool TooFull(Vagon v, Character c)
        {
            // False for a character with no Kind. With 13 items and a limit of 12 it is true; at
            // exactly 12 it is still false.
            Kind k = Beasts.KindOf(c);
            return k != null && Used(v) > Limit(v, k);
        }
        /// <summary>
        /// For example "7 / 12 slots". CartHover and the hitch debug line show it.
        /// </summary>
        public static string Load(Vagon v, Kind k)
        {
            return Used(v) + " / " + Limit(v, k) + " slots";
        }

        /// <summary>
        /// Returns the stored reference even after Unity has destroyed the joint. Callers compare
        /// it as object to tell "never built" apart from "built and destroyed".
        /// </summary>
        static ConfigurableJoint Joint(Vagon v)
        {
            return JointF != null ? JointF.GetValue(v) as ConfigurableJoint : null;
        }

        // The nearest hitchable beast of mine close by, for E on the cart.
        public static Character OnMyRope(Player p, Vagon v)
        {
            // Only non-player characters that Beasts.CanPull accepts and whose holder id equals
            // this player's id count. The bound shrinks to each closer find, and a tie keeps the
            // one found first.
            if (p == null || v == null) return null;
            long me = p.GetPlayerID();
            Character best = null;
            float bd = LeadRange;
            foreach (Character co in Character.GetAllCharacters())
            {
                if (co == null || co.IsPlayer()) continue;
                if (!Beasts.CanPull(co)) continue;
                if (BK.Holder(co) != me) continue;
                float d = Vector3.Distance(co.transform.position, v.transform.position);
                if (d >= bd) continue;
                bd = d;
                best = co;
            }
            return best;
        }

        /// <summary>
        /// Drops the height and normalises. A vector shorter than 0.01 m (squared length under
        /// 0.0001) gives Vector3.forward, so LookRotation and placement never get a zero direction.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        /// <summary>
        /// 0 means the mask has not been built yet. GroundMask fills it on first use and reuses it
        /// afterwards.
        /// </summary>
        static int _groundMask;
        public static int GroundMask()
        {
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            return _groundMask;
        }

        // The ground height under a place: a ray down first, then the terrain,
        // then the fallback.
        public static float Ground(Vector3 at, float fallback)
        {
            // The ray starts 3 m above the point and runs 10 m, so it finds surfaces from 3 m
            // above to 7 m below. Triggers are ignored.
            RaycastHit h;
            if (Physics.Raycast(at + Vector3.up * 3, Vector3.down, out h, 10, GroundMask(), QueryTriggerInteraction.Ignore))
                return h.point.y;
            if (ZoneSystem.instance != null)
                return ZoneSystem.instance.GetGroundHeight(at);
            return fallback;
        }

        // How far behind a beast's middle its body reaches.
        public static float RearOf(Character c)
        {
            // When the capsule lies along z (direction 2), half its height is the reach; otherwise
            // its radius is. The centre's z offset is subtracted and the result is scaled by the z
            // scale, with a floor of 0.3, or 1.2 when there is no capsule. For height 3 along z,
            // centre z 0.2 and scale 1, the result is 1.3.
            CapsuleCollider capsule = c.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                float radius = capsule.direction == 2 ? capsule.height * 0.5f : capsule.radius;
                return Mathf.Max(0.3f, (radius - capsule.center.z) * c.transform.lossyScale.z);
            }
            return 1.2f;
        }

        // How far a beast's flank is from its middle, from its capsule.
        public static float FlankOf(Character c)
        {
            // Radius times x scale, trimmed to 95 percent and kept between 0.3 and 1.6 (0.6 with
            // no capsule). Radius 1 at scale 1.2 gives 1.14.
            CapsuleCollider capsule = c.GetComponent<CapsuleCollider>();
            float flank = capsule != null ? capsule.radius * c.transform.lossyScale.x : 0.6f;
            return Mathf.Clamp(flank * 0.95f, 0.3f, 1.6f);
        }

        // The outermost point of a beast's body on one side, found from 3 metres
        // further out on that side.
        public static Vector3 OnBody(Character c, Vector3 middle, Vector3 side, float half)
        {
            // Each enabled solid collider is probed with a ray aimed back at the middle, and the
            // collider's closest point is used when the ray misses. Non-convex mesh colliders are
            // skipped, because Unity's ClosestPoint needs a convex mesh. The probe point nearest
            // the outside start wins; with no usable collider, the result is the plain middle plus
            // half along the side.
            Vector3 at = middle + side * (half + 3f);
            Vector3 outer = middle + side * half;
            float best = float.MaxValue;
            foreach (Collider co in c.GetComponentsInChildren<Collider>())
            {
                if (co == null || co.isTrigger || !co.enabled) continue;
                if (co is MeshCollider && !((MeshCollider)co).convex) continue;
                Vector3 q;
                RaycastHit hit;
                if (co.Raycast(new Ray(at, -side), out hit, half + 3f)) q = hit.point;
                else q = co.ClosestPoint(at);
                float d = Vector3.Distance(q, at);
                if (d < best) { best = d; outer = q; }
            }
            return outer;
        }

        /// <summary>
        /// Radius times x scale at 60 percent, kept between 0.25 and 1.2 (0.6 before trimming when
        /// there is no capsule). Radius 1 at scale 1 gives 0.6.
        /// </summary>
        public static float HalfWidthOf(Character c)
        {
            CapsuleCollider capsule = c.GetComponent<CapsuleCollider>();
            float depth = capsule != null ? capsule.radius * c.transform.lossyScale.x : 0.6f;
            return Mathf.Clamp(depth * 0.6f, 0.25f, 1.2f);
        }

        // Puts the beast at a place, on its transform, its rigidbody and its ZDO alike.
        public static void Place(Character c, Vector3 at, Quaternion rot)
        {
            // All three are set so physics, rendering and other clients agree at once. Zeroing the
            // velocity stops the beast from carrying old motion into the new spot.
            c.transform.position = at;
            c.transform.rotation = rot;
            Rigidbody rb = c.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = at;
                rb.rotation = rot;
                rb.linearVelocity = Vector3.zero;
            }
            ZDO z = BK.Zdo(c);
            if (z != null)
            {
                z.SetPosition(at);
                z.SetRotation(rot);
            }
        }

        // Hitch a tamed beast in front of a cart, facing away from it, with the
        // anchor on the beast where the cart's attach point is.
        public static void TryHitch(Player p, Vagon v, Character c)
        {
            // The checks run in a fixed order and the first failing one is told to the player
            // through Refuse. A cart whose recorded beast cannot be found counts as free. A cart
            // attached with no beast id is taken to be pulled by a player.
            Kind kind = Beasts.KindOf(c);
            string name = Beasts.Name(c);
            if (kind == null || !c.IsTamed())
            {
                Refuse(p, c, "Only a tamed lox, bear or asksvin can pull a cart.");
                return;
            }
            if (BK.Ridden(c))
            {
                Refuse(p, c, "Get off " + name + " first.");
                return;
            }
            if (v.transform.up.y < 0.5f)
            {
                Refuse(p, c, "Set the cart upright first.");
                return;
            }
            if (BeastOf(v) != 0 && Beasts.Find(BeastOf(v)) != null)
            {
                Refuse(p, c, "Another animal already pulls this cart.");
                return;
            }
            if (v.IsAttached() && BeastOf(v) == 0)
            {
                Refuse(p, c, "Someone is pulling this cart.");
                return;
            }
            Vagon already = CartOf(c);
            if (already != null && already != v)
            {
                Refuse(p, c, name + " already pulls another cart.");
                return;
            }
            if (Used(v) > Limit(v, kind))
            {
                Refuse(p, c, "Too much for " + name + ": the cart uses " + Used(v) + " slots, a " + kind.Name.ToLower() + " pulls at most " + Limit(v, kind) + ". Take some out first.");
                return;
            }
            // Both objects are claimed so that this client may write their ZDOs and own the
            // joint's simulation; EachCart later keeps the cart owned by whoever owns the beast.
            ZNetView cv = BK.View(v);
            ZNetView bv = BK.View(c);
            if (!cv.IsOwner()) cv.ClaimOwnership();
            if (!bv.IsOwner()) bv.ClaimOwnership();
            BK.LetGo(c);

            // The beast stands just past the cart's attach point, facing away from the cart.
            Vector3 hitch = v.m_attachPoint.position;
            // away points horizontally from the cart's centre to its attach point. The beast's
            // middle goes RearOf plus 0.25 m beyond the attach point, 0.05 m above the ground,
            // facing away. With RearOf 1.3, the middle stands 1.55 m out, so the anchor comes out
            // at about z = -1.55 in the beast's space.
            Vector3 away = Flat(hitch - v.transform.position);
            Vector3 at = hitch + away * (RearOf(c) + 0.25f);
            at.y = Ground(at, c.transform.position.y) + 0.05f;
            Place(c, at, Quaternion.LookRotation(away));
            Vector3 anchor = c.transform.InverseTransformPoint(hitch);
            anchor.y = Mathf.Max(anchor.y, HoldHeight(v));

            // The cart id is made once and then kept. Release must run before BeastKey is
            // overwritten, because it needs the previous beast's id to clear that beast's stored
            // link to this cart.
            long beast = Beasts.EnsureId(c);
            ZDO cz = cv.GetZDO();
            long cartId = cz.GetLong(CartIdKey);
            if (cartId == 0)
            {
                cartId = Beasts.NewId();
                cz.Set(CartIdKey, cartId);
            }
            Release(cz.GetLong(BeastKey), cartId);
            cz.Set(BeastKey, beast);
            cz.Set(AnchorKey, anchor);
            // The beast's side of the link is written before Join. UpdateMass is then invoked so
            // UpdateMassPre can apply the beast-pulled mass rule straight away.
            BK.View(c).GetZDO().Set(Beasts.CartKey, cartId);
            Join(v, c);
            if (UpdateMassM != null) UpdateMassM.Invoke(v, null);
            Plugin.Say(p, name + " is hitched to the cart. Ride it to pull the cart.");
            Plugin.Debug("[hitch] " + c.name + " speeds: walk " + c.m_walkSpeed.ToString("0.0") + ", jog " + c.m_speed.ToString("0.0") + ", run " + c.m_runSpeed.ToString("0.0") + " m/s");
            Plugin.Debug("[hitch] " + c.name + " (" + beast + ") to cart " + cartId + ", rear " + RearOf(c).ToString("0.00") + ", anchor " + anchor.ToString("0.00") + ", load " + Load(v, kind));
        }

        /// <summary>
        /// Tells the player why, and logs which beast was refused; a null beast shows as "?".
        /// </summary>
        static void Refuse(Player p, Character c, string why)
        {
            Plugin.Say(p, why);
            Plugin.Debug("[hitch] not hitched (" + (c != null ? c.name : "?") + "): " + why);
        }

        // Let the beast go. With the lasso in hand it goes on the lasso.
        public static void Unhitch(Player p, Character c)
        {
            // The cart is looked up before Clear erases the link, since Clear needs it. A null
            // player still unhitches, but gets no message and no lasso.
            Vagon v = CartOf(c);
            Clear(v, c);
            if (p != null)
            {
                if (BK.LassoInHand(p))
                {
                    BK.OnRope(c, p);
                    Plugin.Say(p, "You unhitch " + Beasts.Name(c) + ". It's on your lasso.");
                }
                else
                    Plugin.Say(p, "You unhitch " + Beasts.Name(c) + ".");
            }
            Plugin.Debug("[hitch] unhitched " + (c != null ? c.name : "?"));
        }

        /// <summary>
        /// Either side may be null. With a null beast, the beast is taken to be out of reach, so
        /// Release clears its stored ZDO instead. That must happen before BeastKey is zeroed,
        /// because it reads BeastOf.
        /// </summary>
        public static void Clear(Vagon v, Character c)
        {
            if (v != null)
            {
                ZNetView vv = BK.View(v);
                if (vv != null && vv.IsValid())
                {
                    if (!vv.IsOwner()) vv.ClaimOwnership();
                    // The try/finally resets the flag even if Detach throws. Otherwise every later
                    // Detach would skip DetachPre's bookkeeping.
                    _unhitching = true;
                    try
                    {
                        if (DetachM != null) DetachM.Invoke(v, null);
                    }
                    finally { _unhitching = false; }
                    if (c == null) Release(BeastOf(v), CartIdOf(v));
                    vv.GetZDO().Set(BeastKey, 0L);
                    vv.GetZDO().Set(AnchorKey, Vector3.zero);
                }
            }
            if (c != null)
            {
                ZNetView cv = BK.View(c);
                if (cv != null && cv.IsValid())
                {
                    if (!cv.IsOwner()) cv.ClaimOwnership();
                    cv.GetZDO().Set(Beasts.CartKey, 0L);
                }
            }
        }

        // A beast out of range that pulled this cart keeps the cart's id in its ZDO, and would
        // stand hitched to nothing once back, so the id is cleared there.
        static void Release(long beast, long cart)
        {
            // Does nothing for beast id 0 or when Deliveries.Zdos gives null. Only ZDOs whose
            // beast id and cart id both match are changed, so a beast that has since moved to
            // another cart keeps its link. Ownership is taken through this session's id before
            // each write.
            var zdos = beast != 0 ? Deliveries.Zdos() : null;
            if (zdos == null) return;
            foreach (ZDO z in zdos.Values)
            {
                if (z == null || z.GetLong(Beasts.IdKey, 0L) != beast || z.GetLong(Beasts.CartKey, 0L) != cart) continue;
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(Beasts.CartKey, 0L);
            }
        }

        // A joint of the mod's own, from the cart's attach point to the anchor on the
        // beast, put where the game keeps its own attach joint.
        static bool Join(Vagon v, Character c)
        {
            // The stored anchor is used when present. Zero means none, and then a point at hold
            // height just behind the beast is used. An anchor more than 0.05 m below HoldHeight is
            // raised, and written back only if this client owns the cart.
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body == null || v.m_attachPoint == null) return false;
            Vector3 anchor = AnchorOf(v);
            if (anchor == Vector3.zero)
                anchor = new Vector3(0, HoldHeight(v), -RearOf(c));
            if (anchor.y < HoldHeight(v) - 0.05f)
            {
                anchor.y = HoldHeight(v);
                ZDO z = BK.Zdo(v);
                if (z != null && BK.View(v).IsOwner()) z.Set(AnchorKey, anchor);
            }

            // Example: with MaxGap 4, a gap of 4.2 m returns false and no joint is added; EachCart
            // then unhitches the pair.
            float gap = Vector3.Distance(v.m_attachPoint.position, c.transform.TransformPoint(anchor));
            if (gap > MaxGap)
            {
                Plugin.Debug("[hitch] too far apart to join (" + gap.ToString("0.0") + " m)");
                return false;
            }

            // The joint sits on the cart and connects to the beast's rigidbody. x and y are
            // limited to 0.001 m on a spring eight times the cart's spring and damping four times
            // the cart's. z is locked. The infinite break force means Unity never breaks it by
            // force.
            ConfigurableJoint j = v.gameObject.AddComponent<ConfigurableJoint>();
            j.autoConfigureConnectedAnchor = false;
            j.anchor = v.m_attachPoint.localPosition;
            j.connectedAnchor = anchor;
            j.breakForce = float.PositiveInfinity;
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Limited;
            SoftJointLimit nearly = new SoftJointLimit();
            nearly.limit = 0.001f;
            j.linearLimit = nearly;
            SoftJointLimitSpring spring = new SoftJointLimitSpring();
            spring.spring = v.m_spring * 8f;
            spring.damper = v.m_springDamping * 4f;
            j.linearLimitSpring = spring;
            j.zMotion = ConfigurableJointMotion.Locked;
            j.connectedBody = body;

            // Storing the joint and the beast in the game's own attach fields lets the game's
            // Detach, CanAttach and line code treat the beast like a puller. The ZDO flag shares
            // the attached state with other clients.
            JointF.SetValue(v, j);
            if (AttachedF != null) AttachedF.SetValue(v, c.gameObject);
            BK.Zdo(v).Set(ZDOVars.s_attachJointHash, true);

            Weigh(v, c);

            // The beast and its own cart pass through each other while it pulls.
            Touch(v, c, false);

            Plugin.Debug("[hitch] joined cart to " + c.name + " (gap " + gap.ToString("0.00") + " m, spring " + spring.spring.ToString("0") + ", damper " + spring.damper.ToString("0") + ", cart mass " + v.m_baseMass.ToString("0") + ")");
            return true;
        }

        // While it pulls, the beast weighs at least PullMassTimes the cart.
        static void Weigh(Vagon v, Character c)
        {
            // extra = max(m_playerExtraPullMass, baseMass * 4 - own mass). A cart of base 20 with
            // a beast of 50 gives 30. A beast of 100 would give -20, so the game's player pull
            // mass is used instead.
            float w = c.GetMass();
            float extra = Mathf.Max(v.m_playerExtraPullMass, v.m_baseMass * PullMassTimes - w);
            c.SetExtraMass(extra);
            Plugin.Debug("[hitch] " + c.name + " weighs " + w.ToString("0") + " + " + extra.ToString("0") + " while it pulls");
        }

        // Whether the colliders of the cart and of the beast meet.
        static void Touch(Vagon v, Character c, bool touch)
        {
            // Every solid collider of the cart is paired with every solid collider of the beast,
            // so the cost is the product of the two counts. A touch of false ignores the pairs,
            // and true restores them.
            foreach (Collider left in v.GetComponentsInChildren<Collider>())
            {
                if (left == null || left.isTrigger) continue;
                foreach (Collider right in c.GetComponentsInChildren<Collider>())
                {
                    if (right != null && !right.isTrigger) Physics.IgnoreCollision(left, right, !touch);
                }
            }
        }

        // The beast that was pulling gets its own weight back and touches the cart again.
        static void Unweigh(Vagon v)
        {
            // Nothing happens when nothing is attached or when a player pulls the cart, so the
            // game's own cart pulling is left alone. The beast's extra mass is set back to 0.
            GameObject attached = AttachedF != null ? AttachedF.GetValue(v) as GameObject : null;
            Character c = attached != null ? attached.GetComponent<Character>() : null;
            if (c == null || c.IsPlayer()) return;
            c.SetExtraMass(0f);
            Touch(v, c, true);
            Plugin.Debug("[hitch] " + c.name + " has its own weight back");
        }

        /// <summary>
        /// Priority.First makes this run before DetachPre and any other Detach prefix, while the
        /// joint and attached object are still stored. The object comparison also catches a joint
        /// Unity has already destroyed.
        /// </summary>
        [HarmonyPatch(typeof(Vagon), "Detach")]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static void DetachUnweigh(Vagon __instance)
        {
            if ((object)Joint(__instance) != null) Unweigh(__instance);
        }

        // How high on the beast the cart is held, from the cart's own attach offset.
        public static float HoldHeight(Vagon v)
        {
            // The cart's attach offset height kept between 0.4 and 1.5 m. A null cart gives 0.8.
            return Mathf.Clamp(v != null ? v.m_attachOffset.y : 0.8f, 0.4f, 1.5f);
        }

        /// <summary>
        /// Only the local physics is undone. The cart's ZDO values stay, so the hitch survives and
        /// the beast's owner can rebuild the joint. Unweigh must come first, because it reads the
        /// attached object that is cleared last.
        /// </summary>
        static void DropJoint(Vagon v)
        {
            Unweigh(v);
            ConfigurableJoint j = Joint(v);
            if (j != null) UnityEngine.Object.Destroy(j);
            JointF.SetValue(v, null);
            if (AttachedF != null) AttachedF.SetValue(v, null);
        }

        // ------------------------------------------------------------------
        static float _next;

        /// <summary>
        /// Throttled to one pass every 0.2 s. CartLoad.End runs even if a pass throws, so every
        /// Begin is matched, with EachCart adding each hitched cart's load in between.
        /// </summary>
        public static void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.2f;
            CartLoad.Begin();
            try { Each(); }
            finally { CartLoad.End(); }
        }

        // A beast walks at its pulling pace while it pulls, and at its own again
        // when it does not.
        static readonly Dictionary<Character, float[]> _ownSpeeds = new Dictionary<Character, float[]>();
        /// <summary>
        /// _ownSpeeds keeps each pulling beast's own speeds in the order m_speed, m_runSpeed,
        /// m_walkSpeed, which FreeSpeeds reads back by index. _pulling is rebuilt on every pass and
        /// names the beasts paced in that pass.
        /// </summary>
        static readonly HashSet<Character> _pulling = new HashSet<Character>();

        /// <summary>
        /// Kinds without a positive Pull are left at their own speeds. The own speeds are saved
        /// only once, on the first pass, so later passes never save the pulling pace as the beast's
        /// own. All three speeds are then set to Pull.
        /// </summary>
        static void HoldSpeed(Character c, Kind k)
        {
            if (k == null || k.Pull <= 0) return;
            _pulling.Add(c);
            if (!_ownSpeeds.ContainsKey(c))
            {
                _ownSpeeds[c] = new[] { c.m_speed, c.m_runSpeed, c.m_walkSpeed };
                Plugin.Debug("[hitch] " + c.name + " walks at " + k.Pull.ToString("0.0") +
                    " m/s while it pulls (its own: walk " + c.m_walkSpeed.ToString("0.0") +
                    ", jog " + c.m_speed.ToString("0.0") + ", run " + c.m_runSpeed.ToString("0.0") + ")");
            }
            c.m_walkSpeed = k.Pull;
            c.m_speed = k.Pull;
            c.m_runSpeed = k.Pull;
        }

        /// <summary>
        /// Entries are collected first, because a Dictionary cannot be changed while it is
        /// enumerated. A beast Unity has destroyed compares equal to null and is only removed; a
        /// living one that was not paced this pass gets its three saved speeds back.
        /// </summary>
        static void FreeSpeeds()
        {
            if (_ownSpeeds.Count == 0) return;
            List<Character> gone = null;
            foreach (var kv in _ownSpeeds)
            {
                if (kv.Key != null && _pulling.Contains(kv.Key)) continue;
                if (gone == null) gone = new List<Character>();
                gone.Add(kv.Key);
            }
            if (gone == null) return;
            foreach (Character c in gone)
            {
                if (c != null)
                {
                    c.m_speed = _ownSpeeds[c][0];
                    c.m_runSpeed = _ownSpeeds[c][1];
                    c.m_walkSpeed = _ownSpeeds[c][2];
                    Plugin.Debug("[hitch] " + c.name + " has its own speeds back");
                }
                _ownSpeeds.Remove(c);
            }
        }

        /// <summary>
        /// _pulling must be cleared before the pass, and FreeSpeeds runs in finally. A beast not
        /// reached this pass, because it was unhitched, moved out of range or the pass threw, gets
        /// its speeds back.
        /// </summary>
        static void Each()
        {
            _pulling.Clear();
            try { EachCart(); }
            finally { FreeSpeeds(); }
        }

        static void EachCart()
        {
            // Iterates a copy, because Clear and DropJoint inside the loop call into the game's
            // cart code. Carts with no beast id are skipped.
            foreach (Vagon v in Carts().ToArray())
            {
                if (v == null) continue;
                ZNetView cv = BK.View(v);
                if (cv == null || !cv.IsValid()) continue;
                long bid = cv.GetZDO().GetLong(BeastKey);
                if (bid == 0) continue;
                ConfigurableJoint j = Joint(v);
                // True when a joint was stored but Unity has destroyed it; the cart is left alone
                // on this pass.
                bool broken = (object)j != null && j == null;
                if (broken) continue;

                Character beast = Beasts.Find(bid);
                // An unloaded beast keeps its hitch in the ZDOs; only the local joint goes, so it
                // can be rebuilt when the beast is found again.
                if (beast == null)
                {
                    if (j != null) { DropJoint(v); Plugin.Debug("[hitch] animal out of range, joint dropped"); }
                    continue;
                }
                Kind kind = Beasts.KindOf(beast);
                if (kind != null) CartLoad.Add(Inv(v), Limit(v, kind), Beasts.Name(beast));

                ZNetView bv = BK.View(beast);
                // Owning the beast decides who simulates the pair: this client takes the cart as
                // well, rebuilds a missing joint or unhitches if that fails, and then paces and
                // watches the pair. Watch gets the joint read at the top, so a joint rebuilt on
                // this pass is first watched on the next.
                if (bv.IsOwner())
                {
                    if (!cv.IsOwner()) cv.ClaimOwnership();
                    if (j == null && !Join(v, beast)) { Clear(v, beast); Plugin.Debug("[hitch] " + beast.name + " and its cart were too far apart: unhitched"); }
                    KeepHome(beast, bid);
                    HoldSpeed(beast, kind);
                    PassSigns(v, beast);
                    if (j != null) Watch(v, beast, j);
                }
                else if (cv.IsOwner() && j != null)
                {
                    // Another player owns the beast: the joint is dropped here, and
                    // that player rebuilds it from the replicated anchor.
                    DropJoint(v);
                }
            }
        }

        // The cart and its beast pass through road signs near the cart; each
        // cart, sign and beast together is done once.
        static readonly HashSet<int> _passed = new HashSet<int>();

        /// <summary>
        /// The set is emptied past 2000 entries so it cannot grow without end. Afterwards, pairs
        /// already ignored are simply ignored again. Only signs within 15 m of the cart are
        /// handled.
        /// </summary>
        static void PassSigns(Vagon v, Character c)
        {
            if (_passed.Count > 2000) _passed.Clear();
            foreach (RoadSign sign in RoadSign.All)
            {
                if (sign == null || Vector3.Distance(sign.transform.position, v.transform.position) > 15f) continue;
                // One int per cart, sign and beast triple, built from their instance ids. Add
                // returns false for a triple already done, and that triple is skipped.
                int key = v.GetInstanceID() * 31 + sign.GetInstanceID() * 7919 + c.GetInstanceID();
                if (!_passed.Add(key)) continue;
                int pairs = 0;
                foreach (Collider left in sign.GetComponentsInChildren<Collider>())
                {
                    if (left == null || left.isTrigger) continue;
                    foreach (Collider right in v.GetComponentsInChildren<Collider>())
                    {
                        if (right == null || right.isTrigger) continue;
                        Physics.IgnoreCollision(left, right, true);
                        pairs++;
                    }
                    foreach (Collider right in c.GetComponentsInChildren<Collider>())
                    {
                        if (right == null || right.isTrigger) continue;
                        Physics.IgnoreCollision(left, right, true);
                        pairs++;
                    }
                }
                Plugin.Debug("[hitch] " + c.name + " and its cart pass through the road sign '" + sign.Name + "' (" + pairs + " collider pairs)");
            }
        }

        // While the local player rides the beast, report how fast things are
        // actually moving, and what is around them when the beast is stuck.
        static float _speedLogAt;
        /// <summary>
        /// _stuckFor adds 0.2 per pass, which matches Update's period, so it roughly tracks
        /// seconds. _stuckTold keeps one stuck report per stop.
        /// </summary>
        static float _stuckFor;
        static bool _stuckTold;
        /// <summary>
        /// Does nothing unless detailed logging is on. When the local player is not riding this
        /// beast, the stuck count is reset. Speeds are logged at most every 5 s.
        /// </summary>
        static void Watch(Vagon v, Character c, ConfigurableJoint j)
        {
            if (!Plugin.DetailedLog.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null || BK.Rider(c) != p.GetPlayerID()) { _stuckFor = 0; _stuckTold = false; return; }
            Vector3 flat = c.GetVelocity();
            flat.y = 0;
            float walked = flat.magnitude;
            Rigidbody cb = v.GetComponent<Rigidbody>();
            float goes = cb != null ? cb.linearVelocity.magnitude : -1;
            if (Time.time >= _speedLogAt)
            {
                _speedLogAt = Time.time + 5f;
                Plugin.Debug("[hitch] riding " + c.name + " at " + walked.ToString("0.0") + " m/s, cart " + goes.ToString("0.0") + " m/s");
            }
            // The beast counts as stuck while the wanted move has a magnitude of at least 0.5 and
            // the horizontal speed stays at or under 0.6. After about three such passes the report
            // is logged once, until the beast moves or stops wanting to.
            Vector3 want = MoveDirF != null ? (Vector3)MoveDirF.GetValue(c) : Vector3.zero;
            if (want.magnitude < 0.5f || walked > HoldToUnhitch) { _stuckFor = 0; _stuckTold = false; return; }
            _stuckFor += 0.2f;
            if (_stuckFor < HoldToUnhitch || _stuckTold) return;
            _stuckTold = true;
            Vector3 a = AnchorOf(v);
            float gap = Vector3.Distance(v.m_attachPoint.position, c.transform.TransformPoint(a));
            Plugin.Debug("[hitch] STUCK: " + c.name + " wants to move (" + want.magnitude.ToString("0.0") + ") but goes " + walked.ToString("0.0") + " m/s; cart " + goes.ToString("0.0") + " m/s, gap " + gap.ToString("0.00") + " m, pull " + j.currentForce.magnitude.ToString("0") + ", cart up " + v.transform.up.y.ToString("0.00") + ", on ground " + c.IsOnGround() + "; ahead of it: " + Ahead(c.transform, c.transform.position + Vector3.up * HoldToUnhitch, 2.5f, v.transform) + "; ahead of the cart: " + Ahead(v.transform, v.transform.position + Vector3.up * 0.4f, 2f, c.transform) + "; under the cart: " + Below(v.transform.position) + "; under it: " + Below(c.transform.position) + "; the cart touches: " + Touching(v.gameObject, c.transform, v.transform) + "; it touches: " + Touching(c.gameObject, c.transform, v.transform) + (Roads.Recording ? "; recording a road" : ""));
        }

        // What a whole body is touching, by the bounds of the colliders it is built from.
        static string Touching(GameObject g, Transform a, Transform b)
        {
            // Each collider's axis-aligned bounds, grown by 5 percent, are searched for overlaps.
            // The two bodies' own roots and terrain are left out, and each name is listed once. A
            // collider's scan stops once five names are listed.
            if (_blockMask == 0) _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            int terrain = LayerMask.NameToLayer("terrain");
            List<string> names = new List<string>();
            foreach (Collider c in g.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                Bounds bounds = c.bounds;
                foreach (Collider h in Physics.OverlapBox(bounds.center, bounds.extents * 1.05f, Quaternion.identity, _blockMask, QueryTriggerInteraction.Ignore))
                {
                    Transform owner = h.transform.root;
                    if (owner == a.root || owner == b.root || h.gameObject.layer == terrain) continue;
                    string name = h.name + (owner != h.transform ? " of " + owner.name : "") + " (" + LayerMask.LayerToName(h.gameObject.layer) + ")";
                    if (!names.Contains(name)) names.Add(name);
                    if (names.Count >= 5) break;
                }
            }
            return names.Count != 0 ? string.Join(", ", names.ToArray()) : "nothing";
        }

        // What is underfoot below a point, and the slope of it.
        static string Below(Vector3 at)
        {
            // The ray starts 0.5 m above the point and runs 3 m. It uses _blockMask without
            // building it; in Watch the Ahead calls come earlier in the same string and build it
            // first.
            RaycastHit h;
            if (!Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out h, 3f, _blockMask, QueryTriggerInteraction.Ignore)) return "nothing";
            return Describe(h) + ", slope " + Vector3.Angle(h.normal, Vector3.up).ToString("0") + " deg";
        }

        /// <summary>
        /// Shared by Touching, Below and Ahead. 0 means the mask is not built yet.
        /// </summary>
        static int _blockMask;
        // The nearest thing straight ahead of a body, other than itself and the other one.
        static string Ahead(Transform t, Vector3 from, float range, Transform other)
        {
            // The ray is cast along the body's horizontal forward. RaycastAll returns hits in no
            // fixed order, so the nearest one not belonging to either body is picked by distance.
            if (_blockMask == 0) _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 dir = t.forward;
            dir.y = 0;
            RaycastHit hit = new RaycastHit();
            bool any = false;
            foreach (RaycastHit h in Physics.RaycastAll(from, dir.normalized, range, _blockMask, QueryTriggerInteraction.Ignore))
            {
                Transform r = h.collider.transform.root;
                if (r == t.root || r == other.root) continue;
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            }
            if (!any) return "nothing";
            return Describe(hit);
        }

        /// <summary>
        /// Gives the collider's name, the root's name when they differ, the layer and the distance
        /// in metres.
        /// </summary>
        static string Describe(RaycastHit hit)
        {
            Transform owner = hit.collider.transform.root;
            return hit.collider.name + (owner != hit.collider.transform ? " of " + owner.name : "") + " (layer " + LayerMask.LayerToName(hit.collider.gameObject.layer) + ", " + hit.distance.ToString("0.0") + " m)";
        }

        // A beast with a home point has it moved along with it while it pulls,
        // at most twice a second.
        static readonly Dictionary<long, float> _homeAt = new Dictionary<long, float>();
        /// <summary>
        /// A throttle per beast id lets this run at most every 0.5 s. The home point is rewritten
        /// only when one is set (not zero) and the beast has moved more than 0.5 m from it.
        /// </summary>
        static void KeepHome(Character c, long id)
        {
            float next;
            if (_homeAt.TryGetValue(id, out next) && Time.time < next) return;
            _homeAt[id] = Time.time + 0.5f;
            ZDO z = BK.Zdo(c);
            Vector3 was = z.GetVec3(BK.HomeKey, Vector3.zero);
            if (was != Vector3.zero && Vector3.Distance(was, c.transform.position) > 0.5f)
                z.Set(BK.HomeKey, c.transform.position);
        }

        // A hitched cart's impacts are ignored against its own beast, and below
        // crash speed against anything else.
        [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
        [HarmonyPrefix]
        static bool CartKnock(ImpactEffect __instance, Collision __0)
        {
            // Returning false skips the game's impact handling. Carts with no beast are untouched.
            // For a hitched cart, hits on any part of its own beast are always ignored, and other
            // hits count only at 8 m/s or more: a 5 m/s bump is ignored, a 9 m/s one is not.
            Vagon v = __instance.GetComponent<Vagon>();
            if (v == null) return true;
            ZDO z = BK.Zdo(v);
            long bid = z != null ? z.GetLong(BeastKey) : 0L;
            if (bid == 0 || __0 == null) return true;
            Character beast = Beasts.Find(bid);
            if (beast != null && __0.collider != null && __0.collider.transform.IsChildOf(beast.transform)) return false;
            if (__0.relativeVelocity.magnitude < CrashSpeed) return false;
            return true;
        }

        /// <summary>
        /// Adds CartRopes once to each cart that has a ZDO.
        /// </summary>
        [HarmonyPatch(typeof(Vagon), "Awake")]
        [HarmonyPostfix]
        static void CartAwake(Vagon __instance)
        {
            if (BK.Zdo(__instance) != null && __instance.GetComponent<CartRopes>() == null)
                __instance.gameObject.AddComponent<CartRopes>();
        }

        /// <summary>
        /// Runs when Detach is called from outside Clear. It passes straight through inside Clear,
        /// when the mod is off, on a non-owner, or for a cart no beast pulls. A beast hitch with no
        /// joint yet cancels Detach.
        /// </summary>
        [HarmonyPatch(typeof(Vagon), "Detach")]
        [HarmonyPrefix]
        static bool DetachPre(Vagon __instance)
        {
            if (_unhitching || !Plugin.Enabled.Value) return true;
            ZNetView cv = BK.View(__instance);
            if (cv == null || !cv.IsValid() || !cv.IsOwner()) return true;
            long bid = cv.GetZDO().GetLong(BeastKey);
            if (bid == 0) return true;
            object j = JointF.GetValue(__instance);
            // Hitched, but no joint built yet: nothing to detach.
            if (j == null) return false;
            Character beast = Beasts.Find(bid);
            if (beast != null)
            {
                Vector3 at = AnchorOf(__instance);
                Rigidbody r = beast.GetComponent<Rigidbody>();
                Plugin.Debug("[hitch] coming loose: gap " + Vector3.Distance(__instance.m_attachPoint.position, beast.transform.TransformPoint(at)).ToString("0.0") + " m, cart up " + __instance.transform.up.y.ToString("0.00") + ", animal speed " + (r != null ? r.linearVelocity.magnitude.ToString("0.0") : "?") + ", ridden " + BK.Ridden(beast) + ", dead " + beast.IsDead());
            }
            // The cart's link is erased on every client. The beast's side is cleared only when
            // this client owns it, and the game's Detach then runs. DetachUnweigh has already
            // given the beast its weight back.
            cv.GetZDO().Set(BeastKey, 0L);
            cv.GetZDO().Set(AnchorKey, Vector3.zero);
            if (beast != null)
            {
                ZNetView bv = BK.View(beast);
                if (bv.IsOwner()) bv.GetZDO().Set(Beasts.CartKey, 0L);
                if (BK.RiddenBy(beast, Player.m_localPlayer))
                    Plugin.Say(Player.m_localPlayer, "The cart came loose from " + Beasts.Name(beast) + ".");
            }
            Plugin.Debug("[hitch] the cart came loose");
            return true;
        }

        // Carts pulled by a beast are left out when the game detaches all carts.
        [HarmonyPatch(typeof(Vagon), "DetachAll")]
        [HarmonyPrefix]
        static bool DetachAllPre()
        {
            // Returning false replaces the game's DetachAll: only carts with no beast id are
            // detached, one by one. If Detach was not found, the game's own DetachAll runs.
            if (!Plugin.Enabled.Value || DetachM == null) return true;
            foreach (Vagon v in Carts().ToArray())
            {
                if (v != null && BeastOf(v) == 0) DetachM.Invoke(v, null);
            }
            return false;
        }

        [HarmonyPatch(typeof(Vagon), "CanAttach")]
        [HarmonyPrefix]
        static bool CanAttachPre(Vagon __instance, GameObject go, ref bool __result)
        {
            // Only the beast recorded on this cart is judged here; players and other beasts go to
            // the game's check. The answer is true while the cart's up vector keeps y at 0.1 or
            // more, the beast is alive and the gap is under 10 m. A gap of 10.0 m gives false.
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || c.IsPlayer()) return true;
            long id = Beasts.Id(c);
            if (id == 0 || BeastOf(__instance) != id) return true;
            Vector3 a = AnchorOf(__instance);
            __result = __instance.transform.up.y >= 0.1f && !c.IsDead() && Vector3.Distance(__instance.m_attachPoint.position, c.transform.TransformPoint(a)) < LooseGap;
            return false;
        }

        // A cart pulled by a beast that is not overloaded keeps its base mass.
        [HarmonyPatch(typeof(Vagon), "UpdateMass")]
        [HarmonyPrefix]
        static bool UpdateMassPre(Vagon __instance)
        {
            // Passes to the game unless the mod is on, this client owns the cart, a beast is
            // hitched and found, and the cart is not too full. In that case the mass is set to
            // m_baseMass and the game's UpdateMass is skipped; an overloaded cart gets the game's
            // own mass update.
            if (!Plugin.Enabled.Value || SetMassM == null) return true;
            ZNetView cv = BK.View(__instance);
            if (cv == null || !cv.IsValid() || !cv.IsOwner()) return true;
            long bid = cv.GetZDO().GetLong(BeastKey);
            if (bid == 0) return true;
            Character c = Beasts.Find(bid);
            if (c == null || TooFull(__instance, c)) return true;
            SetMassM.Invoke(__instance, new object[] { __instance.m_baseMass });
            return false;
        }

        /// <summary>
        /// Runs after the game's LateUpdate each frame and turns off the line renderer on
        /// beast-pulled carts.
        /// </summary>
        [HarmonyPatch(typeof(Vagon), "LateUpdate")]
        [HarmonyPostfix]
        static void HideLine(Vagon __instance)
        {
            if (BeastOf(__instance) == 0) return;
            LineRenderer line = LineF != null ? LineF.GetValue(__instance) as LineRenderer : null;
            if (line != null) line.enabled = false;
        }

        // E held on the hitched cart unhitches the beast.
        static Vagon _holdCart;
        static float _holdFrom;
        static bool _holdDone;

        /// <summary>
        /// Only the local player works the hitch here; other callers get false with the game's
        /// Interact skipped.
        /// </summary>
        [HarmonyPatch(typeof(Vagon), "Interact")]
        [HarmonyPrefix]
        static bool CartInteract(Vagon __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (!Plugin.Enabled.Value) return true;
            long bid = BeastOf(__instance);
            if (bid == 0) return true;
            Character c = Beasts.Find(bid);
            // A tap returns true after Clear, so the game's Interact runs on a now-unhitched cart.
            // A hold returns false.
            if (c == null)
            {
                // The beast is gone: a tap clears the hitch and lets the game handle it.
                if (!hold) Clear(__instance, null);
                return !hold;
            }
            Player p = character as Player;
            __result = false;
            if (p != Player.m_localPlayer) return false;
            // A tap, or a hold that starts on a different cart, restarts the timer, so a hold only
            // counts after a tap on the same cart. Example: a tap at 10.0 shows the hint, a hold
            // at 10.3 does nothing, and one at 10.6 unhitches.
            if (!hold || _holdCart != __instance)
            {
                _holdCart = __instance;
                _holdFrom = Time.time;
                _holdDone = false;
                if (!hold) Plugin.Say(p, "Hold E on the handle to unhitch " + Beasts.Name(c) + ".");
                return false;
            }
            // _holdDone makes the unhitch happen once per hold. __result is true only on the call
            // that unhitches.
            if (!_holdDone && Time.time - _holdFrom >= HoldToUnhitch)
            {
                _holdDone = true;
                Unhitch(p, c);
                __result = true;
            }
            return false;
        }

        // E on a cart no beast pulls, with one of your beasts on the rope near it,
        // hitches that beast.
        [HarmonyPatch(typeof(Player), "Interact")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore(new[] { "dalvolin.Beastkeeper" })]
        static bool PlayerInteract(Player __instance, GameObject go, bool hold, bool alt)
        {
            // Only the local player's plain E, neither held nor alt, on a cart and not on a
            // character is handled. Priority.First runs it ahead of other Interact prefixes.
            // Returning false skips the game's Interact for this press.
            if (!Plugin.Enabled.Value || __instance != Player.m_localPlayer || go == null || hold || alt) return true;
            Player p = __instance;
            if (go.GetComponentInParent<Character>() != null) return true;
            Vagon v = go.GetComponentInParent<Vagon>();
            if (v == null) return true;
            // A cart whose beast is found is left to CartInteract. A cart whose recorded beast is
            // missing can be hitched again.
            if (BeastOf(v) != 0 && Beasts.Find(BeastOf(v)) != null) return true;
            Character c = OnMyRope(p, v);
            if (c == null) return true;
            HandledFrame = Time.frameCount;
            TryHitch(p, v, c);
            return false;
        }

        // A hitched beast that nobody rides stands still instead of running its AI.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static bool MonsterStand(MonsterAI __instance, ref bool __result)
        {
            // Both AI types share Stand and Still through these thin wrappers.
            return Stand(__instance, ref __result);
        }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        static bool AnimalStand(AnimalAI __instance, ref bool __result)
        {
            return Stand(__instance, ref __result);
        }

        /// <summary>
        /// A beast whose ZDO names a cart and no rider is stopped, and the AI update is skipped
        /// with its result set to true. A ridden beast, or one that is not hitched, runs its AI as
        /// usual.
        /// </summary>
        static bool Stand(BaseAI ai, ref bool result)
        {
            if (!Plugin.Enabled.Value) return true;
            ZNetView nv = AIView.Invoke(ai);
            if (nv == null || !nv.IsValid()) return true;
            ZDO z = nv.GetZDO();
            if (z.GetLong(Beasts.CartKey) == 0 || z.GetLong(BK.RiderKey) != 0) return true;
            ai.StopMoving();
            result = true;
            return false;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void MonsterStill(MonsterAI __instance)
        {
            // Priority.Last puts these after every other UpdateAI postfix.
            Still(__instance);
        }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void AnimalStill(AnimalAI __instance)
        {
            Still(__instance);
        }

        // After every other patch, a hitched beast that nobody rides is stopped again.
        static void Still(BaseAI ai)
        {
            // Unlike Stand, this acts only on the client that owns the beast.
            if (!Plugin.Enabled.Value) return;
            ZNetView nv = AIView.Invoke(ai);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            if (z.GetLong(Beasts.CartKey) == 0 || z.GetLong(BK.RiderKey) != 0) return;
            ai.StopMoving();
        }

        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        static void TameHover(Tameable __instance, ref string __result)
        {
            // The line is appended to the Tameable's hover text; an unhitched beast gets an empty
            // string.
            __result = __result + HoverLine(__instance.GetComponent<Character>());
        }

        [HarmonyPatch(typeof(Character), "GetHoverText")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        static void CharHover(Character __instance, ref string __result)
        {
            // A character that has a Tameable is skipped here, so TameHover adds the line and it
            // never appears twice.
            if (__instance.GetComponent<Tameable>() != null) return;
            __result = __result + HoverLine(__instance);
        }

        static string HoverLine(Character c)
        {
            // Empty when the mod is off or the beast is not hitched. The too-full warning is added
            // only when the cart is found.
            if (!Plugin.Enabled.Value || c == null || !IsHitched(c)) return "";
            string line = "\n<color=#d8b080>Pulling a cart</color> (hold [<color=yellow><b>E</b></color>] on the cart's handle to unhitch)";
            Vagon v = CartOf(c);
            if (v != null && TooFull(v, c))
                line += "\n<color=#ff9060>The cart is too full for it</color>";
            return line;
        }

        [HarmonyPatch(typeof(Vagon), "GetHoverText")]
        [HarmonyPostfix]
        static void CartHover(Vagon __instance, ref string __result)
        {
            // When the cart's beast is found, the game's text is replaced by the pulling state,
            // the load (marked too full when it is) and the hold-E hint. Otherwise, if one of the
            // local player's beasts is on the rope within range, a hitch prompt with the load
            // replaces it. With neither, the game's text stays.
            if (!Plugin.Enabled.Value) return;
            Player p = Player.m_localPlayer;
            string name = Localization.instance.Localize(__instance.m_name);
            long bid = BeastOf(__instance);
            Character pulling = bid != 0 ? Beasts.Find(bid) : null;
            if (pulling != null)
            {
                Kind k = Beasts.KindOf(pulling);
                string ld = k != null ? "\nLoad " + Load(__instance, k) : "";
                if (k != null && TooFull(__instance, pulling)) ld = "\n<color=#ff9060>Load " + Load(__instance, k) + ": too full</color>";
                __result = name + "\n<color=#d8b080>Pulled by " + Beasts.Name(pulling) + "</color>" + ld + "\n[<color=yellow><b>Hold E</b></color>] Unhitch " + Beasts.Name(pulling);
                return;
            }
            Character mine = OnMyRope(p, __instance);
            if (mine == null) return;
            Kind kind = Beasts.KindOf(mine);
            __result = name + "\n[<color=yellow><b>E</b></color>] Hitch " + Beasts.Name(mine) + "\nLoad " + Load(__instance, kind);
        }
    }
}
