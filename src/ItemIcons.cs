/*
 * Loads one salt's embedded icon, named by its prefab, into a texture and a full-rect sprite. A
 * missing resource returns false without a warning. A resource with the wrong size, signature or
 * dimensions, or one that fails to decode, throws inside the try. Any partial objects are then
 * destroyed, a warning is logged and false is returned.
 */
using System;
using System.IO;
using UnityEngine;

namespace FireSalts;

// Bundled per-salt inventory artwork, loaded from 256x256 PNG resources.
internal static class ItemIcons
{
    internal const int Size = 256;

    internal static bool TryLoad(Salt salt, out Texture2D texture, out Sprite sprite)
    {
        texture = null; sprite = null;
        string resource = "FireSalts.ItemIcons." + salt.Prefab + ".png";
        using (var stream = typeof(ItemIcons).Assembly.GetManifestResourceStream(resource))
        {
            if (stream == null) return false;
            try
            {
                // Under 24 bytes, the header reads at offsets 16 to 23 would overrun; anything
                // above 512 KiB is rejected.
                if (stream.Length < 24 || stream.Length > 512 * 1024) throw new InvalidDataException("Unexpected PNG size");
                byte[] data; using (var memory = new MemoryStream()) { stream.CopyTo(memory); data = memory.ToArray(); }
                byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
                for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) throw new InvalidDataException("Not a PNG");
                // Width and height are read big-endian at offsets 16 and 20, inside the header
                // chunk.
                if (ReadInt(data, 16) != Size || ReadInt(data, 20) != Size) throw new InvalidDataException("Item PNG must be 256x256");
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = salt.Prefab + "_InventoryIcon", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                // The 2x2 texture is resized to the decoded image; the true argument makes it
                // non-readable after upload.
                if (!texture.LoadImage(data, true)) throw new InvalidDataException("PNG decode failed");
                // Pixels per unit equals Size, so the sprite is one unit wide.
                sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f), Size, 0U, SpriteMeshType.FullRect);
                sprite.name = salt.Prefab + "_InventorySprite"; return true;
            }
            catch (Exception exception)
            {
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
                if (texture != null) UnityEngine.Object.Destroy(texture);
                sprite = null; texture = null;
                Plugin.Warn("Could not load item artwork for " + salt.Prefab + "; using placeholder: " + exception.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Big-endian read: bytes 0, 0, 1, 0 give 256.
    /// </summary>
    private static int ReadInt(byte[] data, int at) { return data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]; }
}
