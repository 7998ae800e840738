/*
 * A CPU copy of a sprite's own rectangle of pixels, row by row from the bottom, keyed by a string
 * that stays the same across runs (picture name, texture name and rect). Kept pictures are held in
 * a registry that the painters and the head measure share; the picture cache (Preload) fills it
 * from disk with Register, so a picture read in an earlier game is known before its sprite shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BoplCosmetics
{
    internal static class SpritePixels
    {
        /// <summary>A sprite's pixels with what it takes to lay a copy over it.</summary>
        internal sealed class Picture
        {
            public string Key, Name;
            /// <summary>The sprite's texture rect, Width × Height, bottom row first.</summary>
            public Color32[] Pixels;
            public int Width, Height;
            /// <summary>The sprite's full rect on its texture.</summary>
            public Rect Rect;
            /// <summary>Where the pixels lie inside the full rect.</summary>
            public Vector2 Offset;
            /// <summary>The pivot in pixels from the full rect's bottom left.</summary>
            public Vector2 Pivot;
            public float PixelsPerUnit;
        }

        private static readonly Dictionary<string, Picture> known = new Dictionary<string, Picture>();

        /// <summary>For example "body3|Slimes|128,0,64x64".</summary>
        internal static string KeyOf(Sprite sprite)
        {
            Rect r = sprite.rect;
            string texture = sprite.texture != null ? sprite.texture.name : "";
            return sprite.name + "|" + texture + "|" + string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}x{3}",
                Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height));
        }

        /// <summary>Reads the sprite's texture rect off its texture; false when it can't be read.</summary>
        internal static bool TryRead(Sprite sprite, out Color32[] pixels, out int width, out int height)
        {
            pixels = null; width = height = 0;
            Texture2D texture = sprite != null ? sprite.texture : null;
            if (texture == null) return false;
            Rect region = sprite.textureRect;
            int x0 = Mathf.RoundToInt(region.x), y0 = Mathf.RoundToInt(region.y);
            width = Mathf.RoundToInt(region.width); height = Mathf.RoundToInt(region.height);
            if (width <= 0 || height <= 0 || x0 < 0 || y0 < 0 || x0 + width > texture.width || y0 + height > texture.height) return false;
            Color32[] all;
            try { all = texture.GetPixels32(); }
            catch (Exception) { return false; }
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++) Array.Copy(all, (y0 + y) * texture.width + x0, pixels, y * width, width);
            return true;
        }

        internal static bool IsKnown(string key) { lock (known) return known.ContainsKey(key); }
        internal static Picture KnownPicture(string key) { lock (known) return known.TryGetValue(key, out Picture p) ? p : null; }
        internal static bool IsKept(Sprite sprite) => sprite != null && IsKnown(KeyOf(sprite));
        internal static void Register(Picture pic) { if (pic != null) lock (known) known[pic.Key] = pic; }

        /// <summary>The sprite's kept picture, read and kept on first use; null when it can't be read.</summary>
        internal static Picture Kept(Sprite sprite)
        {
            if (sprite == null) return null;
            string key = KeyOf(sprite);
            Picture pic = KnownPicture(key);
            if (pic != null || !TryRead(sprite, out Color32[] pixels, out int width, out int height)) return pic;
            pic = new Picture
            {
                Key = key, Name = sprite.name, Pixels = pixels, Width = width, Height = height, Rect = sprite.rect,
                Offset = sprite.textureRectOffset, Pivot = sprite.pivot, PixelsPerUnit = sprite.pixelsPerUnit
            };
            Register(pic);
            return pic;
        }

        internal static bool TryReadKept(Sprite sprite, out Color32[] pixels, out int width, out int height)
        {
            Picture pic = Kept(sprite);
            pixels = pic?.Pixels; width = pic?.Width ?? 0; height = pic?.Height ?? 0;
            return pic != null;
        }
    }
}
