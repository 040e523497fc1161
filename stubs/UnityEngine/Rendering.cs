// Stand-in for Unity's rendering side (meshes, materials, textures, renderers, lights, cameras, screen, IMGUI): keeps the data, draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    // Mesh arrays are never changed in place (getters and setters copy), so copies made by Instantiate may share them.
    public class Mesh : Object
    {
        Vector3[] positions = new Vector3[0], normalArray = new Vector3[0], tangentArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        int[][] submeshes = { new int[0] };

        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set { positions = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set { submeshes = new[] { (int[])value.Clone() }; RecalculateBounds(); } }
        public int subMeshCount
        {
            get => submeshes.Length;
            set { var next = new int[value][]; for (int i = 0; i < value; i++) next[i] = i < submeshes.Length ? submeshes[i] : new int[0]; submeshes = next; }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normalArray = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is stored; a list for any other channel is dropped, while Unity keeps it
        /// as that channel's UVs.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uvArray = uvs.ToArray(); }
        public void SetTriangles(int[] triangles, int submesh) => SetSubmesh((int[])triangles.Clone(), submesh);
        public void SetTriangles(List<int> triangles, int submesh) => SetSubmesh(triangles.ToArray(), submesh);
        void SetSubmesh(int[] indices, int submesh) { var next = (int[][])submeshes.Clone(); next[submesh] = indices; submeshes = next; RecalculateBounds(); }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }

        // Each triangle adds its area-weighted face normal (Unity's clockwise winding) to its three vertices.
        public void RecalculateNormals()
        {
            var sum = new Vector3[positions.Length];
            foreach (var s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var n = Vector3.Cross(positions[s[i + 1]] - positions[s[i]], positions[s[i + 2]] - positions[s[i]]);
                    sum[s[i]] += n; sum[s[i + 1]] += n; sum[s[i + 2]] += n;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normalArray = sum;
        }

        // The direction in which u grows across each triangle, summed per vertex and made perpendicular to the normal.
        public void RecalculateTangents()
        {
            var sum = new Vector3[positions.Length];
            if (uvArray.Length == positions.Length)
                foreach (var s in submeshes)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], c = s[i + 2];
                        Vector3 e1 = positions[b] - positions[a], e2 = positions[c] - positions[a];
                        Vector2 d1 = uvArray[b] - uvArray[a], d2 = uvArray[c] - uvArray[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (det == 0f) continue;
                        var t = (e1 * d2.y - e2 * d1.y) / det;
                        sum[a] += t; sum[b] += t; sum[c] += t;
                    }
            for (int i = 0; i < sum.Length; i++)
                if (i < normalArray.Length) sum[i] = Vector3.ProjectOnPlane(sum[i], normalArray[i]).normalized;
            tangentArray = sum;
        }

        internal static Mesh CreateCube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            foreach (var normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                var u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, normal);
                var w = Vector3.Cross(normal, u);
                int first = v.Count;
                foreach (var (x, y) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    v.Add(0.5f * (normal + x * u + y * w)); n.Add(normal); uv.Add(new Vector2((x + 1f) * 0.5f, (y + 1f) * 0.5f));
                }
                t.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
            return Build("Cube", v, n, uv, t);
        }

        internal static Mesh CreateSphere()
        {
            const int rings = 8, sides = 16;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= sides; s++)
                {
                    float polar = Mathf.PI * r / rings, around = 2f * Mathf.PI * s / sides;
                    var d = new Vector3(Mathf.Sin(polar) * Mathf.Cos(around), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(around));
                    v.Add(d * 0.5f); n.Add(d); uv.Add(new Vector2((float)s / sides, 1f - (float)r / rings));
                }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < sides; s++)
                {
                    int a = r * (sides + 1) + s, b = a + sides + 1;
                    t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            return Build("Sphere", v, n, uv, t);
        }

        static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            return mesh;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
    }

    public class Shader : Object
    {
        static Shader standard;
        Shader() { }
        static readonly Dictionary<string, int> ids = new();
        static readonly List<string> names = new();

        public static Shader Find(string name)
        {
            // Only "Standard" is known here and any other name gives null; Unity finds any shader
            // included in the build.
            if (name != "Standard") return null;
            if (standard == null) standard = new Shader { name = name };
            return standard;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = names.Count; ids[name] = id; names.Add(name); }
            return id;
        }

        internal static string NameOf(int id) => names[id];
    }

    public class Material : Object
    {
        Dictionary<string, float> floats = new();
        Dictionary<string, int> ints = new();
        Dictionary<string, Color> colors = new();
        Dictionary<string, Texture> textures = new();
        HashSet<string> keywords = new();
        Dictionary<string, string> tags = new();

        Material() { }
        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => colors.TryGetValue("_Color", out var c) ? c : Color.white; set => colors["_Color"] = value; }
        public Texture mainTexture { get => textures.GetValueOrDefault("_MainTex"); set => textures["_MainTex"] = value; }

        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetInt(string name, int value) => ints[name] = value;
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetColor(int nameID, Color value) => colors[Shader.NameOf(nameID)] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;

        protected internal override void OnCopied(Object source)
        {
            floats = new(floats); ints = new(ints); colors = new(colors); textures = new(textures); keywords = new(keywords); tags = new(tags);
        }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> colors = new();
        public Color GetColor(int nameID) => colors.GetValueOrDefault(nameID);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        internal void Fill(Color32 c) => Array.Fill(pixels, c);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture and depthBuffer is ignored; Unity may hand back a pooled
        /// one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { var t = new RenderTexture(); t.Resize(width, height); return t; }
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        internal TextureFormat format;
        internal bool mipChain, linear;

        Texture2D() { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height); format = textureFormat; this.mipChain = mipChain; this.linear = linear;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.Fill(new Color32(255, 255, 255, 255)); }
                return white;
            }
        }

        public bool ignoreMipmapLimit { get; set; }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Does nothing here, as no GPU copy exists; in Unity, pixel changes reach rendering only
        /// after Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies the part of RenderTexture.active that lies inside source (and inside both textures) to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            // With no active render texture this does nothing; Unity reads from the screen
            // instead.
            if (from == null) return;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }
    }

    // Pixel rows are stored bottom row first, as in Unity; image files start at the top row.
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            // Every image comes in as RGBA32 here, so a later EncodeToPNG always writes an alpha
            // channel; Unity loads JPG data as RGB24.
            tex.format = TextureFormat.RGBA32;
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int n = alpha ? 4 : 3;
            var data = new byte[tex.width * tex.height * n];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * n;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b;
                    if (alpha) data[i + 3] = c.a;
                }
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, tex.width, tex.height,
                alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, stream);
            return stream.ToArray();
        }
    }

    public class Renderer : Component
    {
        Dictionary<int, Color> blockColors = new();
        Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { var m = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1]; m[0] = value; materials = m; }
        }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                // A renderer with no mesh, such as a ParticleSystemRenderer, gets an empty box at
                // its position; Unity's ParticleSystemRenderer bounds enclose its live particles.
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : WorldBox(mesh.bounds, localToWorldMatrix);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.colors = new(blockColors);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => blockColors = new(properties.colors);

        protected internal override void OnCopied(Object source) => blockColors = new(blockColors);

        // The world axis-aligned box around the eight corners of a local box.
        internal static Bounds WorldBox(Bounds local, Matrix4x4 toWorld)
        {
            Vector3 min = local.min, max = local.max;
            var box = new Bounds(toWorld.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                box.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return box;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard }
    public enum LightRenderMode { Auto, ForcePixel }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }

        // No scene is drawn: the target only gets the clear colour.
        public void Render() { if (targetTexture != null) targetTexture.Fill(backgroundColor); }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; clearFlags = other.clearFlags;
            cullingMask = other.cullingMask; backgroundColor = other.backgroundColor; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is always 1920 by 1080 here; Unity reports the current window or display
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var camera = Camera.main;
            // Nothing is drawn: the capture is flat, filled with the main camera's background
            // colour or with black when there is no main camera, where Unity captures the rendered
            // frame.
            texture.Fill(camera == null ? Color.black : camera.backgroundColor);
            return texture;
        }
    }

    public enum TextAnchor { MiddleCenter = 4 }

    public class GUIContent
    {
        internal readonly string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; alignment = other.alignment; }

        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }

        // About half an em per character; each line is fontSize tall (13 px when the size is 0, the default font).
        public float CalcHeight(GUIContent content, float width)
        {
            int size = fontSize > 0 ? fontSize : 13;
            int perLine = Math.Max(1, (int)(width / (size * 0.5f)));
            int lines = 0;
            foreach (var line in (content.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * size;
        }
    }

    public class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
