// Stand-in for the Unity engine's rendering types: textures, render textures, cameras, lights,
// renderers, meshes and materials. Nothing is drawn; they hold their settings, renderers report
// world bounds from their mesh (or a unit box) and the transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum CameraClearFlags { Skybox = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
    }

    public class RenderTexture : Texture
    {
        public int depth;
        public RenderTextureFormat format;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        /// <summary>
        /// Create only returns true and Release does nothing, unlike Unity, where they allocate and
        /// free the texture's GPU memory.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }
        /// <summary>Stand-in only: how many times a camera rendered into it.</summary>
        public int renderCount { get; internal set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub, unlike Unity, where Find returns null when no
        /// shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public bool isReadable = true;
        public Bounds bounds;
        /// <summary>
        /// Always one submesh, and the submesh argument is ignored, unlike Unity, where these
        /// follow the mesh's submesh layout.
        /// </summary>
        public int subMeshCount => 1;
        public uint GetIndexCount(int submesh) => (uint)triangles.Length;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        /// <summary>Local-space box; a MeshFilter's mesh bounds when there is one, else a unit cube.</summary>
        public virtual Bounds localBounds
        {
            get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one); }
        }
        public Bounds bounds => Physics.WorldBox(transform, localBounds);
    }
    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, aspect = 16f / 9f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public RenderTexture targetTexture;
        public bool orthographic;
        public float orthographicSize = 5f;
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; aspect = other.aspect; cullingMask = other.cullingMask; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; targetTexture = other.targetTexture;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
        public void Render()
        {
            // Nothing is drawn. Unity renders the scene into the target here, but this stub only
            // bumps the count.
            if (targetTexture != null) targetTexture.renderCount++;
        }
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_Params = new Dictionary<string, object>();
        public float speed = 1f;
        public void SetBool(string name, bool value) => m_Params[name] = value;
        public bool GetBool(string name) => m_Params.TryGetValue(name, out var v) && v is bool b && b;
        /// <summary>A trigger stays set (there is no state machine to consume it).</summary>
        public void SetTrigger(string name) => m_Params[name] = "trigger";
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
}
