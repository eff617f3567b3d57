// Stand-in for Unity's rendering (UnityEngine, UnityEngine.Rendering): cameras with their projection and
// per-camera callbacks, renderers, materials and property blocks, textures with real pixels (PNG decoding
// included), lights, sprites, command buffers and the IMGUI calls. Nothing is drawn: each object keeps its
// state, a camera's render runs its callbacks and OnWillRenderObject, and GUI.DrawTexture is recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;
        public static Camera current { get; private set; }
        public float fieldOfView { get; set; } = 60;
        internal Rect? rect;
        public Rect pixelRect => rect ?? new Rect(0, 0, Screen.width, Screen.height);
        internal readonly List<(CameraEvent, CommandBuffer)> buffers = new();
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));
        float TanHalf => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var r = pixelRect;
            var d = new Vector3(((pos.x - r.x) / r.width * 2 - 1) * TanHalf * r.width / r.height, ((pos.y - r.y) / r.height * 2 - 1) * TanHalf, 1);
            // The ray starts at the camera's position; Unity's ScreenPointToRay starts it on the
            // near clipping plane.
            return new Ray(transform.position, transform.rotation * d);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(transform.rotation) * (position - transform.position); var r = pixelRect;
            return new Vector3((v.x / (v.z * TanHalf * r.width / r.height) + 1) / 2, (v.y / (v.z * TanHalf) + 1) / 2, v.z);
        }
        internal void Render()
        {
            current = this;
            onPreCull?.Invoke(this);
            foreach (var renderer in FindObjectsOfType<Renderer>())
                if (!renderer.forceRenderingOff) foreach (var b in renderer.gameObject.GetComponents<MonoBehaviour>()) Engine.Send(b, "OnWillRenderObject");
            onPostRender?.Invoke(this);
            current = null;
        }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block = new();
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new MaterialPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.values.Clear(); foreach (var p in block.values) dest.values[p.Key] = p.Value; }
    }
    public class SpriteRenderer : Renderer { public Sprite sprite { get; set; } }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Mesh : Object { }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; }
    }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard }
    public enum LightRenderMode { Auto, ForcePixel }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new();
        internal readonly HashSet<string> keywords = new();
        /// <summary>A material whose shader has these properties.</summary>
        internal Material(string name, params string[] properties) { this.name = name; foreach (var p in properties) values[p] = null; }
        public Material(Material source) { name = source.name; foreach (var p in source.values) values[p.Key] = p.Value; keywords.UnionWith(source.keywords); }
        public bool HasProperty(string name) => values.ContainsKey(name);
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public MaterialPropertyBlock() { }
        internal MaterialPropertyBlock(MaterialPropertyBlock source) => values = new(source.values);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
    }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }
    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip-chain arguments are ignored; Unity's constructor uses them for the
        /// pixel format and mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        /// <summary>Copies from the active render texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this throws, while Unity's ReadPixels then reads from
            // the screen; nothing checks that the rectangle fits either texture.
            var from = RenderTexture.active;
            for (int y = 0; y < source.height; y++)
                for (int x = 0; x < source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>Uploads to the GPU in the engine; the pixels here are already where they are read.</summary>
        public void Apply() { }
    }
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        { var t = new RenderTexture(); t.Resize(width, height); return t; }
        /// <summary>
        /// The texture is destroyed at once; Unity returns temporary textures to a pool for later
        /// GetTemporary calls.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Nearest pixel by integer index, ignoring filterMode, whereas Unity's Blit draws the
            // source through a shader using its filter mode.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }
    public static class ImageConversion
    {
        /// <summary>Decodes an 8-bit RGB or RGBA PNG into the texture, resizing it; false when the bytes are not one.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                if (data.Length < 8 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
                int w = 0, h = 0, depth = 0, kind = 0;
                var packed = new MemoryStream();
                for (int p = 8; p + 8 <= data.Length; p += 12 + BigEndian(data, p))
                {
                    string chunk = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    if (chunk == "IHDR") { w = BigEndian(data, p + 8); h = BigEndian(data, p + 12); depth = data[p + 16]; kind = data[p + 17]; }
                    else if (chunk == "IDAT") packed.Write(data, p + 8, BigEndian(data, p));
                }
                if (depth != 8 || (kind != 2 && kind != 6)) return false;
                int bpp = kind == 6 ? 4 : 3, stride = w * bpp;
                packed.Position = 2;
                var raw = new MemoryStream();
                using (var inflate = new DeflateStream(packed, CompressionMode.Decompress)) inflate.CopyTo(raw);
                byte[] bytes = raw.ToArray(), line = new byte[stride], previous = new byte[stride];
                tex.Resize(w, h);
                for (int y = 0; y < h; y++)
                {
                    int filter = bytes[y * (stride + 1)];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? line[i - bpp] : 0, b = previous[i], c = i >= bpp ? previous[i - bpp] : 0, pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                        int predictor = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                        line[i] = (byte)(bytes[y * (stride + 1) + 1 + i] + predictor);
                    }
                    for (int x = 0; x < w; x++)
                        tex.pixels[(h - 1 - y) * w + x] = new Color(line[x * bpp] / 255f, line[x * bpp + 1] / 255f, line[x * bpp + 2] / 255f, bpp == 4 ? line[x * bpp + 3] / 255f : 1);
                    (line, previous) = (previous, line);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
        static int BigEndian(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect, pivot and pixelsPerUnit are ignored; in Unity they set the sprite's area of the
        /// texture, its origin and its size in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture, name = texture.name };
    }

    public static class GUI
    {
        internal static readonly List<(Rect position, Texture image, Matrix4x4 matrix)> drawn = new();
        public static Matrix4x4 matrix { get; set; }
        public static void DrawTexture(Rect position, Texture image) => drawn.Add((position, image, matrix));
    }
    public static class GUIUtility
    {
        /// <summary>
        /// Only a summed angle and the latest pivot are kept, while Unity multiplies GUI.matrix by
        /// a rotation about the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) => GUI.matrix = new Matrix4x4 { angle = GUI.matrix.angle + angle, pivot = pivotPoint };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CameraEvent { AfterForwardOpaque }
    /// <summary>Keeps the draws it is given, each with the scissor rect in force when it was added.</summary>
    public class CommandBuffer
    {
        internal readonly List<(Rect? scissor, Renderer renderer, Material material)> draws = new();
        Rect? scissor;
        public string name { get; set; }
        public void EnableScissorRect(Rect scissor) => this.scissor = scissor;
        public void DisableScissorRect() => scissor = null;
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => draws.Add((scissor, renderer, material));
    }
}
