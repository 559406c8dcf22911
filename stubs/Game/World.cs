// Stand-in for the rest of the game around the plug-in: terrain (Heightmap with its paint mask),
// ZoneSystem, Minimap pins, Localization, camera, controller, input, menu and cursor, and World:
// the small entry that enters a world as the game does, with the game's content made plainly in
// code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 64f;
    [NonSerialized] readonly Dictionary<(int, int), Color> m_paint = new Dictionary<(int, int), Color>();

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    bool Covers(Vector3 p) => Math.Abs(p.x - transform.position.x) <= m_width / 2 && Math.Abs(p.z - transform.position.z) <= m_width / 2;

    /// <summary>The newest terrain tile under a point.</summary>
    public static Heightmap FindHeightmap(Vector3 p)
    {
        for (int i = s_heightmaps.Count - 1; i >= 0; i--) if (s_heightmaps[i].Covers(p)) return s_heightmaps[i];
        return null;
    }

    static (int, int) Cell(Vector3 p) => (Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));

    /// <summary>Paints the mask in a circle, a metre cell at a time (blue is paved).</summary>
    public void Paint(Vector3 center, float radius, Color mask)
    {
        for (float x = center.x - radius; x <= center.x + radius; x += 1f)
            for (float z = center.z - radius; z <= center.z + radius; z += 1f)
                if ((new Vector3(x, 0, z) - new Vector3(center.x, 0, center.z)).magnitude <= radius) m_paint[Cell(new Vector3(x, 0, z))] = mask;
    }

    public Color GetPaintMask(Vector3 p) => m_paint.TryGetValue(Cell(p), out Color c) ? c : Color.clear;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p)
        => Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit h, 20000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) ? h.point.y : 0f;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Localization
{
    /// <summary>
    /// Localize hands back the text unchanged, so words written with a leading $ stay as written.
    /// In the game, Localize replaces such $ words with the current language's translations.
    /// </summary>
    public static Localization instance { get; } = new Localization();
    /// <summary>The stand-in's content is written in plain words, so there is nothing to translate.</summary>
    public string Localize(string text) => text;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; }
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

public class GameCamera : MonoBehaviour
{
    void LateUpdate() => UpdateMouseCapture();

    /// <summary>The cursor is locked to the camera unless a menu or dialog is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool ui = Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible();
        ZCursor.LockState = ui ? CursorLockMode.None : CursorLockMode.Locked;
        if (ui) ZCursor.Show(); else ZCursor.Hide();
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible();
}

public static class ZInput
{
    static readonly Dictionary<KeyCode, int> s_downAt = new Dictionary<KeyCode, int>();
    static float s_scroll;

    /// <summary>The player presses a key: it is down in the next frame.</summary>
    public static void PressKey(KeyCode key) => s_downAt[key] = Time.frameCount + 1;
    /// <summary>The player turns the mouse wheel by this much until it is set again.</summary>
    public static void SetScroll(float amount) => s_scroll = amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_downAt.TryGetValue(key, out int f) && f == Time.frameCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float Internal_GetMouseScrollWheel() => s_scroll;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    [NonSerialized] bool m_visible;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Escape opens and closes the game's menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

/// <summary>
/// Enters a world as the game does: the net objects, ZNetScene with the game's prefabs, ObjectDB
/// with its items, the terrain and the local player, whose custom data is kept per character
/// between worlds as the game's save keeps it.
/// </summary>
public static class World
{
    public const float GroundHeight = 40f;
    static readonly Dictionary<long, Dictionary<string, string>> s_saved = new Dictionary<long, Dictionary<string, string>>();
    static readonly Dictionary<long, ZDOMan> s_worlds = new Dictionary<long, ZDOMan>();
    static long s_session = 7000;

    /// <summary>Enters a world; one entered before comes back with its objects, now owned by this session.</summary>
    public static Player Enter(long worldUid = 1, long playerId = 1001, string playerName = "Tester", bool server = true)
    {
        Exit();
        if (s_worlds.TryGetValue(worldUid, out ZDOMan zdos)) zdos.Resume(++s_session);
        else s_worlds[worldUid] = zdos = new ZDOMan(++s_session);
        ZDOMan.instance = zdos;
        ZRoutedRpc.instance = new ZRoutedRpc();
        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        var root = new GameObject("_GameMain");
        root.SetActive(false);
        ZNet net = root.AddComponent<ZNet>();
        net.m_worldUID = worldUid;
        net.m_isServer = server;
        root.AddComponent<ZNetScene>().m_prefabs = Prefabs(holder.transform);
        root.AddComponent<ObjectDB>().m_items = Items(holder.transform);
        root.AddComponent<ZoneSystem>();
        root.AddComponent<MessageHud>();
        root.AddComponent<Minimap>();
        root.AddComponent<TextInput>();
        root.AddComponent<Menu>();
        root.AddComponent<GameCamera>();
        var grid = new GameObject("ContainerGrid", typeof(RectTransform));
        grid.transform.SetParent(root.transform, false);
        root.AddComponent<InventoryGui>().m_containerGrid = grid.AddComponent<InventoryGrid>();
        root.SetActive(true);
        AddTerrain(new Vector3(0, GroundHeight, 0), 2000f);

        Player p = Spawn("Player", new Vector3(0, GroundHeight, 0), Quaternion.identity).GetComponent<Player>();
        p.SetPlayer(playerId, playerName);
        if (s_saved.TryGetValue(playerId, out Dictionary<string, string> data)) p.m_customData = new Dictionary<string, string>(data);
        Player.m_localPlayer = p;
        return p;
    }

    /// <summary>Leaves the world: the character's custom data is saved and the scene unloaded.</summary>
    public static void Exit()
    {
        Player p = Player.m_localPlayer;
        if (p != null) s_saved[p.GetPlayerID()] = new Dictionary<string, string>(p.m_customData);
        Engine.UnloadScene();
        Player.m_localPlayer = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    /// <summary>Builds a piece or spawns a creature from the scene's prefab, as the game places one.</summary>
    public static GameObject Spawn(string prefab, Vector3 pos, Quaternion rot)
        => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, rot);

    /// <summary>A square terrain tile whose ground lies at the center's height.</summary>
    public static Heightmap AddTerrain(Vector3 center, float size)
    {
        var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0, -5, 0);
        box.size = new Vector3(size, 10, size);
        Heightmap h = go.AddComponent<Heightmap>();
        h.m_width = size;
        return h;
    }

    static GameObject Make(string name, Transform under, string layer = "Default")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(under, false);
        return go;
    }

    static GameObject Box(GameObject parent, string name, Vector3 center, Vector3 size, bool mesh)
    {
        GameObject go = Make(name, parent.transform, LayerMask.LayerToName(parent.layer));
        go.transform.localPosition = center;
        go.AddComponent<BoxCollider>().size = size;
        if (mesh)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>();
        }
        return go;
    }

    static GameObject MakePiece(Transform under, string name, string label)
    {
        GameObject go = Make(name, under, "piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Piece>().m_name = label;
        go.AddComponent<WearNTear>();
        return go;
    }

    static GameObject Creature(Transform under, string name, string label, float mass, float length, float radius, bool monster)
    {
        GameObject go = Make(name, under, "character");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>().mass = mass;
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.direction = 2;
        capsule.height = length;
        capsule.radius = radius;
        capsule.center = new Vector3(0, radius, 0);
        Character c = go.AddComponent<Character>();
        c.m_name = label;
        c.m_walkSpeed = 2f;
        c.m_speed = 5f;
        c.m_runSpeed = 9f;
        go.AddComponent<Tameable>();
        if (monster) go.AddComponent<MonsterAI>(); else go.AddComponent<AnimalAI>();
        return go;
    }

    static List<GameObject> Prefabs(Transform under)
    {
        GameObject sign = MakePiece(under, "sign", "Sign");
        Box(sign, "plank", new Vector3(0, 1.2f, 0), new Vector3(1.2f, 0.6f, 0.08f), true);
        Sign s = sign.AddComponent<Sign>();
        s.m_textWidget = Make("text", sign.transform).transform;
        s.m_textWidget.localPosition = new Vector3(0, 1.2f, 0.05f);

        GameObject pole = MakePiece(under, "wood_pole2", "Wood pole");
        Box(pole, "pole", new Vector3(0, 1, 0), new Vector3(0.2f, 2, 0.2f), true).AddComponent<WearNTear>();

        GameObject bench = MakePiece(under, "piece_workbench", "Workbench");
        bench.AddComponent<CraftingStation>().m_name = "Workbench";
        Box(bench, "table", new Vector3(0, 0.5f, 0), new Vector3(2, 1, 1), true);

        GameObject floor = MakePiece(under, "stone_floor_2x2", "Stone floor");
        Box(floor, "slab", new Vector3(0, -0.25f, 0), new Vector3(2, 0.5f, 2), true);

        GameObject cart = Make("Cart", under, "vehicle");
        cart.AddComponent<ZNetView>().m_persistent = true;
        cart.AddComponent<Rigidbody>().mass = 20;
        var body = cart.AddComponent<BoxCollider>();
        body.center = new Vector3(0, 0.6f, 0);
        body.size = new Vector3(1.6f, 1.2f, 2.4f);
        Vagon v = cart.AddComponent<Vagon>();
        cart.AddComponent<ImpactEffect>();
        v.m_container = Make("Container", cart.transform, "vehicle").AddComponent<Container>();
        v.m_container.m_name = "Cart";
        v.m_attachPoint = Make("AttachPoint", cart.transform).transform;
        v.m_attachPoint.localPosition = new Vector3(0, 0.8f, 1.6f);
        v.m_lineAttachPoints0 = Make("LinePost0", cart.transform).transform;
        v.m_lineAttachPoints0.localPosition = new Vector3(-0.6f, 0.8f, 1.3f);
        v.m_lineAttachPoints1 = Make("LinePost1", cart.transform).transform;
        v.m_lineAttachPoints1.localPosition = new Vector3(0.6f, 0.8f, 1.3f);
        v.m_lineRenderer = Make("Line", cart.transform).AddComponent<LineRenderer>();

        GameObject player = Make("Player", under, "character");
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>().mass = 90;
        var pc = player.AddComponent<CapsuleCollider>();
        pc.height = 1.8f;
        pc.radius = 0.4f;
        pc.center = new Vector3(0, 0.9f, 0);
        player.AddComponent<Player>().m_name = "Player";
        player.AddComponent<PlayerController>();

        return new List<GameObject>
        {
            sign, pole, bench, floor, cart, player,
            Creature(under, "Lox", "Lox", 400, 3.4f, 1.1f, true),
            Creature(under, "Bjorn", "Bear", 200, 2.4f, 0.8f, true),
            Creature(under, "Asksvin", "Asksvin", 80, 2.6f, 0.6f, false),
        };
    }

    static List<GameObject> Items(Transform under)
    {
        var items = new List<GameObject>();
        foreach (string n in new[] { "Hammer", "Wood", "Coal", "Stone", "TrophyLox", "TrophyBjorn", "TrophyAsksvin" })
        {
            GameObject go = Make(n, under);
            ItemDrop d = go.AddComponent<ItemDrop>();
            d.m_itemData.m_dropPrefab = go;
            d.m_itemData.m_shared.m_name = n;
            if (n.StartsWith("Trophy")) d.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            if (n == "Hammer") d.m_itemData.m_shared.m_buildPieces = go.AddComponent<PieceTable>();
            items.Add(go);
        }
        return items;
    }
}
