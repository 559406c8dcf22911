/*
 * Checks that the road sign and delivery prefabs are registered with the scene, that the sign is
 * built the expected way, and that the hammer lists it exactly once, even after the object
 * database is copied or the world is entered again.
 */
using System.Linq;
using BeastRoads;
using UnityEngine;
using Xunit;

public class SignPieceTests
{
    static void HammerHoldsRoadSignOnce(ObjectDB db)
    {
        PieceTable table = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        GameObject sign = ZNetScene.instance.GetPrefab(Signs.PrefabName);
        // Assert.Single with an expected value fails on duplicates too, so a second registration
        // of the piece would be caught here.
        Assert.Single(table.m_pieces, sign);
        Piece piece = sign.GetComponent<Piece>();
        Assert.Equal(new[] { ("Wood", 6), ("Coal", 1) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), piece.m_craftingStation);
    }

    [Fact]
    public void RoadSignIsRegisteredAndOnTheHammer()
    {
        Harness.Enter();
        ZNetScene scene = ZNetScene.instance;
        // The named-prefab map is private, so it is read by reflection. Both prefabs must be in
        // the list and in the map under their stable hashes.
        var named = (System.Collections.Generic.Dictionary<int, GameObject>)HarmonyLib.AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
        foreach (string n in new[] { "BeastRoads_RoadSign", "BeastRoads_Delivery" })
        {
            GameObject p = scene.m_prefabs.Single(g => g.name == n);
            Assert.Same(p, named[n.GetStableHashCode()]);
        }
        GameObject sign = scene.GetPrefab(Signs.PrefabName);
        Assert.Equal("Road Sign", sign.GetComponent<Piece>().m_name);
        Assert.NotNull(sign.transform.Find("board").Find("plank"));
        Assert.NotNull(sign.transform.Find("post").Find("pole"));
        // Only the root may carry WearNTear. The template prefab must stay inactive and outside
        // RoadSign.All, so it never counts as a placed sign.
        Assert.DoesNotContain(sign.GetComponentsInChildren<WearNTear>(true), w => w.transform != sign.transform);
        Assert.DoesNotContain(sign.GetComponent<RoadSign>(), RoadSign.All);
        Assert.False(sign.activeInHierarchy);
        HammerHoldsRoadSignOnce(ObjectDB.instance);

        ObjectDB first = ObjectDB.instance;
        var other = new GameObject("OtherDB").AddComponent<ObjectDB>();
        // CopyOtherDB and the second Enter run the registration again, and the piece must still
        // appear only once.
        other.CopyOtherDB(first);
        HammerHoldsRoadSignOnce(other);

        Harness.Enter();
        HammerHoldsRoadSignOnce(ObjectDB.instance);
        Harness.NoErrors();
    }
}
