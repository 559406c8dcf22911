/*
 * Tests the road sign's window: what it lists, how it takes over input, registering animals in the
 * circle, and recording a road by riding a hitched animal between two signs, including the ways
 * recording stops. The static helpers from HitchTests and the module's own Pave, Open, Road and
 * Mount build these scenes.
 */
using System.Linq;
using BeastRoads;
using UnityEngine;
using Xunit;
using static Harness;
using static HitchTests;

public class WindowTests
{
    /// <summary>
    /// Paves a strip along z with patches of radius 3 every 2 m, both ends included; for example, 0
    /// to 72 gives 37 patches.
    /// </summary>
    internal static void Pave(float x, float z0, float z1) { for (float z = z0; z <= z1; z += 2) Harness.Pave(At(x, z), 3); }

    internal static void Open(RoadSign s)
    {
        Me.Interact(s.gameObject, false, false);
        // The short run gives the window time to build its content before tests read Shown.
        Run(0.1f);
    }

    [Fact]
    public void WindowShowsTheSignItsRoadsAndAnimals()
    {
        Player me = Enter();
        RoadSign ford = Sign(At(0, 3), "Ford");
        RoadSign mill = Sign(At(8, 0), "Mill");
        Run(1.1f);
        // 123.6 is shown rounded to 124 m, and a road to an id with no known sign is shown as an
        // unvisited sign.
        ford.SaveRoad(mill.Id, 123.6f);
        ford.SaveRoad(31337, 40f);
        Character lox = Tamed("Lox", At(6, 9), "Bessie");
        Character bear = Tamed("Bjorn", At(-6, 9), "Bruno");
        // The bear's registration is written straight to its ZDO, with a sign id, owner id and
        // owner name that the window shows as is.
        ZDO bz = Zdo(bear);
        bz.Set(Beasts.SignKey, mill.Id);
        bz.Set(Beasts.OwnerKey, 42L);
        bz.Set(Beasts.OwnerNameKey, "Olaf");
        Open(ford);
        Assert.True(SignWindow.Open);
        Assert.Contains("Ford", Shown);
        Assert.Contains("→  Mill   ·   124 m", Shown);
        Assert.Contains("→  a sign you haven't been to   ·   40 m", Shown);
        Assert.Contains("Animals here", Shown);
        Assert.Contains("Not registered  ·  no cart", Shown);
        Assert.Contains("Registered at Mill by Olaf  ·  no cart", Shown);
        Assert.Contains("Bring it into the circle in front of the sign to register it here.", Shown);
        // While open, the window frees the cursor, blocks both player input paths and zeroes the
        // scroll wheel from both entry points.
        Assert.Equal(CursorLockMode.None, ZCursor.LockState);
        Assert.False(me.GetComponent<PlayerController>().TakeInput());
        Assert.False(me.TakeInput());
        ZInput.SetScroll(2f);
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        Assert.Equal(0f, ZInput.Internal_GetMouseScrollWheel());

        // Rename closes the window and opens the game's text input with a 30 character limit.
        // Entering text renames the sign and gives input back, scroll included.
        Click("Rename");
        Assert.False(SignWindow.Open);
        Assert.Equal(("Name of this road sign", 30), (TextInput.instance.m_topic, TextInput.instance.m_charLimit));
        TextInput.instance.OnEnter("Old Ford");
        Assert.Equal("Old Ford", ford.Name);
        Assert.True(me.TakeInput());
        Assert.Equal(2f, ZInput.GetMouseScrollWheel());
        ZInput.SetScroll(0f);

        Open(ford);
        Click("X");
        Assert.False(SignWindow.Open);
        Open(ford);
        // Escape closes the window without also opening the game's menu.
        ZInput.PressKey(KeyCode.Escape);
        Engine.Step();
        Assert.False(SignWindow.Open);
        Assert.False(Menu.IsVisible());
        NoErrors();
    }

    [Fact]
    public void WindowWarnsOnAnUnnamedSignAndClosesWhenThePlayerLeavesDiesOrItGoes()
    {
        Player me = Enter();
        RoadSign sign = Sign(At(0, 3), null);
        Open(sign);
        Assert.Contains("Unnamed sign", Shown);
        Assert.Contains("This sign has no name yet. Give it one so you know where you send your animals.", Shown);
        Assert.Contains("No roads yet. Press \"Register new road\", then ride an animal that pulls a cart along a stone road to another road sign.", Shown);
        Assert.Contains("No tamed lox, bear or asksvin near this sign.", Shown);
        // Moving 13 m away, dying, or the sign being destroyed each closes the window on the next
        // frame.
        me.transform.position = At(0, 13);
        Engine.Step();
        Assert.False(SignWindow.Open);
        me.transform.position = At(0, 0);
        Open(sign);
        me.SetHealth(0);
        Engine.Step();
        Assert.False(SignWindow.Open);
        me.SetHealth(100);
        Open(sign);
        ZNetScene.instance.Destroy(sign.gameObject);
        Engine.Step();
        Assert.False(SignWindow.Open);
    }

    [Fact]
    public void RegisterAnAnimalInTheCircle()
    {
        Player me = Enter();
        RoadSign ford = Sign(At(0, 3), "Ford");
        // The lox at (0, 9) is in the circle centred 6 m in front of the sign at (0, 3); the bear
        // at (-9, 9) is outside it and stays unregistered.
        Character lox = Tamed("Lox", At(0, 9), "Bessie");
        Character bear = Tamed("Bjorn", At(-9, 9), "Bruno");
        Open(ford);
        Click("Register");
        Assert.Equal("Bessie is registered at Ford.", LastSaid);
        ZDO z = Zdo(lox);
        Assert.Equal((ford.Id, "Ford", me.GetPlayerID(), "Tester"), (z.GetLong(Beasts.SignKey), z.GetString(Beasts.SignNameKey, ""), z.GetLong(Beasts.OwnerKey), z.GetString(Beasts.OwnerNameKey, "")));
        BeastRec rec = Store.Beasts()[Beasts.Id(lox)];
        Assert.Equal((ford.Id, "Bessie", "Lox"), (rec.Sign, rec.Name, rec.Prefab));
        Engine.Step();
        Assert.Contains("Registered here  ·  no cart", Shown);
        // Clicking Register again on an animal already registered here adds no message.
        int said = Said.Count;
        GUI.Click("Register");
        GUI.Click("Register");
        Engine.Step();
        Assert.Equal(said, Said.Count);
        Assert.Equal(0, Zdo(bear).GetLong(Beasts.SignKey));
    }

    static (RoadSign, RoadSign, Vagon, Character) Road(float length)
    {
        // Paves from 0 to 12 m past the far sign. The cart and lox are then moved so the lox
        // stands in Ford's circle at (0, 9) with the cart behind it, and Register new road starts
        // the recording.
        Pave(0, 0, length + 12);
        RoadSign ford = Sign(At(0, 3), "Ford");
        RoadSign mill = Sign(At(0, length), "Mill");
        var (cart, lox) = Hitched(at: At(0, 7));
        lox.transform.position = At(0, 9);
        cart.transform.position = At(0, 5.5f);
        Run(0.6f);
        Open(ford);
        Click("Register new road");
        return (ford, mill, cart, lox);
    }

    static void Mount(Character beast) => Zdo(beast).Set("Beastkeeper_rider".GetStableHashCode(), Me.GetPlayerID());

    [Fact]
    public void RidingAlongTheRoadRecordsIt()
    {
        Player me = Enter();
        var (ford, mill, cart, lox) = Road(60);
        Assert.False(SignWindow.Open);
        Assert.Equal("Ride your animal that pulls a cart along a stone road to another road sign.", LastSaid);
        Assert.Contains("Road from Ford: ride your animal that pulls a cart", Shown);
        Mount(lox);
        Run(0.3f);
        Assert.Equal("Recording the road from Ford. Stay on the road.", LastSaid);
        Assert.Contains("Recording road from Ford  ·  0 m", Shown);
        bool ringAhead = false;
        // Rides in 2 m steps until the road is registered, with a z limit so the loop cannot run
        // forever. At least once, the first ring dash must lie about 4.5 m from Mill's area
        // centre.
        while (!Said.Last().StartsWith("Road registered") && lox.transform.position.z < 80)
        {
            Ride(lox, cart, new Vector3(0, 0, 2));
            LineRenderer dash = GameObject.Find("BeastRoads_Ring")?.GetComponentsInChildren<LineRenderer>()[0];
            ringAhead |= dash != null && Mathf.Abs((dash.GetPosition(0) - mill.AreaCenter).magnitude - 4.5f) < 0.5f;
        }
        Assert.True(ringAhead);
        float length = Store.RoadBetween(ford.Id, mill.Id).Length;
        Assert.Equal("Road registered: Ford - Mill, " + Mathf.RoundToInt(length) + " m. Animals can now be sent between them.", LastSaid);
        // The signs are 57 m apart, from 3 to 60, so the recorded length falls between 57 and 60
        // and is saved on both signs.
        Assert.InRange(length, 57f, 60f);
        Assert.Equal(length, ford.SavedRoads()[mill.Id], 1);
        Assert.Equal(length, mill.SavedRoads()[ford.Id], 1);
        Assert.False(Roads.Recording);
        NoErrors();
    }

    [Fact]
    public void RoadFromAnUnloadedSignWaitsAsPending()
    {
        Player me = Enter();
        var (ford, mill, cart, lox) = Road(120);
        long fordId = ford.Id;
        Mount(lox);
        Run(0.3f);
        while (!Said.Last().StartsWith("Road registered") && lox.transform.position.z < 140) Ride(lox, cart, new Vector3(0, 0, 3));
        Assert.True(ford == null);
        // Mill saves the road at once, and Ford's half waits as pending until the player returns
        // near Ford and it is applied.
        long millId = Store.Pending().Single(r => r.A == fordId).B;
        Assert.True(RoadSign.Find(millId).SavedRoads().ContainsKey(fordId));
        me.transform.position = At(2, 0);
        Run(1.5f);
        Assert.Empty(Store.Pending());
        Assert.True(RoadSign.Find(fordId).SavedRoads().ContainsKey(millId));
        NoErrors();
    }

    [Fact]
    public void RecordingIsCancelled()
    {
        Player me = Enter();
        var (ford, mill, cart, lox) = Road(60);
        // Three minutes without riding a hitched animal stops the recording.
        Engine.Run(181f, 0.5f);
        Assert.Equal("Road recording stopped: you didn't ride an animal that pulls a cart.", LastSaid);

        Open(ford);
        Click("Register new road");
        Mount(lox);
        Run(0.3f);
        // A 30 m sideways step leaves the road and starts a countdown; 31 s off it stops the
        // recording.
        Ride(lox, cart, new Vector3(30, 0, 0));
        Run(1f);
        Assert.Contains(Shown, s => s.StartsWith("Off the road! Back on it within "));
        Engine.Run(31f, 0.25f);
        Assert.Equal("Road recording stopped: you left the road for too long.", LastSaid);

        Ride(lox, cart, new Vector3(-30, 0, 0));
        Open(ford);
        Click("Register new road");
        Run(0.3f);
        // A single 45 m step is too far at once and stops the recording. The reverse steps put the
        // animal back where it started.
        Ride(lox, cart, new Vector3(0, 0, 45));
        Assert.Equal("Road recording stopped: you went too far at once.", LastSaid);

        Ride(lox, cart, new Vector3(0, 0, -45));
        Open(ford);
        Click("Register new road");
        // Opening the window while recording offers Stop recording, which ends it.
        Open(ford);
        Click("Stop recording");
        Assert.Equal("Road recording stopped.", LastSaid);
        Assert.False(Roads.Recording);
    }
}
