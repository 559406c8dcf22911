/*
 * Moves registered, cart-hitched animals between road signs. Send packs the animal's and cart's
 * ZDOs into a Parcel with an arrival time and destroys the live objects. Receive rebuilds them at
 * the destination sign once that time has passed. Destinations runs a shortest-path search over
 * known roads, and Via turns its predecessor map into the signs passed on the way. Call brings an
 * animal from another sign: it re-routes a parcel this peer already holds, or else asks the server
 * by routed RPC and gets the reply in OnAnswer. Only one call is pending at a time, held in the
 * static _call fields, and Update keeps the handlers registered and times the call out.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BeastRoads
{
    [HarmonyPatch]
    internal static class Deliveries
    {
        internal const string PrefabName = "BeastRoads_Delivery";

        /// <summary>
        /// Stable hash of PrefabName; OnCall uses it to tell delivery objects apart from live
        /// animals while scanning every ZDO.
        /// </summary>
        internal static int Hash { get { return PrefabName.GetStableHashCode(); } }

        const string RpcCall = "BeastRoads_Call";
        const string RpcAnswer = "BeastRoads_CallAnswer";

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on, so Register adds them once
        /// per instance and again when the instance changes.
        /// </summary>
        static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Time.time at which a pending call gives up; 0 means no call is pending. Set to now + 8
        /// by Call, cleared by OnAnswer or by Update's timeout.
        /// </summary>
        static float _callWait;
        /// <summary>
        /// Animal id and target sign of the pending call, read back in OnAnswer to update the
        /// animal's record.
        /// </summary>
        static long _callBeast, _callTo;
        static string _callToName;

        static GameObject _prefab;

        /// <summary>
        /// Keys are stable string hashes, so every peer reads the same ZDO fields from the same
        /// names.
        /// </summary>
        internal static readonly int ToKey = "BeastRoads_to".GetStableHashCode();
        internal static readonly int ToNameKey = "BeastRoads_toName".GetStableHashCode();
        internal static readonly int FromKey = "BeastRoads_from".GetStableHashCode();
        internal static readonly int FromNameKey = "BeastRoads_fromName".GetStableHashCode();
        internal static readonly int ArriveKey = "BeastRoads_arrive".GetStableHashCode();
        internal static readonly int BeastPkgKey = "BeastRoads_beastData".GetStableHashCode();
        internal static readonly int CartPkgKey = "BeastRoads_cartData".GetStableHashCode();
        internal static readonly int BeastPrefabKey = "BeastRoads_beastPrefab".GetStableHashCode();
        internal static readonly int CartPrefabKey = "BeastRoads_cartPrefab".GetStableHashCode();
        internal static readonly int BeastPrefabNameKey = "BeastRoads_beastPrefabName".GetStableHashCode();
        internal static readonly int BeastIdKey = "BeastRoads_beastId".GetStableHashCode();
        internal static readonly int BeastNameKey = "BeastRoads_beastName".GetStableHashCode();
        internal static readonly int SenderKey = "BeastRoads_sender".GetStableHashCode();
        internal static readonly int RelPosKey = "BeastRoads_relPos".GetStableHashCode();
        internal static readonly int RelRotKey = "BeastRoads_relRot".GetStableHashCode();
        static readonly int ArrivedAtKey = "BeastRoads_arrivedAt".GetStableHashCode();

        /// <summary>
        /// Reflection handles on non-public game members; either may be null if the member is not
        /// found, and callers check for that.
        /// </summary>
        static readonly FieldInfo AllZdos = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        static readonly MethodInfo ServerPeer = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        // Every ZDO this peer holds, or null when the game's field is not found.
        internal static Dictionary<ZDOID, ZDO> Zdos()
        {
            return AllZdos != null ? AllZdos.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO> : null;
        }

        internal static GameObject Prefab()
        {
            if (_prefab != null) return _prefab;
            var holder = new GameObject("BeastRoads_DeliveryHolder");
            // The holder is inactive, so Unity does not wake the template's ZNetView or Delivery
            // components, and DontDestroyOnLoad keeps the template across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _prefab = new GameObject(PrefabName);
            _prefab.transform.SetParent(holder.transform, false);
            var view = _prefab.AddComponent<ZNetView>();
            // Persistent, so objects made from this prefab are saved with the world.
            view.m_persistent = true;
            _prefab.AddComponent<Delivery>();
            return _prefab;
        }

        internal static long NowMs()
        {
            if (ZNet.instance == null) return 0L;
            // Network time in whole milliseconds, e.g. 12.3456 s gives 12345; 0 when there is no
            // ZNet.
            return (long)(ZNet.instance.GetTimeSeconds() * 1000d);
        }

        internal static float TravelSeconds(Kind k, float length)
        {
            // Speed is the kind's Pull, or 4 when the kind is null or its Pull is not positive.
            // For example, a 200 m road at speed 4 takes 50 s, raised to Beasts.MinTravelSeconds
            // if that is larger.
            float speed = k != null && k.Pull > 0f ? k.Pull : 4f;
            return Mathf.Max(Beasts.MinTravelSeconds, length / speed);
        }

        internal static string Clock(float seconds)
        {
            // Rounds up and clamps at zero, then formats as minutes:seconds, e.g. 125.2 gives 126
            // and prints "2:06", and any negative value prints "0:00".
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return (total / 60) + ":" + (total % 60).ToString("00");
        }

        internal static float SecondsLeft(ZDO d)
        {
            // Negative once the arrival time has passed; a ZDO with no arrival key reads 0 and so
            // always counts as arrived.
            return (d.GetLong(ArriveKey, 0L) - NowMs()) / 1000f;
        }

        static byte[] Pack(ZDO z)
        {
            var pkg = new ZPackage();
            z.Serialize(pkg);
            return pkg.GetArray();
        }

        static ZDO Unpack(byte[] data, int prefab, Vector3 at, Quaternion rot)
        {
            // Creates a fresh ZDO and loads the packed data into it. Position and rotation are set
            // after Deserialize, so the new place wins over whatever the package carries.
            ZDO z = ZDOMan.instance.CreateNewZDO(at, prefab);
            z.Deserialize(new ZPackage(data));
            z.SetPosition(at);
            z.SetRotation(rot);
            z.Set(ArrivedAtKey, NowMs());
            return z;
        }

        internal static void Register(Player p, RoadSign s, Character c)
        {
            ZNetView view = BK.View(c);
            // Ownership is claimed before writing, so this peer sets the sign and owner fields on
            // the animal's ZDO.
            if (!view.IsOwner()) view.ClaimOwnership();
            long id = Beasts.EnsureId(c);
            ZDO zdo = view.GetZDO();
            zdo.Set(Beasts.SignKey, s.Id);
            zdo.Set(Beasts.SignNameKey, s.Name);
            zdo.Set(Beasts.OwnerKey, p.GetPlayerID());
            zdo.Set(Beasts.OwnerNameKey, p.GetPlayerName());
            // Records the animal in the Store as well as on its ZDO, so it can be listed and
            // called while its object is not loaded.
            Store.SetBeast(new BeastRec
            {
                Id = id,
                Sign = s.Id,
                SignName = s.Name,
                Name = Beasts.Name(c),
                Prefab = Utils.GetPrefabName(c.gameObject)
            });
            Plugin.Say(p, Beasts.Name(c) + " is registered at " + s.Name + ".");
            Plugin.Debug("[sign] registered " + c.name + " (" + id + ") at '" + s.Name + "'");
        }

        internal static long SignOf(Character c)
        {
            ZDO zdo = BK.Zdo(c);
            if (zdo == null) return 0L;
            return zdo.GetLong(Beasts.SignKey, 0L);
        }

        internal static Dictionary<long, float> Destinations(long from)
        {
            Dictionary<long, long> prev;
            return Destinations(from, out prev);
        }

        /// <summary>
        /// Dijkstra's search from sign `from`: each round settles the unsettled sign with the
        /// smallest distance and relaxes its roads. The result maps each reachable sign to its
        /// shortest road length, and prev records the sign each one is best reached from. Id 0
        /// means "none", so a start of 0 returns an empty map.
        /// </summary>
        internal static Dictionary<long, float> Destinations(long from, out Dictionary<long, long> prev)
        {
            var dist = new Dictionary<long, float>();
            prev = new Dictionary<long, long>();
            var done = new HashSet<long>();
            dist[from] = 0f;
            // Stops after 500 settled signs as a bound on work, or earlier when no unsettled sign
            // is left.
            while (done.Count < 500)
            {
                long next = 0L;
                float best = float.MaxValue;
                foreach (var kv in dist)
                {
                    if (!done.Contains(kv.Key) && kv.Value < best)
                    {
                        next = kv.Key;
                        best = kv.Value;
                    }
                }
                if (next == 0L) break;
                done.Add(next);
                foreach (var road in Signs.RoadsFrom(next))
                {
                    // Roads back to the start are skipped, as are roads to id 0 and to signs the
                    // Store does not know, so unknown signs are never offered or passed through.
                    if (road.Key == from || road.Key == 0L || !Store.Knows(road.Key)) continue;
                    float length = best + road.Value;
                    float known;
                    // For example, with A→B 30, B→C 40 and A→C 100, C first gets 100 from A. Once
                    // B is settled, C drops to 70 with prev[C] = B.
                    if (!dist.TryGetValue(road.Key, out known) || length < known)
                    {
                        dist[road.Key] = length;
                        prev[road.Key] = next;
                    }
                }
            }
            // The start itself is taken out, so an empty map means no known sign can be reached.
            dist.Remove(from);
            return dist;
        }

        /// <summary>
        /// Walks prev back from `to` and returns only the signs in between, in travel order. With
        /// prev {B: A, C: B}, Via(A, C) gives [B]. It is capped at 50 steps and stops early if the
        /// chain breaks.
        /// </summary>
        internal static List<long> Via(long from, long to, Dictionary<long, long> prev)
        {
            var list = new List<long>();
            long at = to;
            long before;
            while (prev.TryGetValue(at, out before) && before != from && list.Count < 50)
            {
                list.Insert(0, before);
                at = before;
            }
            return list;
        }

        /// <summary>
        /// Returns null when sending is allowed, "" for a silent refusal (missing input, or an
        /// animal that cannot pull), and otherwise a message for the player.
        /// </summary>
        internal static string CanSend(Player p, RoadSign s, Character c)
        {
            if (p == null || s == null || c == null || !Beasts.CanPull(c)) return "";
            if (SignOf(c) != s.Id) return "Register it at this sign first.";
            if (!Signs.InArea(s, c.transform.position)) return "Bring it into the circle in front of the sign.";
            // The player must be within 10 m of the sign.
            if (Vector3.Distance(p.transform.position, s.transform.position) > 10f) return "Come closer to the sign.";
            if (BK.Ridden(c)) return "Get off it first.";
            Vagon cart = Hitch.CartOf(c);
            if (cart == null) return "Hitch it to a cart first.";
            Kind kind = Beasts.KindOf(c);
            if (Hitch.TooFull(cart, c)) return "The cart is too full for it (" + Hitch.Load(cart, kind) + ").";
            if (Destinations(s.Id).Count == 0) return "No road leads from this sign to a sign you know yet.";
            return null;
        }

        internal static void Send(Player p, RoadSign from, Character c, Vagon cart, long to, float length)
        {
            // Null objects here are reported as being too far from the sign.
            if (from == null || c == null || cart == null)
            {
                Plugin.Say(p, "Too far from the sign: nothing was sent.");
                return;
            }
            string why = CanSend(p, from, c);
            if (why != null)
            {
                Plugin.Say(p, why.Length > 0 ? why : "It can't be sent.");
                return;
            }
            SignInfo target = Store.Sign(to);
            // The target sign must still be known, and the cart must still be the one hitched to
            // this animal.
            if (target == null || Hitch.CartOf(c) != cart)
            {
                Plugin.Say(p, "It can't be sent.");
                return;
            }
            ZNetView beastView = BK.View(c);
            ZNetView cartView = BK.View(cart);
            if (!beastView.IsOwner()) beastView.ClaimOwnership();
            if (!cartView.IsOwner()) cartView.ClaimOwnership();
            Kind kind = Beasts.KindOf(c);
            float travel = TravelSeconds(kind, length);
            ZDO beastZdo = beastView.GetZDO();
            ZDO cartZdo = cartView.GetZDO();
            // The destination sign is written and the leash and rider fields are cleared before
            // packing, so the parcel already carries the new state.
            beastZdo.Set(Beasts.SignKey, to);
            beastZdo.Set(Beasts.SignNameKey, target.Name);
            beastZdo.Set(BK.LeashKey, 0L);
            beastZdo.Set(BK.RiderKey, 0L);
            // The cart's position and rotation are stored relative to the animal's facing, so
            // Receive can rebuild the same arrangement facing any direction.
            Quaternion inverse = Quaternion.Inverse(c.transform.rotation);
            Parcels.Add(MakeParcel(to, target.Name, from.Id, from.Name, beastZdo, cartZdo,
                inverse * (cart.transform.position - c.transform.position),
                inverse * cart.transform.rotation,
                Utils.GetPrefabName(c.gameObject), Beasts.Name(c), p.GetPlayerName(), travel));
            long id = Beasts.Id(c);
            string name = Beasts.Name(c);
            // Both objects are destroyed only after the parcel holds their packed data.
            ZNetScene.instance.Destroy(cart.gameObject);
            ZNetScene.instance.Destroy(c.gameObject);
            Beasts.Forget();
            // The record keeps the arrival time, which CanCall uses to refuse a call while the
            // animal is still travelling.
            Store.SetBeast(new BeastRec
            {
                Id = id,
                Sign = to,
                SignName = target.Name,
                Name = name,
                Prefab = kind.Prefab,
                ArriveMs = NowMs() + (long)(travel * 1000f)
            });
            Plugin.Say(p, name + " is on the way to " + target.Name + " with the cart. It arrives in about " + Clock(travel) + ". Go there to receive it.");
            Plugin.Debug("[send] " + name + " (" + id + ") from '" + from.Name + "' to '" + target.Name + "', " + length.ToString("0") + " m, " + travel.ToString("0") + " s");
        }

        /// <summary>
        /// The cart part of the parcel (data, prefab and relative pose) is filled only when a cart
        /// ZDO is given, and text fields are never left null.
        /// </summary>
        static Parcel MakeParcel(long to, string toName, long fromId, string fromName, ZDO beast, ZDO cart, Vector3 relPos, Quaternion relRot, string prefab, string name, string sender, float travel)
        {
            var parcel = new Parcel
            {
                To = to,
                ToName = toName,
                From = fromId,
                FromName = fromName ?? "",
                Arrive = NowMs() + (long)(travel * 1000f),
                Beast = Pack(beast),
                BeastPrefab = beast.GetPrefab(),
                BeastId = beast.GetLong(Beasts.IdKey, 0L),
                Owner = beast.GetLong(Beasts.OwnerKey, 0L),
                Name = name ?? "",
                Sender = sender ?? "",
                Prefab = prefab ?? ""
            };
            if (cart != null)
            {
                parcel.Cart = Pack(cart);
                parcel.CartPrefab = cart.GetPrefab();
                parcel.RelPos = relPos;
                parcel.RelRot = relRot;
            }
            return parcel;
        }

        /// <summary>
        /// Builds a Parcel from a delivery object in the world (prefab Hash) whose fields are
        /// stored under the keys above. The cart fields are read only when cart data is present.
        /// </summary>
        static Parcel FromOld(ZDO d)
        {
            var parcel = new Parcel
            {
                To = d.GetLong(ToKey, 0L),
                ToName = d.GetString(ToNameKey, ""),
                From = d.GetLong(FromKey, 0L),
                FromName = d.GetString(FromNameKey, ""),
                Arrive = d.GetLong(ArriveKey, 0L),
                Beast = d.GetByteArray(BeastPkgKey, null),
                BeastPrefab = d.GetInt(BeastPrefabKey, 0),
                BeastId = d.GetLong(BeastIdKey, 0L),
                Owner = d.GetLong(Beasts.OwnerKey, 0L),
                Name = d.GetString(BeastNameKey, ""),
                Sender = d.GetString(SenderKey, ""),
                Prefab = d.GetString(BeastPrefabNameKey, "")
            };
            byte[] cart = d.GetByteArray(CartPkgKey, null);
            if (cart != null)
            {
                parcel.Cart = cart;
                parcel.CartPrefab = d.GetInt(CartPrefabKey, 0);
                parcel.RelPos = d.GetVec3(RelPosKey, parcel.RelPos);
                parcel.RelRot = d.GetQuaternion(RelRotKey, Quaternion.identity);
            }
            return parcel;
        }

        internal static void Receive(Player p, RoadSign s, Parcel pc)
        {
            // Only a parcel still in Parcels can be received, so a second attempt on the same
            // parcel does nothing.
            if (pc == null || s == null || !Parcels.All().Contains(pc)) return;
            if (pc.SecondsLeft > 0f)
            {
                Plugin.Say(p, "It hasn't arrived yet.");
                return;
            }
            // Area.Check returns a reason when the sign's circle cannot take the delivery, and
            // null when it can.
            string blocked = Area.Check(s.AreaCenter, Signs.AreaRadius);
            if (blocked != null)
            {
                Plugin.Say(p, blocked);
                return;
            }
            byte[] beastData = pc.Beast;
            if (beastData == null || beastData.Length == 0)
            {
                Plugin.Say(p, "This delivery is empty.");
                // A parcel with no animal data is removed, so it does not stay listed.
                Parcels.Remove(pc);
                return;
            }
            byte[] cartData = pc.Cart;
            Quaternion facing = Quaternion.LookRotation(s.Front);
            Vector3 relPos = pc.RelPos;
            Quaternion relRot = pc.RelRot;
            Vector3 center = s.AreaCenter;
            // The pair is placed so that the midpoint between animal and cart sits on the circle's
            // center. With relPos (0,0,-3) and identity facing, the animal stands at center +
            // (0,0,1.5) and the cart at center + (0,0,-1.5). Without a cart, the animal stands on
            // the center.
            Vector3 beastPos = cartData != null ? center - facing * relPos * 0.5f : center;
            beastPos.y = Hitch.Ground(beastPos, center.y) + 0.1f;
            // The parcel is removed before the objects are created, so the same parcel is not
            // spawned again.
            Parcels.Remove(pc);
            ZDO beast = Unpack(beastData, pc.BeastPrefab, beastPos, facing);
            // A home point that was set is moved to the arrival spot; an unset (zero) one stays
            // unset.
            if (beast.GetVec3(BK.HomeKey, Vector3.zero) != Vector3.zero)
                beast.Set(BK.HomeKey, beastPos);
            if (cartData != null)
            {
                Vector3 cartPos = beastPos + facing * relPos;
                // The cart is raised to at least the animal's height plus its stored height
                // offset, then lifted by another 0.15.
                cartPos.y = Mathf.Max(beastPos.y + relPos.y, Hitch.Ground(cartPos, beastPos.y)) + 0.15f;
                Unpack(cartData, pc.CartPrefab, cartPos, facing * relRot);
            }
            string name = pc.Name.Length > 0 ? pc.Name : "The animal";
            long id = pc.BeastId;
            beast.Set(Beasts.SignKey, s.Id);
            beast.Set(Beasts.SignNameKey, s.Name);
            // The Store record is updated only if one exists; its arrival time is cleared because
            // the animal is now here.
            Beasts.Forget();
            BeastRec rec;
            if (Store.Beasts().TryGetValue(id, out rec))
            {
                rec.Sign = s.Id;
                rec.SignName = s.Name;
                rec.ArriveMs = 0L;
                Store.SetBeast(rec);
            }
            Plugin.Say(p, name + " arrived at " + s.Name + (cartData != null ? " with the cart." : "."));
            Plugin.Debug("[receive] " + name + " (" + id + ") at '" + s.Name + "'");
        }

        /// <summary>
        /// Returns null when a call is allowed, "" to refuse silently, or a reason. Only a sign
        /// with a direct road to here can be called from.
        /// </summary>
        internal static string CanCall(RoadSign here, BeastRec b)
        {
            if (here == null || b == null) return "";
            if (b.Sign == here.Id) return "It is registered here.";
            if (!Signs.RoadsFrom(here.Id).ContainsKey(b.Sign)) return "No road leads from here to " + b.SignName + ".";
            if (b.ArriveMs > NowMs()) return "Still on the way to " + b.SignName + " (" + Clock((b.ArriveMs - NowMs()) / 1000f) + ").";
            // Only one call at a time: while an answer is awaited, a new call is refused.
            if (_callWait > Time.time) return "Waiting for an answer...";
            return null;
        }

        internal static void Call(Player p, RoadSign here, BeastRec b)
        {
            string why = CanCall(here, b);
            if (why != null)
            {
                if (why.Length > 0) Plugin.Say(p, why);
                return;
            }
            // Handlers are registered before the request goes out, so the answer can be received.
            Register();
            // The key exists, because CanCall checked the direct road.
            float length = Signs.RoadsFrom(here.Id)[b.Sign];
            Kind kind = Beasts.KindOf(b.Prefab);
            // If this peer still holds the animal's parcel, it is turned around locally from its
            // current destination toward here, with a new travel time starting now.
            Parcel carried = Parcels.OfBeast(b.Id);
            if (carried != null)
            {
                float travel = TravelSeconds(kind, length);
                carried.From = carried.To;
                carried.FromName = carried.ToName;
                carried.To = here.Id;
                carried.ToName = here.Name;
                carried.Sender = p.GetPlayerName();
                carried.Arrive = NowMs() + (long)(travel * 1000f);
                Parcels.Save();
                b.Sign = here.Id;
                b.SignName = here.Name;
                b.ArriveMs = carried.Arrive;
                Store.SetBeast(b);
                Plugin.Say(p, b.Name + " is on the way here. It arrives in about " + Clock(travel) + ".");
                Plugin.Debug("[call] " + b.Name + " (" + b.Id + ") turned around to '" + here.Name + "', " + travel.ToString("0") + " s");
                return;
            }
            // The request carries animal id, current sign, target sign id, target name, position,
            // travel seconds and sender name; OnCall reads them in this same order.
            var pkg = new ZPackage();
            pkg.Write(b.Id);
            pkg.Write(b.Sign);
            pkg.Write(here.Id);
            pkg.Write(here.Name);
            pkg.Write(here.transform.position);
            pkg.Write(TravelSeconds(kind, length));
            pkg.Write(p.GetPlayerName());
            // Waits 8 seconds for an answer; Update reports a timeout after that.
            _callWait = Time.time + 8f;
            _callBeast = b.Id;
            _callTo = here.Id;
            _callToName = here.Name;
            Plugin.Debug("[call] asking the server for " + b.Name + " (" + b.Id + ") from '" + b.SignName + "'");
            if (ZNet.instance.IsServer())
            {
                // On the server the request is handled directly, with this peer's own session id
                // as the sender.
                OnCall(ZDOMan.GetSessionID(), pkg);
                return;
            }
            long server = ServerPeer != null ? (long)ServerPeer.Invoke(ZRoutedRpc.instance, null) : 0L;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcCall, pkg);
        }

        static void Register()
        {
            var r = ZRoutedRpc.instance;
            // Does nothing without an RPC instance, or when the handlers are already on this one.
            if (r == null || r == _registeredOn) return;
            r.Register<ZPackage>(RpcCall, OnCall);
            r.Register<ZPackage>(RpcAnswer, OnAnswer);
            _registeredOn = r;
        }

        static void OnCall(long sender, ZPackage pkg)
        {
            // Only the server handles calls.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            pkg.SetPos(0);
            long beastId = pkg.ReadLong();
            long fromSign = pkg.ReadLong();
            long toSign = pkg.ReadLong();
            string toName = pkg.ReadString();
            // The position is read only to move past it.
            pkg.ReadVector3();
            float travel = pkg.ReadSingle();
            string senderName = pkg.ReadString();

            bool ok;
            string message;
            float seconds = 0f;
            Parcel parcel = null;
            var zdos = Zdos();
            ZDO beast = null;
            ZDO cart = null;
            ZDO old = null;
            if (zdos != null)
            {
                // One pass over all ZDOs: delivery objects with a matching animal id become `old`,
                // and any other object with a matching id becomes `beast`. If there are several
                // matches, the last one seen wins.
                foreach (ZDO z in zdos.Values)
                {
                    if (z == null || !z.IsValid()) continue;
                    if (z.GetPrefab() == Hash)
                    {
                        if (z.GetLong(BeastIdKey, 0L) == beastId) old = z;
                    }
                    else if (z.GetLong(Beasts.IdKey, 0L) == beastId)
                    {
                        beast = z;
                    }
                }
            }

            long me = ZDOMan.GetSessionID();
            // Who asks is told by the peer that sent the call (this server's own player for its
            // own calls), never by the call itself.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO asker = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            // The asker's player id is the local player's when the server calls for itself;
            // otherwise it is read from the sending peer's character ZDO, and 0 if neither is
            // found.
            long askerId = sender == me && Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : asker != null ? asker.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            ZDO found = old ?? beast;
            // A delivery object takes precedence over a live animal, and either one must belong to
            // the asker.
            if (found != null && found.GetLong(Beasts.OwnerKey, 0L) != askerId)
            {
                ok = false;
                message = "Someone else has registered it.";
            }
            else if (old != null)
            {
                if (SecondsLeft(old) > 0f)
                {
                    ok = false;
                    message = "It is still on the way to " + old.GetString(ToNameKey, "its sign") + ".";
                }
                else
                {
                    // An arrived delivery object is turned into a parcel headed for the new sign,
                    // and the world object is removed.
                    parcel = FromOld(old);
                    parcel.From = parcel.To;
                    parcel.FromName = parcel.ToName;
                    parcel.To = toSign;
                    parcel.ToName = toName;
                    parcel.Sender = senderName;
                    parcel.Arrive = NowMs() + (long)(travel * 1000f);
                    old.SetOwner(me);
                    ZDOMan.instance.DestroyZDO(old);
                    ok = true;
                    seconds = travel;
                    message = "";
                }
            }
            else if (beast != null)
            {
                // The animal must still be at the sign the caller saw in its record, and must not
                // be ridden.
                if (beast.GetLong(Beasts.SignKey, 0L) != fromSign)
                {
                    ok = false;
                    message = "It is no longer registered at that sign.";
                }
                else if (beast.GetLong(BK.RiderKey, 0L) != 0L)
                {
                    ok = false;
                    message = "Someone is riding it.";
                }
                else
                {
                    long cartId = beast.GetLong(Beasts.CartKey, 0L);
                    if (cartId != 0L)
                    {
                        foreach (ZDO z in zdos.Values)
                        {
                            // The cart must carry the animal's cart id and also point back to this
                            // animal.
                            if (z != null && z.IsValid() && z.GetLong(Hitch.CartIdKey, 0L) == cartId && z.GetLong(Hitch.BeastKey, 0L) == beastId)
                            {
                                cart = z;
                                break;
                            }
                        }
                    }
                    // A cart link that finds no cart is cleared on the animal.
                    if (cart == null && cartId != 0L) beast.Set(Beasts.CartKey, 0L);
                    beast.SetOwner(me);
                    beast.Set(Beasts.SignKey, toSign);
                    beast.Set(Beasts.SignNameKey, toName);
                    beast.Set(BK.LeashKey, 0L);
                    Quaternion inverse = Quaternion.Inverse(beast.GetRotation());
                    Vector3 relPos = cart != null ? inverse * (cart.GetPosition() - beast.GetPosition()) : Vector3.zero;
                    Quaternion relRot = cart != null ? inverse * cart.GetRotation() : Quaternion.identity;
                    string prefabName = "";
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(beast.GetPrefab()) : null;
                    if (prefab != null) prefabName = prefab.name;
                    string name = beast.GetString(ZDOVars.s_tamedName, "");
                    if (string.IsNullOrEmpty(name)) name = prefabName.Length > 0 ? prefabName : "Your animal";
                    // The server has no name for the source sign, so FromName is left empty.
                    parcel = MakeParcel(toSign, toName, fromSign, "", beast, cart, relPos, relRot, prefabName, name, senderName, travel);
                    if (cart != null)
                    {
                        cart.SetOwner(me);
                        ZDOMan.instance.DestroyZDO(cart);
                    }
                    // The cart and animal are destroyed only after MakeParcel has packed them.
                    ZDOMan.instance.DestroyZDO(beast);
                    ok = true;
                    seconds = travel;
                    message = "";
                }
            }
            else
            {
                ok = false;
                message = "It can't be found anywhere in the world.";
            }

            Plugin.Debug("[call] server: " + beastId + " -> '" + toName + "': " + (ok ? "on the way, " + seconds.ToString("0") + " s" : message));

            // The answer holds ok, message, seconds and a parcel flag, plus the packed parcel
            // bytes when the flag is true. OnAnswer reads them in this order.
            var answer = new ZPackage();
            answer.Write(ok);
            answer.Write(message);
            answer.Write(seconds);
            answer.Write(parcel != null);
            if (parcel != null)
            {
                var data = new ZPackage();
                parcel.Write(data);
                answer.Write(data.GetArray());
            }
            if (sender == me)
            {
                OnAnswer(sender, answer);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, answer);
        }

        static void OnAnswer(long sender, ZPackage answer)
        {
            answer.SetPos(0);
            bool ok = answer.ReadBool();
            string message = answer.ReadString();
            float seconds = answer.ReadSingle();
            Parcel parcel = answer.ReadBool() ? Parcel.Read(new ZPackage(answer.ReadByteArray())) : null;
            // Clearing the wait ends the timeout and lets the next call through.
            _callWait = 0f;
            Player player = Player.m_localPlayer;
            if (parcel != null)
            {
                // The parcel is kept only if a local player exists to hold it; otherwise it is
                // logged as lost.
                if (player != null) Parcels.Add(parcel);
                else Plugin.Log.LogError("[call] " + parcel.Name + " came back with nobody to carry it.");
            }
            if (player == null) return;
            BeastRec rec;
            // Uses the animal and sign stored by the last Call, because the answer itself does not
            // name them.
            Store.Beasts().TryGetValue(_callBeast, out rec);
            string name = rec != null ? rec.Name : "Your animal";
            if (!ok)
            {
                Plugin.Say(player, message);
                return;
            }
            if (rec != null)
            {
                rec.Sign = _callTo;
                rec.SignName = _callToName;
                rec.ArriveMs = NowMs() + (long)(seconds * 1000f);
                Store.SetBeast(rec);
            }
            Plugin.Say(player, name + " is on the way here. It arrives in about " + Clock(seconds) + ".");
        }

        /// <summary>
        /// Keeps the RPC handlers registered on the current instance, and reports a call that got
        /// no answer within its wait time.
        /// </summary>
        internal static void Update()
        {
            Register();
            if (_callWait > 0f && Time.time > _callWait)
            {
                _callWait = 0f;
                Plugin.Say(Player.m_localPlayer, "No answer: the server needs Beast Roads installed for \"Call here\".");
            }
        }
    }
}
