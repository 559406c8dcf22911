// Stand-in for the engine's rendering types: nothing is drawn. LineRenderer, Material, Shader,
// Texture2D, Sprite and Mesh keep what is set on them, so a run can read points and colours.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineTextureMode { Stretch, Tile }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name gives back a Shader in this stub, cached per name, unlike Unity, where
            // Shader.Find returns null for a shader it cannot find.
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] m_pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => m_pixels[y * width + x] = c;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        /// <summary>
        /// The pivot argument is ignored in this stub, while a Unity sprite keeps its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_points = new Vector3[2];
        public bool useWorldSpace = true;
        public int numCapVertices;
        public LineTextureMode textureMode;
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1, endWidth = 1;

        public int positionCount
        {
            get => m_points.Length;
            set => Array.Resize(ref m_points, value);
        }
        public void SetPosition(int i, Vector3 p) => m_points[i] = p;
        public Vector3 GetPosition(int i) => m_points[i];
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }
}
