using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BeastRoads
{
    // While a beast pulls a cart, only the cart's first slots take items; the rest are
    // refused and crossed out in the inventory view.
    [HarmonyPatch]
    internal static class CartLoad
    {
        // Begin clears the pending list, Add fills it, End swaps it in as the active one.
        private static Dictionary<Inventory, Cap> _caps = new Dictionary<Inventory, Cap>();
        /// <summary>
        /// Readers only see _caps. End swaps in a fully built list, and the old dictionary is
        /// cleared and reused by the next Begin. An inventory left out of the new list is uncapped
        /// after End.
        /// </summary>
        private static Dictionary<Inventory, Cap> _next = new Dictionary<Inventory, Cap>();

        internal static void Begin() { _next.Clear(); }
        internal static void End() { var t = _caps; _caps = _next; _next = t; }

        // Only listed if the limit is less than the whole inventory.
        internal static void Add(Inventory inv, int limit, string who)
        {
            if (inv == null) return;
            // For example, a 4x2 cart with limit 8 or more is not listed at all.
            if (limit >= inv.GetWidth() * inv.GetHeight()) return;   // the whole bag counts
            // Adding the same inventory again replaces its cap.
            _next[inv] = new Cap {Limit = limit, Who = who};
        }

        private class Cap { internal int Limit; internal string Who; }

        private static Cap CapOf(Inventory inv)
        {
            Cap c;
            // The Count check skips the lookup entirely when no cart is capped.
            return _caps.Count > 0 && inv != null && _caps.TryGetValue(inv, out c) ? c : null;
        }

        // Slot n is x = n % width, y = n / width, and open when y * width + x < limit.
        private static bool Open(Inventory inv, Cap cap, int x, int y)
        {
            // With width 8 and limit 9, slot (0,1) is index 8 and open, while (1,1) is index 9 and
            // blocked.
            return y * inv.GetWidth() + x < cap.Limit;
        }

        private static bool Full(Inventory inv, Cap cap)
        {
            // This counts items, not positions, so items already lying beyond the limit still
            // count toward it.
            return inv.GetAllItems().Count >= cap.Limit;
        }

        // Open slots that are actually free.
        private static int OpenFree(Inventory inv, Cap cap)
        {
            int w = inv.GetWidth(), h = inv.GetHeight(), n = 0;
            // Bounded by the grid too, so a limit larger than the grid never reads past it.
            for (int i = 0; i < cap.Limit && i < w * h; i++)
                if (inv.GetItemAt(i % w, i / w) == null) n++;
            return n;
        }

        // The first free open slot, or (-1, -1).
        private static Vector2i FirstOpen(Inventory inv, Cap cap)
        {
            int w = inv.GetWidth(), h = inv.GetHeight();
            for (int i = 0; i < cap.Limit && i < w * h; i++)
                if (inv.GetItemAt(i % w, i / w) == null)
                    return new Vector2i(i % w, i / w);
            return new Vector2i(-1, -1);
        }

        private static float _toldAt;
        private static void Tell(Cap cap)
        {
            // At most one message every two seconds, and only while the inventory is shown.
            if (Time.time - _toldAt < 2) return;
            _toldAt = Time.time;
            Player p = Player.m_localPlayer;
            if (p != null && InventoryGui.IsVisible())
                p.Message(MessageHud.MessageType.Center,
                    cap.Who + " pulls only the first " + cap.Limit + " slots of this cart");
        }

        // An empty slot beyond the limit is moved to the first open one, or to none when full.
        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        [HarmonyPostfix]
        private static void NoSlot(Inventory __instance, ref Vector2i __result)
        {
            // The game found no slot, so there is nothing to move.
            if (__result.x < 0) return;
            Cap cap = CapOf(__instance);
            // The game's pick stands when it is open and the limit is not reached.
            if (cap == null || Open(__instance, cap, __result.x, __result.y) && !Full(__instance, cap))
                return;
            // FirstOpen also returns (-1, -1) when every open slot is taken.
            __result = Full(__instance, cap) ? new Vector2i(-1, -1) : FirstOpen(__instance, cap);
            if (__result.x < 0) Tell(cap);
        }

        // An empty slot counts only if it is open and the limit is not reached.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        [HarmonyPostfix]
        private static void NoEmpty(Inventory __instance, ref bool __result)
        {
            Cap cap = CapOf(__instance);
            // This only turns true into false, never the reverse.
            if (__result && cap != null)
                __result = !Full(__instance, cap) && OpenFree(__instance, cap) > 0;
        }

        // Empty slots are counted within the limit only.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        [HarmonyPostfix]
        private static void FewerEmpty(Inventory __instance, ref int __result)
        {
            Cap cap = CapOf(__instance);
            if (cap == null) return;
            // The result is the least of the game's count, the items left under the limit and the
            // free open slots, never below 0. With limit 9 and 10 items, 9 - 10 = -1 gives 0.
            __result = Mathf.Max(0, Mathf.Min(__result,
                Mathf.Min(cap.Limit - __instance.GetAllItems().Count, OpenFree(__instance, cap))));
        }

        // Adding at a given slot is refused where Blocked says so.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new System.Type[] {typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)})]
        [HarmonyPrefix]
        private static bool AtSlot(Inventory __instance, ItemDrop.ItemData item, int x, int y,
            ref bool __result)
        {
            // Returning false skips the game's AddItem, and the caller sees false.
            if (!Blocked(__instance, item, x, y)) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new System.Type[] {typeof(ItemDrop.ItemData), typeof(Vector2i)})]
        [HarmonyPrefix]
        private static bool AtPos(Inventory __instance, ItemDrop.ItemData item, Vector2i pos,
            ref bool __result)
        {
            if (!Blocked(__instance, item, pos.x, pos.y)) return true;
            __result = false;
            return false;
        }

        // An empty slot is refused beyond the limit, or inside it once full unless the item
        // is already in this inventory.
        private static bool Blocked(Inventory inv, ItemDrop.ItemData item, int x, int y)
        {
            Cap cap = CapOf(inv);
            if (cap == null || item == null) return false;
            // An occupied slot is left to the game's own stacking and swapping.
            if (inv.GetItemAt(x, y) != null) return false;
            // A move within the same inventory does not raise the count, so it may enter an open
            // slot even when full.
            bool alreadyIn = inv.ContainsItem(item);
            // Blocked slots refuse even items already in this inventory.
            if (Open(inv, cap, x, y)) { if (alreadyIn || !Full(inv, cap)) return false; }
            Tell(cap);
            return true;
        }

        // Marks the slots beyond the limit on every refresh, and hides the marks again
        // once the grid is no longer limited.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static void ShowBlocked(InventoryGrid __instance, Inventory ___m_inventory,
            List<InventoryElement> ___m_elements)
        {
            if (___m_elements == null || ___m_inventory == null) return;
            Cap cap = CapOf(___m_inventory);
            // Grids that are neither capped nor marked before are skipped without touching their
            // cells.
            if (cap == null && !Shown(__instance)) return;
            for (int i = 0; i < ___m_elements.Count; i++)
            {
                InventoryElement e = ___m_elements[i];
                if (e == null) continue;
                Vector2i p = e.Position;
                bool blocked = cap != null && !Open(___m_inventory, cap, p.x, p.y);
                // Marks are found by name, so each cell keeps and reuses one mark.
                Transform mk = e.transform.Find(Mark);
                if (!blocked)
                {
                    if (mk != null && mk.gameObject.activeSelf) mk.gameObject.SetActive(false);
                    continue;
                }
                if (mk == null) mk = NewMark(e).transform;
                if (!mk.gameObject.activeSelf) mk.gameObject.SetActive(true);
                // Later siblings draw on top, so the mark stays above the item icon.
                mk.SetAsLastSibling();
            }
            // Remembers whether marks may be showing, so they are hidden once the cap is gone.
            Shown(__instance, cap != null);
        }

        private static bool Shown(InventoryGrid g) { return _shown.Contains(g); }
        private static void Shown(InventoryGrid g, bool on)
        {
            if (on) _shown.Add(g); else _shown.Remove(g);
        }

        // A dark square crossed by two red bars.
        private static GameObject NewMark(InventoryElement e)
        {
            var go = new GameObject(Mark, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(e.transform, false);
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(2, 2); r.offsetMax = new Vector2(-2, -2);
            var img = go.AddComponent<Image>();
            img.color = Shade; img.raycastTarget = false;
            var cell = e.transform as RectTransform;
            float span = cell != null ? Mathf.Min(cell.rect.width, cell.rect.height) : 64;
            // Before layout the cell rect can be near zero; 64 is used instead.
            if (span < 8) span = 64;
            // Two bars of 80% of the cell, at plus and minus 45 degrees, form the cross.
            Bar(r, span * .8f, 45);
            Bar(r, span * .8f, -45);
            return go;
        }

        // Raycasts are off so the mark does not take the pointer from the cell.
        private static void Bar(RectTransform parent, float length, float angle)
        {
            var go = new GameObject("x", typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = new Vector2(.5f, .5f);
            // Thickness is 7% of the length, at least 3. A 64 cell gives length 51.2 and thickness
            // about 3.6.
            r.sizeDelta = new Vector2(length, Mathf.Max(3, length * .07f));
            r.localRotation = Quaternion.Euler(0, 0, angle);
            var img = go.AddComponent<Image>();
            img.color = Cross; img.raycastTarget = false;
        }

        private static readonly HashSet<InventoryGrid> _shown = new HashSet<InventoryGrid>();
        private static readonly Color Shade = new Color(0, 0, 0, .6f);
        private static readonly Color Cross = new Color(.8f, .12f, .08f, .9f);
        private const string Mark = "BeastRoads_blocked";
    }
}
