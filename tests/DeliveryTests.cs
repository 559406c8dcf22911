/*
 * Tests sending a registered animal and its cart from one road sign to another. They cover the
 * send list and each reason it is refused, and packing both into a parcel that removes them from
 * the world. They also check that the pair is rebuilt at the target once the trip time has passed
 * and stone road lies near it, and calling an animal to the sign where the player stands. Further
 * tests cover per-world storage of all records and the route, trip-time, clock and parcel-format
 * helpers. Most tests build the same four-sign network, so the names, the 40 m and 75 m distances
 * and the 20 s trips recur.
 */
using System.Collections.Generic;
using System.Linq;
using BeastRoads;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using static Harness;
using static HitchTests;
using static WindowTests;

public class DeliveryTests
{
    /// <summary>Four signs in a row, Dale - Ford - Mill - Hill, with roads Ford-Mill (40 m) and Mill-Hill (35 m) saved on them; the player has walked by all of them and stands at Ford.</summary>
    static (RoadSign ford, RoadSign mill, RoadSign hill) Network()
    {
        RoadSign ford = Sign(At(0, 3), "Ford"), mill = Sign(At(20, 3), "Mill"), hill = Sign(At(40, 3), "Hill");
        Sign(At(-20, 3), "Dale");
        // Dale gets no road at all, so every test has a known sign that cannot be reached.
        ford.SaveRoad(mill.Id, 40f);
        mill.SaveRoad(hill.Id, 35f);
        // The list ends at x = 0, so the player is left at Ford; reordering it would leave the
        // player elsewhere.
        foreach (float x in new[] { -20f, 40f, 20f, 0f }) { Me.transform.position = At(x, 0); Run(1.1f); }
        return (ford, mill, hill);
    }

    /// <summary>A lox hitched to a cart, standing in Ford's circle and registered there.</summary>
    static (Vagon, Character, long) RegisteredAtFord(RoadSign ford)
    {
        var (cart, lox) = Hitched(at: At(0, 5.5f));
        Run(0.6f);
        Open(ford);
        Click("Register");
        return (cart, lox, Beasts.Id(lox));
    }

    /// <summary>"Send" on the animal's card, then the destination in its list.</summary>
    static void SendTo(string sign)
    {
        Click("Send");
        // One engine step before the destination entry is clicked; SendPacksTheAnimalAndItsCart
        // only finds the "Send Bessie to:" list after such a step.
        Engine.Step();
        Click(sign);
    }

    static void Walk(float x) { Me.transform.position = At(x, 0); Run(0.1f); }

    [Fact]
    public void SendPacksTheAnimalAndItsCart()
    {
        Enter();
        var (ford, mill, hill) = Network();
        var (cart, lox) = Hitched(at: At(0, 5.5f));
        Run(0.6f);
        Open(ford);
        // Before Register, the card asks for registration, and Send opens no destination list.
        Assert.Contains("Register it at this sign first.", Shown);
        Click("Send");
        Assert.DoesNotContain("Send Bessie to:", Shown);
        Click("Register");
        Click("Send");
        Engine.Step();
        Assert.Contains("Send Bessie to:", Shown);
        Assert.Contains("40 m of road", Shown);
        // 75 m is 40 m from Ford to Mill plus 35 m from Mill to Hill, so the entry names Mill as
        // the stop on the way.
        Assert.Contains("75 m of road (via Mill)", Shown);
        Assert.Contains("no road from here yet", Shown);
        // Signs with no road from here come after the ones that can be reached.
        Assert.True(Shown.IndexOf("[Dale]") > Shown.IndexOf("[Hill]"));
        // The ZDOs are taken before the send, because afterwards the animal and cart compare equal
        // to null, and their ZDOs must be invalid.
        ZDO beastZdo = Zdo(lox), cartZdo = Zdo(cart);
        long id = Beasts.Id(lox);
        Click("Hill");
        Assert.Equal("Bessie is on the way to Hill with the cart. It arrives in about 0:20. Go there to receive it.", LastSaid);
        Assert.True(lox == null && cart == null);
        Assert.False(beastZdo.IsValid() || cartZdo.IsValid());
        Parcel parcel = Parcels.All().Single();
        Assert.Equal((hill.Id, ford.Id, id, "Bessie"), (parcel.To, parcel.From, parcel.BeastId, parcel.Name));
        Assert.NotNull(parcel.Cart);
        // The animal's record moves to Hill at once, with the parcel's arrival time, while the
        // parcel is still on the way.
        BeastRec rec = Store.Beasts()[id];
        Assert.Equal(hill.Id, rec.Sign);
        Assert.Equal(parcel.Arrive, rec.ArriveMs);
        Open(ford);
        Assert.Contains("On the way to other signs", Shown);
        Assert.Contains("To Hill, from Ford, with a cart", Shown);
        NoErrors();
    }

    [Fact]
    public void SendRefusals()
    {
        Enter();
        var (ford, mill, hill) = Network();
        var (cart, lox, id) = RegisteredAtFord(ford);
        Assert.Null(Deliveries.CanSend(Me, ford, lox));
        // Each refusal is set up alone and undone before the next one, so CanCall and CanSend
        // report one cause at a time.
        Me.transform.position = At(0, -8);
        Assert.Equal("Come closer to the sign.", Deliveries.CanSend(Me, ford, lox));
        Me.transform.position = At(0, 0);
        // A non-zero rider id on the animal's ZDO counts as being ridden; setting it back to 0L
        // clears this again.
        Zdo(lox).Set("Beastkeeper_rider".GetStableHashCode(), Me.GetPlayerID());
        Assert.Equal("Get off it first.", Deliveries.CanSend(Me, ford, lox));
        Zdo(lox).Set("Beastkeeper_rider".GetStableHashCode(), 0L);
        lox.transform.position = At(8, 9);
        Assert.Equal("Bring it into the circle in front of the sign.", Deliveries.CanSend(Me, ford, lox));
        Hitch.Unhitch(Me, lox);
        lox.transform.position = At(0, 9);
        Assert.Equal("Hitch it to a cart first.", Deliveries.CanSend(Me, ford, lox));
        RoadSign dale = RoadSign.All.Single(r => r.Name == "Dale");
        var (full, bear) = Hitched("Bjorn", "Bruno", At(-20, 5.5f));
        Run(0.6f);
        Me.transform.position = At(-20, 0);
        Deliveries.Register(Me, dale, bear);
        Assert.Equal("No road leads from this sign to a sign you know yet.", Deliveries.CanSend(Me, dale, bear));
        // Adding straight to the item list skips the slot limit, so the bear's cart holds 10 items
        // against 9 allowed slots and produces "10 / 9".
        for (int i = 0; i < 10; i++) Cart(full).GetAllItems().Add(Item());
        Assert.Equal("The cart is too full for it (10 / 9 slots).", Deliveries.CanSend(Me, dale, bear));
    }

    [Fact]
    public void ReceiveRecreatesTheAnimalHitchedToItsCart()
    {
        Enter();
        var (ford, mill, hill) = Network();
        var (cart, lox, id) = RegisteredAtFord(ford);
        // The cart's id is kept so that the rebuilt cart can be shown to be the same one.
        long cartId = Key(cart, "BeastRoads_cartId");
        Cart(cart).AddItem(Item("Coal"));
        SendTo("Hill");
        Walk(40);
        Open(hill);
        Assert.Contains("Deliveries", Shown);
        Assert.Contains("From Ford, sent by Tester, with a cart", Shown);
        Assert.Contains(Shown, s => s.StartsWith("Arrives in 0:"));
        Click("Receive delivery");
        // Receiving before the trip is over leaves the parcel in place.
        Assert.Single(Parcels.All());
        // 20.5 s is just past the 20 s trip, so the parcel shows as arrived.
        Run(20.5f);
        Assert.Contains("Arrived", Shown);
        // An arrived parcel is still refused while no stone road lies near the sign, and is only
        // taken after paving.
        Assert.Contains("There is no stone road in the area.", Shown);
        Pave(40, 3, 15);
        Run(1f);
        Click("Receive delivery");
        Assert.Equal("Bessie arrived at Hill with the cart.", LastSaid);
        Assert.Empty(Parcels.All());
        Run(1f);
        Character back = Beasts.Find(id);
        Vagon pulled = Hitch.CartOf(back);
        Assert.Equal(("Bessie", cartId), (back.GetHoverName(), Key(pulled, "BeastRoads_cartId")));
        Assert.True(Signs.InArea(hill, back.transform.position));
        // The rebuilt cart's attach joint must be bound to the new animal's rigidbody; a matching
        // name alone would not prove it is hitched.
        Assert.Same(back.GetComponent<Rigidbody>(), ((ConfigurableJoint)HarmonyLib.AccessTools.Field(typeof(Vagon), "m_attachJoin").GetValue(pulled)).connectedBody);
        Assert.Equal("Coal", Cart(pulled).GetAllItems().Single().m_dropPrefab.name);
        // Receiving keeps the record at Hill and clears its arrival time to 0.
        Assert.Equal((hill.Id, 0L), (Store.Beasts()[id].Sign, Store.Beasts()[id].ArriveMs));
        NoErrors();
    }

    static Inventory Cart(Vagon v) => v.m_container.GetInventory();

    [Fact]
    public void CallHereFetchesTheAnimalFromAnotherSign()
    {
        Enter();
        var (ford, mill, hill) = Network();
        var (cart, lox, id) = RegisteredAtFord(ford);
        Walk(20);
        Open(mill);
        Assert.Contains("Your animals at other signs", Shown);
        Assert.Contains("Registered at Ford", Shown);
        Click("Call here");
        Assert.Equal("Bessie is on the way here. It arrives in about 0:20.", LastSaid);
        Engine.Step();
        Assert.True(lox == null && cart == null);
        // Calling moves both the parcel target and the record to Mill right away.
        Assert.Equal(mill.Id, Parcels.All().Single().To);
        Assert.Equal(mill.Id, Store.Beasts()[id].Sign);
        Pave(20, 3, 15);
        Run(20.5f);
        Click("Receive delivery");
        Assert.Equal("Bessie arrived at Mill with the cart.", LastSaid);
        NoErrors();
    }

    [Fact]
    public void CallTurnsAroundACarriedParcelAndAnOldDelivery()
    {
        Enter();
        var (ford, mill, hill) = Network();
        var (cart, lox, id) = RegisteredAtFord(ford);
        // After 20.5 s the parcel has reached Hill but has not been received; Call turns it
        // around, so it now runs from Hill to Mill.
        SendTo("Hill");
        Run(20.5f);
        Walk(20);
        Open(mill);
        Click("Call here");
        Assert.Equal("Bessie is on the way here. It arrives in about 0:20.", LastSaid);
        Parcel p = Parcels.All().Single();
        Assert.Equal((mill.Id, hill.Id), (p.To, p.From));

        Walk(0);
        var (cart2, bear) = Hitched("Bjorn", "Bruno", At(0, 5.5f));
        Run(0.6f);
        Open(ford);
        Click("Register");
        long bearId = Beasts.Id(bear);
        // A delivery stored as its own world ZDO with the Deliveries keys, holding the bear's
        // serialised ZDO, instead of as an entry in Parcels. Its arrival time is 1000 ms in the
        // past and its owner is another player id.
        var pkg = new ZPackage();
        Zdo(bear).Serialize(pkg);
        ZDO old = ZDOMan.instance.CreateNewZDO(At(0, 9), Deliveries.Hash);
        old.Set(Deliveries.ToKey, ford.Id);
        old.Set(Deliveries.ToNameKey, "Ford");
        old.Set(Deliveries.BeastIdKey, bearId);
        old.Set(Deliveries.BeastNameKey, "Bruno");
        old.Set(Deliveries.BeastPkgKey, pkg.GetArray());
        old.Set(Deliveries.BeastPrefabKey, "Bjorn".GetStableHashCode());
        old.Set(Deliveries.ArriveKey, Deliveries.NowMs() - 1000);
        old.Set(Beasts.OwnerKey, 42L);
        // With the bear and cart destroyed, only the hand-built ZDO still holds the bear.
        ZNetScene.instance.Destroy(bear.gameObject);
        ZNetScene.instance.Destroy(cart2.gameObject);
        Walk(20);
        Deliveries.Call(Me, mill, Store.Beasts()[bearId]);
        // The stranger owner id 42 on the stored ZDO makes Call refuse; the owner is then set to
        // the player.
        Assert.Equal("Someone else has registered it.", LastSaid);
        old.Set(Beasts.OwnerKey, Me.GetPlayerID());
        Open(mill);
        // Two clicks in a row; after one step the bear must be on its way to Mill, the stored ZDO
        // must be gone and a parcel must exist for the bear.
        GUI.Click("Call here");
        GUI.Click("Call here");
        Engine.Step();
        Assert.Equal("Bruno is on the way here. It arrives in about 0:20.", LastSaid);
        Assert.False(old.IsValid());
        Parcel fromOld = Parcels.OfBeast(bearId);
        Assert.Equal((mill.Id, "Bruno"), (fromOld.To, fromOld.Name));
        NoErrors();
    }

    [Fact]
    public void CallRefusals()
    {
        Enter();
        var (ford, mill, hill) = Network();
        var (cart, lox, id) = RegisteredAtFord(ford);
        BeastRec rec = Store.Beasts()[id];
        Assert.Equal("It is registered here.", Deliveries.CanCall(ford, rec));
        // Hill is refused, although Ford's list of destinations reaches Hill through Mill.
        Assert.Equal("No road leads from here to Ford.", Deliveries.CanCall(hill, rec));
        Walk(20);
        Zdo(lox).Set("Beastkeeper_rider".GetStableHashCode(), Me.GetPlayerID());
        Deliveries.Call(Me, mill, rec);
        Assert.Equal("Someone is riding it.", LastSaid);
        Zdo(lox).Set("Beastkeeper_rider".GetStableHashCode(), 0L);
        Zdo(lox).Set(Beasts.SignKey, hill.Id);
        // The record still names Ford while the animal's ZDO now names Hill, so Call refuses the
        // stale record.
        Deliveries.Call(Me, mill, rec);
        Assert.Equal("It is no longer registered at that sign.", LastSaid);
        Zdo(lox).Set(Beasts.SignKey, ford.Id);
        Zdo(lox).Set(Beasts.OwnerKey, 42L);
        Deliveries.Call(Me, mill, rec);
        Assert.Equal("Someone else has registered it.", LastSaid);
        Assert.True(Zdo(lox).IsValid());
        // Id 99 matches no animal, parcel or stored delivery.
        Deliveries.Call(Me, mill, new BeastRec { Id = 99, Sign = ford.Id, SignName = "Ford", Name = "Ghost", Prefab = "Lox" });
        Assert.Equal("It can't be found anywhere in the world.", LastSaid);
        // 65000 ms ahead is 65 s, shown as 1:05.
        rec.ArriveMs = Deliveries.NowMs() + 65000;
        Assert.Equal("Still on the way to Ford (1:05).", Deliveries.CanCall(mill, rec));
        rec.ArriveMs = 0;

        // As a client, Call waits for the server; 8.5 s with no reply produces the timeout
        // message, and after that CanCall allows a new try.
        ZNet.instance.m_isServer = false;
        Deliveries.Call(Me, mill, rec);
        Assert.Equal("Waiting for an answer...", Deliveries.CanCall(mill, rec));
        Run(8.5f);
        Assert.Equal("No answer: the server needs Beast Roads installed for \"Call here\".", LastSaid);
        Assert.Null(Deliveries.CanCall(mill, rec));
    }

    [Fact]
    public void RecordsAreKeptPerWorld()
    {
        Player me = Enter(7, 5001);
        var (ford, mill, hill) = Network();
        var (cart, lox, id) = RegisteredAtFord(ford);
        SendTo("Mill");
        Store.AddPending(hill.Id, ford.Id, 99f);
        long millId = mill.Id;
        // Records are stored under keys that end in the first Enter argument; 8 shows empty
        // stores, and 7 again brings back the signs, roads, pending road, record and parcel.
        Assert.Contains("BeastRoads_parcels_7", me.m_customData.Keys);
        Enter(8, 5001);
        Assert.Empty(Store.Signs());
        Assert.Empty(Store.Roads());
        Assert.Empty(Store.Beasts());
        Assert.Empty(Parcels.All());
        Player back = Enter(7, 5001);
        Assert.Equal(new[] { "Dale", "Ford", "Hill", "Mill" }, Store.Signs().Values.Select(s => s.Name).OrderBy(n => n));
        Assert.Equal(2, Store.Roads().Count);
        Assert.Single(Store.Pending());
        Assert.Equal("Mill", Store.Beasts()[id].SignName);
        Assert.Equal(millId, Parcels.All().Single().To);
        // An empty raw value for signs reads back as no signs.
        Store.SetRaw("signs", "");
        Assert.Empty(Store.Signs());

        // Unreadable parcel text loads as no parcels. A later Add logs a message and leaves the
        // text unchanged, so the stored data is not overwritten.
        back.m_customData["BeastRoads_parcels_7"] = "not a parcel list";
        Enter(7, 5001);
        Assert.Empty(Parcels.All());
        Parcels.Add(new Parcel { Name = "Bessie" });
        Assert.Equal("not a parcel list", Me.m_customData["BeastRoads_parcels_7"]);
        Assert.Contains(Logger.Lines, l => l.Contains("Bessie can't be added"));
    }

    [Fact]
    public void ShortestRoadTravelTimeAndParcelFormat()
    {
        Enter();
        var (ford, mill, hill) = Network();
        Dictionary<long, float> d = Deliveries.Destinations(ford.Id, out Dictionary<long, long> prev);
        // Dale is missing because it cannot be reached, and Hill is 40 + 35 = 75 through Mill.
        Assert.Equal(new Dictionary<long, float> { [mill.Id] = 40f, [hill.Id] = 75f }, d);
        // Via lists only the signs in between, so the direct road to Mill gives an empty list.
        Assert.Equal(new[] { mill.Id }, Deliveries.Via(ford.Id, hill.Id, prev));
        Assert.Empty(Deliveries.Via(ford.Id, mill.Id, prev));
        // A direct 50 m road is shorter than the 75 m route, so it replaces it.
        ford.SaveRoad(hill.Id, 50f);
        Assert.Equal(50f, Deliveries.Destinations(ford.Id)[hill.Id]);
        // From these results: a lox covers 40 m in 20 s (2 m/s), a bear 320 m in 100 s (3.2 m/s),
        // and no kind 200 m in 50 s (4 m/s).
        Assert.Equal(20f, Deliveries.TravelSeconds(Beasts.KindOf("Lox"), 40f));
        Assert.Equal(100f, Deliveries.TravelSeconds(Beasts.KindOf("Bjorn"), 320f));
        Assert.Equal(50f, Deliveries.TravelSeconds(null, 200f));
        // 64.2 s is shown rounded up to 1:05, and negative times show as 0:00.
        Assert.Equal("1:05", Deliveries.Clock(64.2f));
        Assert.Equal("0:00", Deliveries.Clock(-3f));

        var bare = new Parcel { To = 1, ToName = "A", From = 2, Arrive = 3, BeastId = 4, Owner = 5, Name = "N", Sender = "S", Prefab = "Lox", BeastPrefab = 6, Beast = new byte[] { 1, 2 } };
        var pkg = new ZPackage();
        bare.Write(pkg);
        pkg.SetPos(0);
        Parcel r = Parcel.Read(pkg);
        Assert.Equal((1L, "A", 2L, 3L, 4L, 5L, "N", "S", "Lox", 6), (r.To, r.ToName, r.From, r.Arrive, r.BeastId, r.Owner, r.Name, r.Sender, r.Prefab, r.BeastPrefab));
        Assert.Equal(new byte[] { 1, 2 }, r.Beast);
        // With no cart written, Read gives a null Cart and CartPrefab -1.
        Assert.Null(r.Cart);
        Assert.Equal(-1, r.CartPrefab);
        bare.Cart = new byte[] { 9 };
        bare.CartPrefab = 7;
        bare.RelPos = new Vector3(1, 2, 3);
        pkg = new ZPackage();
        bare.Write(pkg);
        pkg.SetPos(0);
        r = Parcel.Read(pkg);
        // With a cart, the cart prefab and the relative position survive the round trip as well.
        Assert.Equal((7, new Vector3(1, 2, 3)), (r.CartPrefab, r.RelPos));
        Assert.Equal(new byte[] { 9 }, r.Cart);
    }
}
