// Stand-in for the game's cart and what it carries: Vagon (attaches, detaches, updates its mass,
// checks CanAttach in its own update, draws its rope line), Container and Inventory placing items in
// their grid (saved in the ZDO), ItemDrop, the inventory view (InventoryGui, InventoryGrid with a
// cell per slot) and ImpactEffect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Vagon : MonoBehaviour, Interactable, Hoverable
{
    static readonly List<Vagon> m_instances = new List<Vagon>();
    public string m_name = "Cart";
    public Transform m_attachPoint;
    public Transform m_lineAttachPoints0;
    public Transform m_lineAttachPoints1;
    public Vector3 m_attachOffset = new Vector3(0, 0.8f, 0);
    public Container m_container;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_baseMass = 20f;
    public float m_playerExtraPullMass = 50f;
    public float m_detachDistance = 2f;
    public float m_itemWeightMassFactor = 1f;
    public LineRenderer m_lineRenderer;
    [NonSerialized] ConfigurableJoint m_attachJoin;
    [NonSerialized] GameObject m_attachedObject;
    [NonSerialized] ZNetView m_nview;
    [NonSerialized] Rigidbody m_body;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_instances.Add(this);
    }
    void OnDestroy() => m_instances.Remove(this);

    void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        // A joint destroyed under the cart, or what it is attached to no longer fitting, lets go.
        if ((object)m_attachJoin != null && (m_attachJoin == null || m_attachedObject != null && !CanAttach(m_attachedObject))) Detach();
        UpdateMass();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (m_lineRenderer == null) return;
        m_lineRenderer.enabled = IsAttached() && m_attachedObject != null;
        if (!m_lineRenderer.enabled) return;
        m_lineRenderer.SetPosition(0, m_attachPoint.position);
        m_lineRenderer.SetPosition(1, m_attachedObject.transform.position + m_attachOffset);
    }

    public bool IsAttached() => m_attachJoin != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(GameObject go)
    {
        if (go == null || transform.up.y < 0.1f) return false;
        return Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position) < m_detachDistance;
    }

    void AttachTo(GameObject go)
    {
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.autoConfigureConnectedAnchor = false;
        m_attachJoin.anchor = m_attachPoint.localPosition;
        m_attachJoin.connectedAnchor = m_attachOffset;
        m_attachJoin.connectedBody = go.GetComponent<Rigidbody>();
        m_attachedObject = go;
        m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, true);
        go.GetComponent<Character>()?.SetExtraMass(m_playerExtraPullMass);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Detach()
    {
        if ((object)m_attachJoin != null && m_attachJoin != null) Destroy(m_attachJoin);
        if (m_attachedObject != null) m_attachedObject.GetComponent<Character>()?.SetExtraMass(0);
        m_attachJoin = null;
        m_attachedObject = null;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DetachAll()
    {
        foreach (Vagon v in m_instances.ToArray()) v.Detach();
    }

    void SetMass(float mass)
    {
        if (m_body != null) m_body.mass = mass;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMass()
    {
        float load = 0;
        if (m_container != null && m_container.GetInventory() != null)
            foreach (ItemDrop.ItemData it in m_container.GetInventory().GetAllItems()) load += it.GetWeight();
        SetMass(m_baseMass + load * m_itemWeightMassFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (IsAttached()) { Detach(); return true; }
        if (!CanAttach(character.gameObject)) return false;
        AttachTo(character.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name) + "\n[<color=yellow><b>E</b></color>] " + (IsAttached() ? "Let go" : "Pull");
    public string GetHoverName() => m_name;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 6;
    public int m_height = 3;
    [NonSerialized] Inventory m_inventory;
    [NonSerialized] ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        if (m_nview != null && m_nview.IsValid()) m_inventory.Load(m_nview.GetZDO().GetByteArray(ZDOVars.s_items));
        m_inventory.m_onChanged = Save;
    }

    void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_inventory.Save());
    }

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory) if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public IEnumerable<ItemDrop.ItemData> GetEquippedItems()
    {
        foreach (ItemDrop.ItemData it in m_inventory) if (it.m_equipped) yield return it;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; y >= 0 && y < m_height; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>Puts the item in the first free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        // This stub never tops up a partial stack of the same item before taking a free slot,
        // unlike the game's Inventory.
        Vector2i slot = FindEmptySlot(true);
        return slot.x >= 0 && HaveEmptySlot() && AddItem(item, slot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, pos.x, pos.y, item.m_stack, false);

    /// <summary>Puts the item at a slot, or moves it there when it is in this inventory already.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int x, int y, int amount, bool moveOnly)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null && there != item) return false;
        bool had = m_inventory.Contains(item);
        if (!had && moveOnly) return false;
        item.m_gridPos = new Vector2i(x, y);
        if (!had) { item.m_stack = amount; m_inventory.Add(item); }
        Changed();
        return true;
    }

    void Changed() => m_onChanged?.Invoke();

    internal byte[] Save()
    {
        var p = new ZPackage();
        p.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            p.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            p.Write(it.m_stack);
            p.Write(it.m_gridPos.x);
            p.Write(it.m_gridPos.y);
        }
        return p.GetArray();
    }

    internal void Load(byte[] data)
    {
        if (data == null || ObjectDB.instance == null) return;
        var p = new ZPackage(data);
        for (int n = p.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(p.ReadString());
            int stack = p.ReadInt(), x = p.ReadInt(), y = p.ReadInt();
            if (prefab == null) continue;
            ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = stack;
            it.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(it);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public float GetWeight() => m_shared.m_weight * m_stack;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public float m_weight = 1f;
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    [NonSerialized] Inventory m_inventory;
    [NonSerialized] readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (m_elements.Count == w * h) return;
        foreach (InventoryElement e in m_elements) Destroy(e.gameObject);
        m_elements.Clear();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var go = new GameObject("cell", typeof(RectTransform));
                var r = (RectTransform)go.transform;
                r.SetParent(transform, false);
                r.sizeDelta = new Vector2(64, 64);
                r.anchoredPosition = new Vector2(x * 70, -y * 70);
                InventoryElement e = go.AddComponent<InventoryElement>();
                e.Position = new Vector2i(x, y);
                m_elements.Add(e);
            }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_containerGrid;
    [NonSerialized] Container m_currentContainer;
    [NonSerialized] bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show(Container container) { m_currentContainer = container; m_visible = true; }
    public void Hide() { m_currentContainer = null; m_visible = false; }

    void Update()
    {
        if (m_visible && m_currentContainer != null)
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), Player.m_localPlayer, null);
    }
}

public class ImpactEffect : MonoBehaviour
{
    public float m_minVelocity = 1f;
    /// <summary>How many impacts were strong enough to play the hit effect.</summary>
    public int m_hits;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.magnitude >= m_minVelocity) m_hits++;
    }
}
