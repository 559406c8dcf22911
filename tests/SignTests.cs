/*
 * Covers the road sign's placement ring and area check, how a nearby sign is recorded with its
 * roads, its map pin, its hover and window, and its immunity to damage compared with the game's
 * plain sign.
 */
using System.Linq;
using BeastRoads;
using UnityEngine;
using Xunit;
using static Harness;

public class SignTests
{
    [Fact]
    public void PlacementRingShowsWhetherTheAreaFits()
    {
        Player me = Enter();
        GameObject ghost = me.SetPlacementGhost(ZNetScene.instance.GetPrefab(Signs.PrefabName));
        ghost.transform.position = At(0, 0);
        ghost.transform.rotation = Quaternion.identity;
        // The placement ghost has no ZDO, so the ring has to work without network data.
        Assert.Null(ghost.GetComponent<ZNetView>().GetZDO());
        Run(0.6f);
        Assert.Equal("There is no stone road in the area.", Ring.Why);
        // Paving is placed 6 m ahead of the ghost. From the dash positions, the checked area is a
        // circle of radius 4.5 centred 6 m along +z from the sign: with the ghost at x 0.5, the
        // centre is (0.5, 6).
        Pave(At(0, 6), 6);
        ghost.transform.position = At(0.5f, 0);
        Run(0.6f);
        Assert.Null(Ring.Why);
        LineRenderer[] dashes = GameObject.Find("BeastRoads_Ring").GetComponentsInChildren<LineRenderer>(true);
        // The ring has 30 dashes, green when the area fits, each drawn 0.12 above the ground.
        Assert.Equal(30, dashes.Length);
        foreach (LineRenderer l in dashes)
        {
            Assert.True(l.enabled && l.gameObject.activeInHierarchy);
            Assert.True(l.startColor.g > 0.9f && l.startColor.r < 0.5f);
            for (int i = 0; i < l.positionCount; i++)
            {
                Vector3 p = l.GetPosition(i);
                Assert.Equal(4.5f, new Vector3(p.x - 0.5f, 0, p.z - 6).magnitude, 2);
                Assert.Equal(World.GroundHeight + 0.12f, p.y, 3);
            }
        }
        // Clearing the ghost hides the ring by the next update.
        me.SetPlacementGhost(null);
        Run(0.3f);
        Assert.False(dashes[0].gameObject.activeInHierarchy);
        NoErrors();
    }

    [Fact]
    public void AreaCheckSaysWhyAPlaceDoesNotFit()
    {
        Enter();
        Vector3 c = At(100, 100);
        Pave(c, 6);
        Assert.Null(Area.Check(c, 4.5f));
        Assert.Equal("There is no stone road in the area.", Area.Check(At(200, 100), 4.5f));
        // Each case that fails the check names its reason: a building, a collider on static_solid,
        // water, a 5 m bump 2 m from the centre, and ground far away that is not loaded.
        GameObject bench = World.Spawn("piece_workbench", c + new Vector3(2, 0, 0), Quaternion.identity);
        Assert.Equal("A building is in the way.", Area.Check(c, 4.5f));
        ZNetScene.instance.Destroy(bench);
        var rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
        rock.transform.position = c;
        rock.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1);
        Assert.Equal("Something is in the way (a rock, a tree...).", Area.Check(c, 4.5f));
        Object.Destroy(rock);
        Assert.Null(Area.Check(c, 4.5f));
        World.AddTerrain(new Vector3(3000, 25, 0), 100);
        Assert.Equal("The area is under water.", Area.Check(new Vector3(3000, 25, 0), 4.5f));
        World.AddTerrain(new Vector3(4000, 40, 0), 100);
        World.AddTerrain(new Vector3(4002, 45, 0), 4);
        Assert.Equal("The ground there is too steep.", Area.Check(new Vector3(4000, 40, 0), 4.5f));
        Assert.Equal("The ground there isn't loaded yet.", Area.Check(new Vector3(9000, 40, 0), 4.5f));
    }

    [Fact]
    public void NearSignIsRecordedWithItsRoadsAndAGoneOneForgotten()
    {
        Player me = Enter();
        // The sign at 5 m is near enough to be recorded in the first 1.1 s; the one at 13 m is
        // not.
        RoadSign ford = Sign(At(5, 0), "Ford");
        RoadSign far = Sign(At(0, 13), "Far");
        // Roads on the sign are copied into the store, and a pending road for the sign is moved
        // onto it and removed from the pending list.
        ford.SaveRoad(4242, 55f);
        Store.AddPending(ford.Id, 777, 70f);
        Run(1.1f);
        Assert.Contains((MessageHud.MessageType.TopLeft, "Road sign found: Ford"), MessageHud.instance.m_messages);
        Assert.Equal("Ford", Store.Sign(ford.Id).Name);
        Assert.False(Store.Knows(far.Id));
        Assert.Equal(55f, Store.RoadBetween(ford.Id, 4242).Length);
        Assert.Equal(70f, ford.SavedRoads()[777]);
        Assert.Empty(Store.Pending());
        long id = ford.Id;
        // Destroying the sign removes it and its roads from the store.
        ZNetScene.instance.Destroy(ford.gameObject);
        Run(1.1f);
        Assert.False(Store.Knows(id));
        Assert.Null(Store.RoadBetween(id, 4242));
        NoErrors();
    }

    [Fact]
    public void EachKnownSignHasOnePinFollowingItsNameAndPlace()
    {
        Enter();
        RoadSign ford = Sign(At(5, 0), "Ford");
        Run(1.1f);
        Minimap.PinData pin = Minimap.instance.m_pins.Single();
        Assert.Equal(("Ford", Minimap.PinType.Icon3), (pin.m_name, pin.m_type));
        // The pin follows renames and moves within the 3 s refresh shown here, and it goes when
        // the sign does.
        ford.Sign.SetText("Mill");
        Run(3.1f);
        Assert.Equal("Mill", Minimap.instance.m_pins.Single().m_name);
        ford.transform.position = At(6, 2);
        Run(3.1f);
        Assert.Equal(At(6, 2), Minimap.instance.m_pins.Single().m_pos);
        ZNetScene.instance.Destroy(ford.gameObject);
        Run(1.1f);
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Fact]
    public void RoadSignHoversAndOpensTheWindowOrdinarySignKeepsTheGames()
    {
        Player me = Enter();
        RoadSign ford = Sign(At(3, 0), "Ford");
        Sign board = ford.Sign;
        Assert.Equal("Road Sign", board.GetHoverName());
        string hover = board.GetHoverText();
        Assert.Contains("\"Ford\"", hover);
        Assert.Contains("[<color=yellow><b>E</b></color>] Open", hover);
        // A held E and another player's E both leave the window closed. Only the local player's
        // plain E opens it, and it does not open the game's text input.
        me.Interact(ford.gameObject, true, false);
        Assert.False(SignWindow.Open);
        Assert.False(board.Interact((Humanoid)World.Spawn("Player", At(1, 1), Quaternion.identity).GetComponent<Player>(), false, false));
        Assert.False(SignWindow.Open);
        me.Interact(ford.gameObject, false, false);
        Assert.Same(ford, SignWindow.Current);
        Assert.False(TextInput.IsVisible());

        Sign plain = World.Spawn("sign", At(-3, 0), Quaternion.identity).GetComponent<Sign>();
        Assert.Equal("Sign", plain.GetHoverName());
        // The game's plain sign keeps its own behaviour and opens the text input.
        me.Interact(plain.gameObject, false, false);
        Assert.True(TextInput.IsVisible());
    }

    [Fact]
    public void RoadSignTakesNoDamageOtherPiecesDo()
    {
        Enter();
        WearNTear road = Sign(At(3, 0), "Ford").GetComponent<WearNTear>();
        WearNTear plain = World.Spawn("sign", At(-3, 0), Quaternion.identity).GetComponent<WearNTear>();
        // The road sign refuses damage and keeps 100 health, while the plain sign drops from 100
        // to 60.
        Assert.False(road.ApplyDamage(40f, new HitData()));
        Assert.Equal(100f, road.GetHealth());
        Assert.True(plain.ApplyDamage(40f, new HitData()));
        Assert.Equal(60f, plain.GetHealth());
    }
}
