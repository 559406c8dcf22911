/*
 * Serves as the BepInEx entry point. It binds two config entries, calls `BK.Init`, applies every
 * Harmony patch in the assembly, and then, while `Enabled` is on, calls each subsystem's `Update`
 * once per frame in a fixed order, with GUI drawing in `OnGUI`. `Area.Check` samples the ground
 * under a circle with raycasts and returns a reason the place doesn't fit, or null when it does.
 * `Ring` draws that circle ahead of a road-sign placement ghost, colored by the result of
 * `Area.Check`.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace BeastRoads;

/// <summary>
/// Beast Roads turns Beastkeeper's animals into draft animals: a captured beast hitches to
/// a cart, pulls it to a road sign, and carries it to any other sign as a delivery.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("dalvolin.Beastkeeper")]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "dalvolin.BeastRoads";
    public const string NAME = "Beast Roads";
    public const string VERSION = "0.1.1";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> DetailedLog;

    void Awake()
    {
        // The logger and config entries are assigned first, so they exist before `BK.Init` and the
        // patches run.
        Log = Logger;
        Enabled = Config.Bind("1 - General", "Enabled", true, "Animals pull carts and road signs work.");
        DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false, "Writes details to the BepInEx log.");
        BK.Init();
        new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{NAME} {VERSION} loaded");
    }

    void Update()
    {
        // Switching `Enabled` off stops every per-frame update, including the ring and pin
        // updates.
        if (!Enabled.Value) return;
        Hitch.Update();
        Signs.Update();
        Roads.Update();
        Roads.ShowAhead();
        Pins.Update();
        Deliveries.Update();
        Ring.Update();
    }

    void OnGUI()
    {
        if (!Enabled.Value) return;
        SignWindow.OnGUI();
        Roads.OnGUI();
    }

    /// <summary>In the BepInEx log only while DetailedLog is on.</summary>
    internal static void Debug(string msg) { if (DetailedLog.Value) Log.LogInfo(msg); }

    internal static void Say(Player p, string msg)
    { if (p != null) p.Message(MessageHud.MessageType.Center, msg, 0, null); }
}

/// <summary>Whether an area fits a road: loaded ground, nothing in the way, dry, level enough and paved.</summary>
internal static class Area
{
    /// <summary>
    /// The masks stay 0 and the layer stays -1 until the first `Check` fills them in.
    /// </summary>
    private static int _rayMask, _blockMask, _terrain = -1;

    public static string Check(Vector3 center, float radius)
    {
        if (_rayMask == 0)
        {
            _rayMask = LayerMask.GetMask("terrain", "piece", "piece_nonsolid", "static_solid", "Default", "vehicle");
            _blockMask = LayerMask.GetMask("piece", "static_solid", "Default", "vehicle");
            _terrain = LayerMask.NameToLayer("terrain");
        }
        // `lo` and `hi` track the lowest and highest ground hit, for the slope test.
        float lo = float.MaxValue, hi = float.MinValue;
        int road = 0;
        // Falls back to a water level of 30 when no zone system exists.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // Four rings of 1, 6, 12 and 16 points give 35 samples; the first ring has radius 0, so it
        // is the center itself.
        int[] n = { 1, 6, 12, 16 };
        float[] f = { 0, radius * 0.33f, radius * 0.66f, radius * 0.95f };
        for (int ring = 0; ring < n.Length; ring++)
        for (int k = 0; k < n[ring]; k++)
        {
            // The half-step offset per ring staggers each ring's points against the ring inside
            // it.
            float a = (k + ring * 0.5f) / n[ring] * 2f * Mathf.PI;
            Vector3 pos = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * f[ring];
            // The ray starts 25 above the center height and reaches 50 down, so only ground within
            // 25 of `center.y` is found.
            if (!Physics.Raycast(new Vector3(pos.x, center.y + 25f, pos.z), Vector3.down,
                out RaycastHit hit, 50f, _rayMask, QueryTriggerInteraction.Ignore))
                return "The ground there isn't loaded yet.";
            Piece pc = hit.collider.GetComponentInParent<Piece>();
            if (pc != null)
            {
                // Road pieces count toward the road total; any other building rejects the area at
                // once.
                if (!Roads.IsRoadPiece(pc)) return "A building is in the way.";
                road++;
            }
            else
            {
                // A non-piece hit must be on the terrain layer; it counts as road only where
                // `Roads.Paved` says so.
                if (hit.collider.gameObject.layer != _terrain) return "Something is in the way (a rock, a tree...).";
                if (Roads.Paved(hit.point)) road++;
            }
            float y = hit.point.y;
            if (y < water - 0.3f) return "The area is under water.";
            if (y < lo) lo = y;
            if (y > hi) hi = y;
            // Something that could be struck: a rock, a tree trunk, a standing cart.
            if (Physics.CheckCapsule(hit.point + Vector3.up * 0.7f, hit.point + Vector3.up * 2.8f, 0.4f, _blockMask, QueryTriggerInteraction.Ignore))
            {
                // A second capsule test using only the piece layer decides whether the blocker is
                // reported as a building.
                if (pc != null || Physics.CheckCapsule(hit.point + Vector3.up * 0.7f, hit.point + Vector3.up * 2.8f,
                    0.4f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
                    return "A building is in the way.";
                return "Something is in the way (a rock, a tree, a cart...).";
            }
        }
        // For example, a lowest hit of 10 and a highest of 13.5 is a span of 3.5, which fails.
        if (hi - lo > 3f) return "The ground there is too steep.";
        // At least 3 of the 35 samples must be road pieces or paved ground. The first failing test
        // returns, and null means the area fits.
        if (road < 3) return "There is no stone road in the area.";
        return null;
    }
}

/// <summary>
/// A dashed, pulsing circle on the ground around the area a road sign would use.
/// Red when the area doesn't fit a road.
/// </summary>
internal static class Ring
{
    /// <summary>
    /// Draws 30 dashes of 5 points each, with their heights taken from 90 ground samples around the
    /// circle.
    /// </summary>
    const int Dashes = 30, PerDash = 5, Samples = 90;
    static GameObject _root;
    static LineRenderer[] _lines;
    static readonly float[] _heights = new float[Samples];
    static Vector3 _center;
    static Vector3 _sampledAt;
    static float _radius, _showUntil, _nextSample, _nextCheck;
    static bool _ok;
    static string _why;
    /// <summary>Why the last place doesn't fit a road, null when it does.</summary>
    public static string Why => _why;

    /// <summary>
    /// Must be called every frame to keep the ring visible, since each call only lasts 0.25 s.
    /// Moving more than 0.3 forces an immediate check and resample, and otherwise `Area.Check` runs
    /// at most every 0.5 s.
    /// </summary>
    public static void Show(Vector3 center, float radius)
    {
        if (Vector3.Distance(center, _center) > 0.3f) { _nextCheck = 0f; _nextSample = 0f; }
        _center = center;
        _radius = radius;
        _showUntil = Time.time + 0.25f;
        if (Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + 0.5f;
            _why = Area.Check(center, radius);
            _ok = _why == null;
        }
    }

    /// <summary>A road sign being built, pointing the way the game would: ahead of it.</summary>
    static readonly FieldInfo GhostF = AccessTools.Field(typeof(Player), "m_placementGhost");

    public static void Update()
    {
        Player p = Player.m_localPlayer;
        // Reads the player's private placement ghost through reflection.
        GameObject g = p != null && GhostF != null ? GhostF.GetValue(p) as GameObject : null;
        if (g != null && g.activeInHierarchy && Signs.IsRoadSignGhost(g))
        {
            Vector3 fw = g.transform.TransformDirection(Signs.FrontLocal);
            // The forward direction is flattened to the ground, and a nearly vertical one is
            // skipped.
            fw.y = 0f;
            if (fw.sqrMagnitude > 0.001f) Show(g.transform.position + fw.normalized * Signs.AreaDistance, Signs.AreaRadius);
        }
        if (Time.time > _showUntil)
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }
        Draw();
    }

    static void Build()
    {
        _root = new GameObject("BeastRoads_Ring");
        // Built once and kept across scene loads; afterwards it is only switched on and off.
        Object.DontDestroyOnLoad(_root);
        Material mat = new Material(Shader.Find("Sprites/Default"));
        _lines = new LineRenderer[Dashes];
        for (int i = 0; i < Dashes; i++)
        {
            GameObject go = new GameObject("dash" + i);
            go.transform.SetParent(_root.transform, false);
            LineRenderer l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = mat;
            l.useWorldSpace = true;
            l.positionCount = PerDash;
            l.numCapVertices = 2;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            _lines[i] = l;
        }
    }

    static void Draw()
    {
        if (_root == null) Build();
        if (!_root.activeSelf) _root.SetActive(true);
        // Ground heights are resampled every 0.5 s, or sooner when the center has moved.
        if (Time.time >= _nextSample || Vector3.Distance(_sampledAt, _center) > 0.3f)
        {
            _nextSample = Time.time + 0.5f;
            _sampledAt = _center;
            for (int i = 0; i < Samples; i++)
            {
                float a = i / (float)Samples * 2f * Mathf.PI;
                Vector3 p = _center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * _radius;
                // Adds 0.12 to lift the dashes just above the sampled ground.
                _heights[i] = Hitch.Ground(p + Vector3.up * 2f, _center.y) + 0.12f;
            }
        }
        float t = Time.time;
        // `pulse` runs from 0.6 to 1.0. It drives the alpha directly, and the width ranges from
        // 0.1122 to 0.121.
        float pulse = 0.8f + 0.2f * Mathf.Sin(t * 6f);
        Color col = _ok ? new Color(0.45f, 1f, 0.5f, pulse) : new Color(1f, 0.4f, 0.32f, pulse);
        float w = 0.11f * (0.9f + 0.2f * pulse);
        // The dashes rotate around the circle at 0.25 radians per second.
        float off = t * 0.25f;
        // Each dash covers 55% of its slot, leaving a 45% gap before the next one.
        float arc = 2f * Mathf.PI / Dashes;
        for (int d = 0; d < Dashes; d++)
        {
            LineRenderer l = _lines[d];
            l.startColor = l.endColor = col;
            l.startWidth = l.endWidth = w;
            for (int k = 0; k < PerDash; k++)
            {
                float a = off + d * arc + k / (float)(PerDash - 1) * arc * 0.55f;
                // Maps the angle to a sample index: an angle of π gives u = 45, which blends
                // samples 45 and 46. Index 89 wraps around to 0.
                float u = Mathf.Repeat(a, 2f * Mathf.PI) / (2f * Mathf.PI) * Samples;
                int i0 = Mathf.FloorToInt(u) % Samples, i1 = (i0 + 1) % Samples;
                float y = Mathf.Lerp(_heights[i0], _heights[i1], u - Mathf.Floor(u));
                l.SetPosition(k, new Vector3(_center.x + Mathf.Cos(a) * _radius, y, _center.z + Mathf.Sin(a) * _radius));
            }
        }
    }
}
