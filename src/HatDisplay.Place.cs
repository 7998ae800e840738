/*
 * Geometry shared by the match hats and the menu hats. Place turns a hat kind's width, shift and
 * sink fractions into a size and a bottom-middle point, starting from the head's middle and top.
 * Sunk checks that point against the body's column tops to tell how deep the hat's actual bottom
 * edge sits in the head. TooSmall rejects eyeless body frames too narrow to wear a hat.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoplCosmetics
{
    internal static partial class HatDisplay
    {
        /* How far the hat's bottom edge sits below the head's top, the median over the hat's
           columns that land on the body; null when too few of them do. */
        internal static float? Sunk(float[] hatBottom, int hatPixelsWide, int hatPixelsHigh,
            Vector2 bottomMiddle, float width, float height, float turn, bool flipX, int[] tops, Vector2 topsOffset, Vector2 pivot, float ppu)
        {
            if (hatBottom == null || tops == null || hatPixelsWide <= 0 || hatPixelsHigh <= 0 || ppu <= 0f) return null;

            float a = turn * Mathf.Deg2Rad;
            float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            var heights = new List<float>();
            // Takes at most about 48 samples; a hat 200 pixels wide is sampled every 4th column.
            int step = Math.Max(1, hatPixelsWide / 48);
            for (int column = 0; column < hatPixelsWide && column < hatBottom.Length; column += step)
            {
                if (hatBottom[column] < 0f) continue;
                float local = ((column + 0.5f) / hatPixelsWide - 0.5f) * width;
                if (flipX) local = -local;
                // hatBottom holds each column's height, in hat pixels, above the sprite's bottom.
                // Scaled by height / hatPixelsHigh, it becomes an offset in the same units as
                // width.
                float m = hatBottom[column] / hatPixelsHigh * height;
                // Rotated by turn about bottomMiddle, mirrored back for a flipped body, then
                // converted to sprite pixels, the same space as Tops plus its offset.
                float wx = bottomMiddle.x + local * cos - m * sin;
                float wy = bottomMiddle.y + local * sin + m * cos;
                float px = (flipX ? -wx : wx) * ppu + pivot.x;
                float py = wy * ppu + pivot.y;
                int x = (int)Math.Floor(px - topsOffset.x);
                if (x < 0 || x >= tops.Length || tops[x] < 0) continue; // nothing of the body stands over this column on this frame
                // Adding 1 makes this the pixel's top edge. The result is positive where the head
                // rises above the hat's bottom.
                float headTop = tops[x] + 1 + topsOffset.y;
                heights.Add((headTop - py) / ppu);
            }
            // Fewer than 6 columns over the body gives no answer. Otherwise it returns the median
            // (the upper middle for an even count), so a few stray columns don't sway it.
            if (heights.Count < 6) return null;
            heights.Sort();
            return heights[heights.Count / 2];
        }

        private static void Place(Cosmetics.Hat hat, float x, float top, float bodyWidth, float facing,
            out Vector2 bottomMiddle, out float width, out float height)
        {
            // For example, Width 0.8 on a 0.5 body gives 0.4. A 64 by 32 sprite then gives a
            // height of 0.2, and a Sink of 0.1 lowers the bottom by 0.02.
            width = hat.Width * bodyWidth;
            var rect = hat.Sprite.rect;
            height = width * rect.height / rect.width;
            bottomMiddle = new Vector2(x + facing * hat.Shift * width, top - hat.Sink * height);
        }

        /* A hat that fits the actual eyes is never too small to wear, however small its frame is in
           terms of the body's width. */
        private static bool TooSmall(Shape shape, float bodyWidth, float scale)
        {
            // For example, without eyes, a frame 0.25 wide against a body width of 0.5 is under
            // 0.3 and counts as too small.
            return !shape.Eyes && bodyWidth > 0f && (shape.Right - shape.Left) * scale < 0.6f * bodyWidth;
        }
    }
}
