/*
 * Draws two ropes each frame from the cart's two line attach points to the hitched beast's body,
 * but only while the plugin is enabled and `Hitch.BeastOf` gives a nonzero id that `Beasts.Find`
 * resolves. The line renderers are created on first use as child objects and are disabled whenever
 * that check fails. A single static material is shared by every cart. It comes from
 * `BK.RopeMaterial`, or from a plain sprite shader when that returns null.
 */
using UnityEngine;

namespace BeastRoads;

/// <summary>
/// Two ropes from the cart's hitch posts to the ring on the beast's body.
/// Drawn only while a beast is hitched, so ordinary carts keep their bare posts.
/// </summary>
internal class CartRopes : MonoBehaviour
{
    /// <summary>
    /// Samples per rope, including both ends; `Lay` divides by `Points - 1`, so this must stay at
    /// least 2.
    /// </summary>
    const int Points = 10;

    Vagon _v;
    LineRenderer _a, _b;
    static Material _mat;
    static bool _gameMat;

    void Awake() => _v = GetComponent<Vagon>();

    LineRenderer NewLine(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        LineRenderer l = go.AddComponent<LineRenderer>();
        // Runs once for all carts: after the fallback material is made `_mat` is non-null, so
        // `BK.RopeMaterial` is not asked again.
        if (_mat == null)
        {
            _mat = BK.RopeMaterial();
            _gameMat = _mat != null;
            if (_mat == null) _mat = new Material(Shader.Find("Sprites/Default"));
        }
        l.sharedMaterial = _mat;
        l.useWorldSpace = true;
        l.positionCount = Points;
        l.textureMode = LineTextureMode.Tile;
        l.numCapVertices = 2;
        l.startWidth = l.endWidth = 0.045f;
        // White keeps the game material's own colors; the brown tint is only applied to the plain
        // fallback shader.
        Color c = _gameMat ? Color.white : new Color(0.42f, 0.31f, 0.19f);
        l.startColor = l.endColor = c;
        l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return l;
    }

    void LateUpdate()
    {
        long uid = Plugin.Enabled.Value ? Hitch.BeastOf(_v) : 0;
        Character beast = uid != 0 ? Beasts.Find(uid) : null;
        if (beast == null || _v.m_lineAttachPoints0 == null || _v.m_lineAttachPoints1 == null)
        {
            // `_b` is always created together with `_a`, so checking `_a` covers both.
            if (_a != null && _a.enabled)
            {
                _a.enabled = false;
                _b.enabled = false;
            }
            return;
        }
        if (_a == null)
        {
            _a = NewLine("BeastRoads_ropeL");
            _b = NewLine("BeastRoads_ropeR");
        }
        _a.enabled = _b.enabled = true;

        Transform t = beast.transform;
        Vector3 off = Hitch.AnchorOf(_v);
        // A zero anchor falls back to a point 0.8 up and `RearOf` behind the beast's origin, in
        // its local space.
        if (off == Vector3.zero) off = new Vector3(0f, 0.8f, -Hitch.RearOf(beast));
        // Moves the tie point up 0.35 and forward by 45% of the rear distance, capped at 1.2: rear
        // 2 gives 0.9, rear 4 gives 1.8, which is capped to 1.2.
        Vector3 tail = t.TransformPoint(off) + Vector3.up * 0.35f + t.forward * Mathf.Min(1.2f, Hitch.RearOf(beast) * 0.45f);
        float flank = Hitch.FlankOf(beast);
        Vector3 onL = Hitch.OnBody(beast, tail, -t.right, flank);
        Vector3 onR = Hitch.OnBody(beast, tail, t.right, flank);
        Vector3 postL = _v.m_lineAttachPoints0.position;
        Vector3 postR = _v.m_lineAttachPoints1.position;
        // which post is on the beast's left: left post gets the left rope
        if (Vector3.Dot(postL - postR, t.right) > 0f)
        {
            // Without this swap the two ropes would cross whenever attach point 0 sits on the
            // beast's right side.
            Vector3 swap = postL; postL = postR; postR = swap;
        }
        Lay(_a, postL, onL);
        Lay(_b, postR, onR);
    }

    static void Lay(LineRenderer l, Vector3 a, Vector3 b)
    {
        // Sag is 6% of the rope length, capped at 0.25: a 3 m rope sags 0.18, and anything past
        // about 4.17 m sags the full 0.25.
        float sag = Mathf.Min(0.25f, Vector3.Distance(a, b) * 0.06f);
        for (int i = 0; i < Points; i++)
        {
            float u = i / (float)(Points - 1);
            Vector3 p = Vector3.Lerp(a, b, u);
            // 4u(1-u) is zero at both ends and 1 at u = 0.5; with 10 points the two middle samples
            // (u = 4/9 and 5/9) drop by about 0.99 of the sag.
            p.y -= sag * 4f * u * (1f - u);
            l.SetPosition(i, p);
        }
    }
}
