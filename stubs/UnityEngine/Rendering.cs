// Stand-in for the Unity engine's rendering objects: textures, sprites, materials, renderers,
// lights and the camera. Nothing is drawn; each keeps what was set and reads it back.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public static class SystemInfo
    {
        /// <summary>The example and the tests run as a graphics client.</summary>
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format, mip-chain and linear arguments are ignored in this stub, unlike Unity, where
        /// they decide how the texture is stored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height;
        }
        private Color[] pixels;
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public Color[] GetPixels() => pixels;
        /// <summary>
        /// Apply does nothing here, unlike Unity, which uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the PNG's size from its header; anything that is not a PNG is refused.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            // No pixels are decoded and markNonReadable is ignored, unlike Unity, which fills the
            // texture from the image and also accepts JPG.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            texture.width = Int(data, 16);
            texture.height = Int(data, 20);
            return true;
        }
        private static int Int(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixelsPerUnit are dropped in this stub, unlike Unity, which builds
        /// the sprite's geometry from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit);
    }

    public sealed class Material : Object
    {
        private readonly HashSet<string> properties;
        private readonly Dictionary<string, Color> colors = new();
        public Texture mainTexture { get; set; }

        /// <summary>A material whose shader has the given properties, each starting at the given colour.</summary>
        public Material(string name, Color color, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            foreach (var p in properties) colors[p] = color;
        }
        public Material(Material source)
        {
            name = source.name; mainTexture = source.mainTexture;
            properties = new HashSet<string>(source.properties);
            colors = new Dictionary<string, Color>(source.colors);
        }
        public bool HasProperty(string property) => properties.Contains(property);
        public Color GetColor(string property) => colors.TryGetValue(property, out var c) ? c : default;
        public void SetColor(string property, Color color) { if (HasProperty(property)) colors[property] = color; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new();
        public void SetColor(string property, Color color) => colors[property] = color;
        public Color GetColor(string property) => colors.TryGetValue(property, out var c) ? c : default;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private Dictionary<string, Color> block = new();
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.colors = new Dictionary<string, Color>(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<string, Color>(properties.colors);
        internal override void OnCloned() { materials = (Material[])materials.Clone(); block = new Dictionary<string, Color>(block); }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Always null in this stub, unlike Unity, which returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => null;
    }
}
