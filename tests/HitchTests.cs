/*
 * Drives hitching a tamed animal to a cart through the game's own Interact calls, then checks the
 * state left behind: long keys on the cart and animal ZDOs that point at each other, the cart's
 * joint, mass, speeds, ropes and hover texts. Every test starts with Enter, spawns carts and
 * animals, and advances time with Run or Engine.Step so the patched update loops act before the
 * assertions. WindowTests imports these static helpers, so Zdo and Hitched must stay public and
 * keep their signatures.
 */
using System.Linq;
using BeastRoads;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Harness;

public class HitchTests
{
    public static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Keys are stored under the string's stable hash, and an unset long reads as 0, so the tests
    /// treat 0 as "not linked".
    /// </summary>
    public static long Key(Component c, string key) => Zdo(c).GetLong(key.GetStableHashCode());
    /// <summary>
    /// The joint field is private, so it is read by reflection; the cast gives null once the joint
    /// is gone, which the unhitch and unload tests assert.
    /// </summary>
    static ConfigurableJoint Joint(Vagon v) => AccessTools.Field(typeof(Vagon), "m_attachJoin").GetValue(v) as ConfigurableJoint;
    /// <summary>
    /// Identity rotation makes the cart face +z, so the hitch test can expect the animal to face
    /// Vector3.forward.
    /// </summary>
    static Vagon Cart(Vector3 at) => World.Spawn("Cart", at, Quaternion.identity).GetComponent<Vagon>();
    static Inventory Load(Vagon v) => v.m_container.GetInventory();

    public static ItemDrop.ItemData Item(string name = "Wood")
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        // Cloning gives every call its own item data, so ten calls add ten separate items rather
        // than sharing one instance.
        ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_dropPrefab = prefab;
        return it;
    }

    /// <summary>A tamed animal on the player's rope, hitched by E on a cart.</summary>
    public static (Vagon, Character) Hitched(string prefab = "Lox", string name = "Bessie", Vector3? at = null)
    {
        // The animal is placed 3 m to the side of the cart and 2 m behind it, then caught on the
        // rope, and the plain E interaction on the cart does the hitch. Nothing here checks that
        // the hitch took; later assertions on keys or the joint fail if it did not.
        Vagon cart = Cart(at ?? At(0, 5));
        Character beast = Tamed(prefab, cart.transform.position + new Vector3(3, 0, -2), name);
        Beastkeeper.Leash.CatchTamed(beast, Me);
        Me.Interact(cart.gameObject, false, false);
        return (cart, beast);
    }

    [Fact]
    public void EOnACartHitchesTheAnimalOnTheRope()
    {
        Player me = Enter();
        Vagon cart = Cart(At(0, 5));
        Character lox = Tamed("Lox", At(3, 3), "Bessie");
        Beastkeeper.Leash.CatchTamed(lox, me);
        // An empty cart offers the hitch by the animal's name and shows its load as 0 of 18 slots.
        string hover = cart.GetHoverText();
        Assert.Contains("[<color=yellow><b>E</b></color>] Hitch Bessie", hover);
        Assert.Contains("Load 0 / 18 slots", hover);

        me.Interact(cart.gameObject, false, false);
        // While hitched, the Beastkeeper tie is refused and no tie position is stored on the
        // animal.
        Assert.False(Beastkeeper.Tie.Interact(me, cart.gameObject));
        Assert.Equal(Vector3.zero, Zdo(lox).GetVec3("Beastkeeper_tie".GetStableHashCode(), Vector3.zero));

        Assert.Equal("Bessie is hitched to the cart. Ride it to pull the cart.", LastSaid);
        Vector3 hitch = cart.m_attachPoint.position;
        // The animal is moved 1.7 + 0.25 m ahead of the attach point along z (checked to 3
        // decimals) and turned to face the cart's forward.
        Assert.Equal(hitch.z + 1.7f + 0.25f, lox.transform.position.z, 3);
        Assert.Equal(Vector3.forward, lox.transform.forward);
        // The link is two-way: the cart gets its own id and the beast's id, and the beast gets the
        // cart's id. The anchor position is stored as well.
        long cartId = Key(cart, "BeastRoads_cartId");
        Assert.NotEqual(0, cartId);
        Assert.Equal(Key(lox, "BeastRoads_id"), Key(cart, "BeastRoads_beast"));
        Assert.Equal(cartId, Key(lox, "BeastRoads_cart"));
        Assert.NotEqual(Vector3.zero, Zdo(cart).GetVec3("BeastRoads_anchor".GetStableHashCode(), Vector3.zero));
        Assert.Same(lox.GetComponent<Rigidbody>(), Joint(cart).connectedBody);
        // Hitched mass is the animal's 400 plus the cart's extra pull mass; the rope key is
        // cleared because the hitch replaces the leash.
        Assert.Equal(400 + cart.m_playerExtraPullMass, lox.GetMass());
        Assert.Equal(0, Key(lox, "Beastkeeper_leash"));

        // Catching the hitched animal again and letting one frame pass makes the tie accept the
        // cart.
        Beastkeeper.Leash.CatchTamed(lox, me);
        Engine.Step();
        Assert.True(Beastkeeper.Tie.Interact(me, cart.gameObject));
        Assert.NotEqual(Vector3.zero, Zdo(lox).GetVec3("Beastkeeper_tie".GetStableHashCode(), Vector3.zero));
        NoErrors();
    }

    [Fact]
    public void AnimalThatCannotPullIsNotOfferedAndEDoesTheGamesThing()
    {
        Player me = Enter();
        Vagon cart = Cart(At(0, 0));
        // Standing at the attach point minus its offset lets the game's own attach succeed when E
        // falls through to it.
        me.transform.position = cart.m_attachPoint.position - cart.m_attachOffset;
        // Neither animal may pull: one is untamed with the leash key set by hand, and the other is
        // renamed so its object name reads as a wolf. Neither is offered, and E attaches the
        // player instead.
        Character wild = Tamed("Lox", At(3, 3), "Wild", tamed: false);
        Zdo(wild).Set("Beastkeeper_leash".GetStableHashCode(), me.GetPlayerID());
        Character wolf = Tamed("Lox", At(-3, 3), "Wolf");
        wolf.gameObject.name = "Wolf(Clone)";
        Beastkeeper.Leash.CatchTamed(wolf, me);
        Assert.DoesNotContain("Hitch", cart.GetHoverText());
        me.Interact(cart.gameObject, false, false);
        Assert.True(cart.IsAttached());
        Assert.Equal(0, Key(cart, "BeastRoads_beast"));
    }

    [Fact]
    public void HitchRefusalsSayWhy()
    {
        Player me = Enter();
        (Vagon cart, Character lox) = (Cart(At(0, 5)), Tamed("Lox", At(3, 3), "Bessie"));
        // Try puts the lox back on the rope before every attempt, so each refusal is tested from
        // the same starting point.
        void Try(Vagon v, string why)
        {
            Beastkeeper.Leash.CatchTamed(lox, me);
            me.Interact(v.gameObject, false, false);
            Assert.Equal(why, LastSaid);
        }
        Zdo(lox).Set("Beastkeeper_rider".GetStableHashCode(), me.GetPlayerID());
        Try(cart, "Get off Bessie first.");
        Zdo(lox).Set("Beastkeeper_rider".GetStableHashCode(), 0L);
        // A cart rolled 90 degrees onto its side is refused until it is set upright again.
        cart.transform.rotation = Quaternion.Euler(0, 0, 90);
        Try(cart, "Set the cart upright first.");
        cart.transform.rotation = Quaternion.identity;
        Assert.Equal(0, Key(cart, "BeastRoads_beast"));

        Vagon pulled = Cart(At(10, 0));
        me.transform.position = pulled.m_attachPoint.position - pulled.m_attachOffset;
        // The lox is released first so that E on the second cart runs the game's attach, leaving
        // that cart pulled by the player.
        Beastkeeper.Leash.Release(lox, true);
        me.Interact(pulled.gameObject, false, false);
        Assert.True(pulled.IsAttached());
        Try(pulled, "Someone is pulling this cart.");

        // Once the refusals are cleared the first cart hitches, and a third cart is then refused
        // because the lox is already taken.
        Try(cart, "Bessie is hitched to the cart. Ride it to pull the cart.");
        Try(Cart(At(-8, 0)), "Bessie already pulls another cart.");

        Vagon full = Cart(At(30, 30));
        // Ten separate items fill ten slots, one more than the nine a bear may pull, so the hitch
        // is refused with both numbers.
        for (int i = 0; i < 10; i++) Load(full).AddItem(Item());
        Character bear = Tamed("Bjorn", At(33, 33), "Bruno");
        Beastkeeper.Leash.CatchTamed(bear, me);
        me.Interact(full.gameObject, false, false);
        Assert.Equal("Too much for Bruno: the cart uses 10 slots, a bear pulls at most 9. Take some out first.", LastSaid);
        Assert.Equal(0, Key(full, "BeastRoads_beast"));
    }

    [Fact]
    public void HitchedAnimalPullsTheCart()
    {
        Player me = Enter();
        var (cart, lox) = Hitched();
        Run(0.6f);
        MonsterAI ai = lox.GetComponent<MonsterAI>();
        // With no rider the hitched animal's AI is frozen: m_aiTime does not advance, any set move
        // direction is zeroed, and all three speeds are held at 4.
        float ran = ai.m_aiTime;
        lox.SetMoveDir(Vector3.forward);
        Run(0.5f);
        Assert.Equal(ran, ai.m_aiTime);
        Assert.Equal(Vector3.zero, (Vector3)AccessTools.Field(typeof(Character), "m_moveDir").GetValue(lox));
        Assert.Equal((4f, 4f, 4f), (lox.m_walkSpeed, lox.m_speed, lox.m_runSpeed));
        // Setting the rider key lets the AI run again. With detailed logging on, the stuck report
        // appears in the log because the animal wants to move.
        Zdo(lox).Set("Beastkeeper_rider".GetStableHashCode(), me.GetPlayerID());
        Plugin.DetailedLog.Value = true;
        lox.SetMoveDir(Vector3.forward);
        Run(1f);
        Plugin.DetailedLog.Value = false;
        Assert.True(ai.m_aiTime > ran);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("[hitch] STUCK: Lox(Clone) wants to move"));

        // Two rope renderers run from the cart's line attach points; point 9, the far end, must
        // lie inside the animal's collider bounds. The game's own line renderer stays off.
        LineRenderer[] ropes = cart.GetComponentsInChildren<LineRenderer>().Where(l => l.name.StartsWith("BeastRoads_rope")).ToArray();
        Assert.Equal(2, ropes.Length);
        Assert.All(ropes, r => Assert.True(r.enabled));
        Assert.Equal(cart.m_lineAttachPoints0.position, ropes[0].GetPosition(0));
        Assert.Equal(cart.m_lineAttachPoints1.position, ropes[1].GetPosition(0));
        Bounds body = lox.GetComponent<Collider>().bounds;
        Assert.True(body.Contains(ropes[0].GetPosition(9)) && body.Contains(ropes[1].GetPosition(9)));
        Assert.False(cart.m_lineRenderer.enabled);

        // After a short run, a road sign nearby has its collisions ignored against both the cart
        // and the animal.
        Collider board = Sign(At(4, 4), "Ford").GetComponentInChildren<Collider>();
        Run(0.3f);
        Assert.True(Physics.GetIgnoreCollision(board, cart.GetComponent<Collider>()) && Physics.GetIgnoreCollision(board, lox.GetComponent<Collider>()));
        Assert.True(cart.IsAttached());
        // DetachAll leaves the hitch attached, and both hover texts report the pairing.
        Vagon.DetachAll();
        Assert.True(cart.IsAttached());
        Assert.Contains("Pulling a cart", lox.GetComponent<Tameable>().GetHoverText());
        Assert.Contains("Pulled by Bessie", cart.GetHoverText());

        ImpactEffect fx = cart.GetComponent<ImpactEffect>();
        var rock = new GameObject("rock").AddComponent<BoxCollider>();
        // Hits from the hitched animal never count. For other colliders the count starts between a
        // relative speed of 7 and 8: 7 adds no hit and 8 adds one.
        fx.OnCollisionEnter(new Collision(lox.GetComponent<Collider>(), Vector3.forward * 20));
        fx.OnCollisionEnter(new Collision(rock, Vector3.forward * 7));
        Assert.Equal(0, fx.m_hits);
        fx.OnCollisionEnter(new Collision(rock, Vector3.forward * 8));
        Assert.Equal(1, fx.m_hits);

        int home = "Beastkeeper_home".GetStableHashCode();
        // While hitched, the animal's home key follows it: after moving 1 m and running 1 s, home
        // equals its new position.
        Zdo(lox).Set(home, lox.transform.position);
        lox.transform.position += new Vector3(1, 0, 1);
        cart.transform.position += new Vector3(1, 0, 1);
        Run(1f);
        Assert.Equal(lox.transform.position, Zdo(lox).GetVec3(home, Vector3.zero));

        // Jumping the animal 11 m ahead breaks the hitch within 0.1 s, clears the cart's link and
        // says so. Half a second later the speeds are back to 2, 5 and 9.
        lox.transform.position += Vector3.forward * 11;
        Run(0.1f);
        Assert.False(cart.IsAttached());
        Assert.Equal(0, Key(cart, "BeastRoads_beast"));
        Assert.Equal("The cart came loose from Bessie.", LastSaid);
        Run(0.5f);
        Assert.Equal((2f, 5f, 9f), (lox.m_walkSpeed, lox.m_speed, lox.m_runSpeed));
        NoErrors();
    }

    [Fact]
    public void CartMassAndDeathFollowTheHitch()
    {
        Player me = Enter();
        var (cart, bear) = Hitched("Bjorn", "Bruno");
        Rigidbody body = cart.GetComponent<Rigidbody>();
        // Nine items keep the cart's mass at its base mass, since the bear pulls the load.
        for (int i = 0; i < 9; i++) Load(cart).AddItem(Item());
        Run(0.6f);
        Assert.Equal(cart.m_baseMass, body.mass);
        // The tenth item goes straight into the item list, bypassing AddItem. The mass then gains
        // 10 and both hovers say the cart is too full.
        Load(cart).GetAllItems().Add(Item());
        Run(0.6f);
        Assert.Equal(cart.m_baseMass + 10, body.mass);
        Assert.Contains("too full", cart.GetHoverText());
        Assert.Contains("too full for it", bear.GetComponent<Tameable>().GetHoverText());
        // The bear's death detaches the cart and clears its link.
        bear.SetHealth(0);
        Run(0.6f);
        Assert.False(cart.IsAttached());
        Assert.Equal(0, Key(cart, "BeastRoads_beast"));
    }

    [Fact]
    public void JointDropsWhileTheAnimalIsAwayAndComesBack()
    {
        Enter();
        var (cart, lox) = Hitched();
        Run(0.6f);
        ZDO z = Zdo(lox);
        Vector3 was = lox.transform.position;
        // Moving the ZDO far away and destroying the instance works like an unload: the joint
        // goes, but the cart keeps the beast's id.
        z.SetPosition(At(500, 500));
        Object.Destroy(lox.gameObject);
        Run(0.5f);
        Assert.Null(Joint(cart));
        Assert.NotEqual(0, Key(cart, "BeastRoads_beast"));
        // When the ZDO returns to its old place, a new instance is found by its stored id and the
        // joint reconnects to its rigidbody.
        z.SetPosition(was);
        Run(0.6f);
        Character back = Beasts.Find(z.GetLong(Beasts.IdKey));
        Assert.Same(back.GetComponent<Rigidbody>(), Joint(cart).connectedBody);

        z.SetPosition(At(500, 500));
        Object.Destroy(back.gameObject);
        Run(0.5f);
        // If it comes back 6 m to the side instead, the link is dropped on both the cart and the
        // animal.
        z.SetPosition(was + Vector3.right * 6);
        Run(0.6f);
        Assert.Equal(0, Key(cart, "BeastRoads_beast"));
        Assert.Equal(0, z.GetLong(Beasts.CartKey));

        // While the first animal is away, another animal can take over its cart, and the absent
        // animal's cart key is cleared.
        var (cart2, first) = Hitched(at: At(20, 5));
        Run(0.6f);
        z = Zdo(first);
        z.SetPosition(At(500, 500));
        Object.Destroy(first.gameObject);
        Run(0.5f);
        Character bear = Tamed("Bjorn", At(23, 3), "Bruno");
        Beastkeeper.Leash.CatchTamed(bear, Me);
        Me.Interact(cart2.gameObject, false, false);
        Assert.Equal("Bruno is hitched to the cart. Ride it to pull the cart.", LastSaid);
        Assert.Equal(0, z.GetLong(Beasts.CartKey));
        z = Zdo(bear);
        z.SetPosition(At(500, 500));
        Object.Destroy(bear.gameObject);
        Run(0.5f);
        // After the bear is also unloaded, E on the cart clears the bear's cart key.
        Me.Interact(cart2.gameObject, false, false);
        Assert.Equal(0, z.GetLong(Beasts.CartKey));
        NoErrors();
    }

    [Fact]
    public void HoldingEOnTheHandleUnhitches()
    {
        Player me = Enter();
        var (cart, lox) = Hitched();
        Run(0.6f);
        // A short press only prints the hint. The hold needs 14 held interactions with a frame
        // between each before the unhitch fires.
        me.Interact(cart.gameObject, false, false);
        Assert.Equal("Hold E on the handle to unhitch Bessie.", LastSaid);
        for (int i = 0; i < 14; i++) { me.Interact(cart.gameObject, true, false); Engine.Step(); }
        Assert.Equal("You unhitch Bessie.", LastSaid);
        Assert.Null(Joint(cart));
        // Unhitching clears both keys and restores the plain 400 mass. Speed 5 comes back after
        // the next updates.
        Assert.Equal((0L, 0L), (Key(cart, "BeastRoads_beast"), Key(lox, "BeastRoads_cart")));
        Assert.Equal(400f, lox.GetMass());
        Run(0.6f);
        Assert.Equal(5f, lox.m_speed);

        // With an equipped item whose drop prefab is named Beastkeeper_Lasso, unhitching puts the
        // animal back on the rope. The first E hitches it, and the step lets the next E print the
        // hint before the hold.
        GameObject lassoPrefab = new GameObject("Beastkeeper_Lasso");
        me.GetInventory().AddItem(new ItemDrop.ItemData { m_dropPrefab = lassoPrefab, m_equipped = true });
        Beastkeeper.Leash.CatchTamed(lox, me);
        me.Interact(cart.gameObject, false, false);
        Engine.Step();
        me.Interact(cart.gameObject, false, false);
        for (int i = 0; i < 14; i++) { me.Interact(cart.gameObject, true, false); Engine.Step(); }
        Assert.Equal("You unhitch Bessie. It's on your lasso.", LastSaid);
        Assert.Equal(me.GetPlayerID(), Key(lox, "Beastkeeper_leash"));

        // A plain E re-hitches the roped animal. Once that animal is destroyed outright, the next
        // E finds it missing and clears the cart's link.
        me.Interact(cart.gameObject, false, false);
        Assert.NotEqual(0, Key(cart, "BeastRoads_beast"));
        ZNetScene.instance.Destroy(lox.gameObject);
        Run(0.6f);
        me.Interact(cart.gameObject, false, false);
        Assert.Equal(0, Key(cart, "BeastRoads_beast"));
        NoErrors();
    }
}
