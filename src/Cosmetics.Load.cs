/*
 * Turns PNG bytes into Unity objects. LoadSprite reads a built-in hat picture embedded in the
 * assembly and hands it to SpriteFromPng, which builds a bottom-anchored sprite and the picture's
 * bottom edge; PixelsFromPng yields raw pixels for list colours. Pictures larger than
 * MaxPictureSize either way, undecodable data and exceptions all end in a logged warning and a
 * null result.
 */
using System;
using UnityEngine;

namespace BoplCosmetics;

internal static partial class Cosmetics
{
    /// <summary>
    /// Largest width or height accepted for any picture, in pixels.
    /// </summary>
    const int MaxPictureSize = 1024;

    static Sprite LoadSprite(string file, out float[] bottom)
    {
        bottom = null;
        try
        {
            byte[] data;
            using (var s = typeof(Cosmetics).Assembly.GetManifestResourceStream("BoplCosmetics.Hats." + file))
            {
                if (s == null) { Plugin.Log?.LogWarning("Hat picture missing from the mod: " + file); return null; }
                data = new byte[s.Length];
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full or the stream ends.
                for (var read = 0; read < data.Length;)
                {
                    var n = s.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
            }
            return SpriteFromPng(data, file, out bottom);
        }
        catch (Exception e) { Plugin.Log?.LogWarning("Couldn't load the hat picture " + file + ": " + e.Message); return null; }
    }

    // The RGBA pixels of a PNG (rows bottom up) and its size, or null.
    static Color32[] PixelsFromPng(byte[] bytes, string id, out int width, out int height)
    {
        width = height = 0;
        if (bytes == null) return null;
        Texture2D texture = null;
        try
        {
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2x2 placeholder to the picture's size, so the limit is checked
            // afterwards.
            if (!texture.LoadImage(bytes, false) || texture.width > MaxPictureSize || texture.height > MaxPictureSize)
            { Plugin.Log?.LogWarning("Couldn't use the picture of the colour \"" + id + "\" (not a PNG, or bigger than " + MaxPictureSize + " pixels each way)."); return null; }
            width = texture.width; height = texture.height;
            // The texture only serves to decode, so the finally below destroys it even when pixels
            // are returned; GetPixels32 hands back a separate array.
            return texture.GetPixels32();
        }
        catch (Exception e) { Plugin.Log?.LogWarning("Couldn't load the picture of the colour \"" + id + "\": " + e.Message); return null; }
        finally { if (texture != null) UnityEngine.Object.Destroy(texture); }
    }

    static Sprite SpriteFromPng(byte[] bytes, string file, out float[] bottom)
    {
        bottom = null;
        try
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            texture.name = "BoplCosmetics hat " + file;
            if (!texture.LoadImage(bytes, false) || texture.width > MaxPictureSize || texture.height > MaxPictureSize)
            { Plugin.Log?.LogWarning("Couldn't use the hat picture " + file + " (not a PNG, or bigger than " + MaxPictureSize + " pixels each way)."); UnityEngine.Object.Destroy(texture); return null; }
            // The bottom edge is read before Apply, because Apply(true, true) updates the mipmaps
            // and drops the CPU copy, which leaves the pixels unreadable.
            bottom = BottomEdge(texture.GetPixels32(), texture.width, texture.height);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            texture.Apply(true, true);
            texture.hideFlags = HideFlags.HideAndDontSave;
            // Pivot at the bottom centre and 100 pixels per world unit; HideAndDontSave keeps the
            // texture and sprite out of scene saves and asset unloading.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = "BoplCosmetics hat " + file;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
        catch (Exception e) { Plugin.Log?.LogWarning("Couldn't load the hat picture " + file + ": " + e.Message); return null; }
    }
}
