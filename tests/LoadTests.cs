/*
 * Checks that the plug-in loads cleanly, puts its Harmony patches on every game method it targets,
 * and does nothing while its Enabled setting is off.
 */
using System;
using System.Linq;
using System.Reflection;
using BeastRoads;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
    // Every patch target of the plug-in, as the game declares it.
    static readonly (Type type, string name)[] Targets =
    {
        (typeof(Vagon), "Detach"), (typeof(Vagon), "DetachAll"), (typeof(Vagon), "CanAttach"), (typeof(Vagon), "UpdateMass"),
        (typeof(Vagon), "Awake"), (typeof(Vagon), "LateUpdate"), (typeof(Vagon), "Interact"), (typeof(Vagon), "GetHoverText"),
        (typeof(Player), "Interact"), (typeof(Player), "TakeInput"), (typeof(Character), "GetHoverText"), (typeof(Tameable), "GetHoverText"),
        (typeof(MonsterAI), "UpdateAI"), (typeof(AnimalAI), "UpdateAI"), (typeof(ImpactEffect), "OnCollisionEnter"),
        (typeof(WearNTear), "ApplyDamage"), (typeof(Sign), "Interact"), (typeof(Sign), "GetHoverText"), (typeof(Sign), "GetHoverName"),
        (typeof(ObjectDB), "Awake"), (typeof(ObjectDB), "CopyOtherDB"), (typeof(ZNetScene), "Awake"),
        (typeof(Inventory), "FindEmptySlot"), (typeof(Inventory), "HaveEmptySlot"), (typeof(Inventory), "GetEmptySlots"),
        (typeof(InventoryGrid), "UpdateGui"), (typeof(GameCamera), "UpdateMouseCapture"), (typeof(PlayerController), "TakeInput"),
        (typeof(ZInput), "GetMouseScrollWheel"), (typeof(ZInput), "Internal_GetMouseScrollWheel"), (typeof(Menu), "Update"),
    };

    [Fact]
    public void LoadsAndPatchesEveryTarget()
    {
        Harness.Enter();
        // The load line must carry the version, and no warning may be logged during start-up.
        Assert.Contains(Logger.Lines, l => l.EndsWith("Beast Roads 0.1.1 loaded"));
        Assert.DoesNotContain(Logger.Lines, l => l.StartsWith("[Warning"));
        foreach (var (type, name) in Targets)
        {
            Patches info = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(type, name));
            Assert.True(info != null && info.Owners.Contains(Plugin.GUID), type.Name + "." + name + " carries no patch");
        }
        // AddItem has several overloads, so the two patched ones are chosen by their exact
        // argument lists.
        foreach (Type[] args in new[] { new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }, new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) } })
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", args)));
        // This method belongs to another plug-in and is resolved by its name string, so the patch
        // is found only when that assembly is loaded.
        Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(AccessTools.Method("Beastkeeper.Tie:Interact")).Owners);
    }

    [Fact]
    public void DisabledRunsNoPart()
    {
        Player me = Harness.Enter();
        // While disabled, two seconds pass without the nearby sign being recorded or any message
        // shown. Once re-enabled, the same two seconds produce the found message.
        Plugin.Enabled.Value = false;
        Harness.Sign(Harness.At(3, 3), "Ford");
        Harness.Run(2f);
        Assert.Empty(Store.Signs());
        Assert.Empty(MessageHud.instance.m_messages);
        Plugin.Enabled.Value = true;
        Harness.Run(2f);
        Assert.Contains((MessageHud.MessageType.TopLeft, "Road sign found: Ford"), MessageHud.instance.m_messages);
    }
}
