/*
 * Checks the limit a hitched animal puts on its cart's six-wide, three-row inventory. With a bear
 * pulling, only the first nine slots take items, and the slots past them get visible blocked
 * markers in the container grid. After the player's held interaction with the cart, the markers go
 * away and a tenth item fits. The second test covers placing items in chosen slots and the
 * empty-slot queries, and an item that was already beyond the limit before the animal was hitched.
 * It also checks that a grid for a lox cart, or for an inventory with no cart, shows no markers.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Harness;
using static HitchTests;

public class CartLoadTests
{
    /// <summary>
    /// Row-major index in a six-column grid; for example (3, 1) gives 1 * 6 + 3 = 9, the first slot
    /// past the nine allowed.
    /// </summary>
    static int Index(ItemDrop.ItemData it) => it.m_gridPos.y * 6 + it.m_gridPos.x;
    /// <summary>
    /// Only a marker that is a direct child of an InventoryElement and is active counts; an
    /// inactive marker counts as an unblocked slot.
    /// </summary>
    static Transform[] Marks(InventoryGrid grid) => grid.GetComponentsInChildren<InventoryElement>()
        .Select(e => e.transform.Find("BeastRoads_blocked")).Where(m => m != null && m.gameObject.activeSelf).ToArray();

    [Fact]
    public void BearFillsOnlyItsFirstNineSlots()
    {
        Enter();
        var (cart, bear) = Hitched("Bjorn", "Bruno");
        Inventory inv = cart.m_container.GetInventory();
        InventoryGui.instance.Show(cart.m_container);
        Run(2f);
        for (int i = 0; i < 9; i++) Assert.True(inv.AddItem(Item()));
        // The tenth add fails, because indexes 0 to 8 are the only ones allowed.
        Assert.False(inv.AddItem(Item()));
        Assert.All(inv.GetAllItems(), it => Assert.True(Index(it) < 9));
        Assert.Equal("Bruno pulls only the first 9 slots of this cart", LastSaid);
        // A second refused add must not repeat the warning, so the count of spoken lines has to
        // stay the same.
        int said = Said.Count;
        Assert.False(inv.AddItem(Item()));
        Assert.Equal(said, Said.Count);

        InventoryGrid grid = InventoryGui.instance.m_containerGrid;
        Run(0.1f);
        Transform[] marks = Marks(grid);
        // Enumerable.Range(9, 9) is 9 to 17: every slot in rows 1 and 2 past the limit is marked,
        // in grid order.
        Assert.Equal(Enumerable.Range(9, 9), marks.Select(m => Index(new ItemDrop.ItemData { m_gridPos = m.parent.GetComponent<InventoryElement>().Position })));
        Assert.All(marks, m => Assert.Equal(2, m.childCount));

        Me.Interact(cart.gameObject, false, false);
        // Fourteen held interactions, one per engine step; afterwards no marker may remain and a
        // tenth item must fit.
        for (int i = 0; i < 14; i++) { Me.Interact(cart.gameObject, true, false); Engine.Step(); }
        Run(0.6f);
        Assert.Empty(Marks(grid));
        Assert.True(inv.AddItem(Item()));
        NoErrors();
    }

    [Fact]
    public void SlotRulesWhileCapped()
    {
        Enter();
        Vagon cart = World.Spawn("Cart", At(0, 5), Quaternion.identity).GetComponent<Vagon>();
        Inventory inv = cart.m_container.GetInventory();
        ItemDrop.ItemData beyond = Item();
        // Slot (0, 2) is index 12, placed while no animal is hitched, so it lies beyond the limit
        // that applies later.
        inv.AddItem(beyond, new Vector2i(0, 2));
        Character bear = Tamed("Bjorn", At(3, 3), "Bruno");
        Beastkeeper.Leash.CatchTamed(bear, Me);
        Me.Interact(cart.gameObject, false, false);
        Run(0.6f);
        NoErrors();
        // The item beyond the limit still uses one of the nine allowed slots, leaving 9 - 1 = 8.
        Assert.Equal(9 - 1, inv.GetEmptySlots());
        Assert.False(inv.AddItem(Item(), 4, 1, 1, false));
        // (5, 2) is index 17, past the limit, so placing an item there is refused.
        Assert.False(inv.AddItem(Item(), new Vector2i(5, 2)));
        for (int i = 0; i < 8; i++) Assert.True(inv.AddItem(Item()));
        Assert.Equal(0, inv.GetEmptySlots());
        Vector2i free = inv.FindEmptySlot(true);
        // When no slot is free, FindEmptySlot reports it with x = -1.
        Assert.Equal(-1, free.x);
        Assert.False(inv.HaveEmptySlot());
        Assert.False(inv.AddItem(Item(), new Vector2i(2, 1)));
        // With no empty slot left, moving the item that already sat beyond the limit into a capped
        // slot is still accepted, because it adds nothing to the count.
        Assert.True(inv.AddItem(beyond, new Vector2i(2, 1)));
        Assert.Equal(new Vector2i(2, 1), beyond.m_gridPos);

        // A bare grid for an inventory that belongs to no cart.
        InventoryGrid lonely = new GameObject("grid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        lonely.UpdateInventory(new Inventory("chest", 6, 3), Me, null);
        Assert.Empty(Marks(lonely));

        Vagon other = World.Spawn("Cart", At(20, 5), Quaternion.identity).GetComponent<Vagon>();
        Character lox = Tamed("Lox", At(23, 3), "Bessie");
        Beastkeeper.Leash.CatchTamed(lox, Me);
        Me.Interact(other.gameObject, false, false);
        Run(0.6f);
        InventoryGrid grid = InventoryGui.instance.m_containerGrid;
        grid.UpdateInventory(other.m_container.GetInventory(), Me, null);
        Assert.Empty(Marks(grid));
        // A lox sets no limit here: all 6 * 3 = 18 slots of its cart accept items.
        for (int i = 0; i < 18; i++) Assert.True(other.m_container.GetInventory().AddItem(Item()));
    }
}
