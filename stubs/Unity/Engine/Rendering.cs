// Stand-in for Unity's rendering types (Renderer, Material, MaterialPropertyBlock, Mesh, CombineInstance, textures, Sprite): state holders, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public enum TextureFormat { RGB24 = 3 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        internal Texture2D() : this(1, 1) { }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGB24, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public Color GetPixel(int x, int y)
        {
            if (pixels.Length == 0) return new Color(0, 0, 0, 0);
            // Coordinates are always clamped to the edges here, unlike Unity, which clamps or
            // repeats them according to the texture's wrap mode.
            return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// Writes transparent black over the area here, while Unity copies those pixels from the
        /// active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, new Color(0, 0, 0, 0));
        }

        /// <summary>
        /// Does nothing here, and pixels set before it are already readable. In Unity it uploads
        /// the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        internal RenderTexture() { }

        /// <summary>
        /// The depth argument is ignored here, while Unity creates a depth buffer of that many
        /// bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
    }

    public class Sprite : Object
    {
        Texture2D placeholder;

        internal Sprite() { }

        public Texture2D texture { get { return placeholder ?? (placeholder = new Texture2D(1, 1) { name = name }); } }
        public Rect rect { get { return new Rect(0, 0, texture.width, texture.height); } }
    }

    public class Material : Object
    {
        internal Material() { }

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
        }

        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Only "_MainTex" is kept here, and every other texture property is dropped. Unity sets
        /// any texture property that the shader has.
        /// </summary>
        public void SetTexture(string name, Texture value)
        {
            if (name == "_MainTex") mainTexture = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetColor(string name, Color value) { values[name] = new Vector4(value.r, value.g, value.b, value.a); }
        public void SetTexture(string name, Texture value) { values[name] = value; }

        public Vector4 GetVector(string name)
        {
            return values.TryGetValue(name, out object value) && value is Vector4 vector ? vector : new Vector4(0, 0, 0, 0);
        }
    }

    public class Mesh : Object
    {
        internal Vector3[] points = new Vector3[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])points.Clone(); }
            set
            {
                points = (Vector3[])value.Clone();
                if (points.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
                Vector3 min = points[0], max = points[0];
                foreach (Vector3 p in points)
                {
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                bounds = new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        // One sub-mesh only: the parts' vertices (moved by their matrices), uvs and triangles are appended.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var newVertices = new List<Vector3>();
            var newUv = new List<Vector2>();
            var newTriangles = new List<int>();
            foreach (CombineInstance part in combine)
            {
                if (part.mesh == null) continue;
                int offset = newVertices.Count;
                foreach (Vector3 v in part.mesh.points) newVertices.Add(useMatrices ? part.transform.MultiplyPoint3x4(v) : v);
                newUv.AddRange(part.mesh.uv);
                foreach (int t in part.mesh.triangles) newTriangles.Add(t + offset);
            }
            vertices = newVertices.ToArray();
            uv = newUv.ToArray();
            triangles = newTriangles.ToArray();
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh ?? (sharedMesh = new Mesh { name = name }); } set { sharedMesh = value; } }
    }

    public class Renderer : Component
    {
        Material shared;
        bool instanced;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get { return shared; } set { shared = value; instanced = false; } }

        public Material material
        {
            get
            {
                if (!instanced) { shared = shared != null ? new Material(shared) : new Material { name = "Default-Material" }; instanced = true; }
                return shared;
            }
            set { shared = value; instanced = true; }
        }

        /// <summary>
        /// Here the mesh box is moved to world space and scaled by lossyScale with no rotation.
        /// Unity's bounds enclose the rotated box, so they are larger for a rotated object.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.mesh.bounds;
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, transform.lossyScale));
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var pair in block.values) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.values.Clear();
            if (properties != null) foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        /// <summary>
        /// Stores nothing here, while Unity keeps the position for the line it draws.
        /// </summary>
        public void SetPosition(int index, Vector3 position) { }

        public void SetWidth(float start, float end) { }
    }
}
