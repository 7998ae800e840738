/*
 * For each column of a picture, finds the lowest row whose pixel is at least half opaque, or -1
 * for a see-through column; row 0 is the bottom.
 */
using UnityEngine;

namespace BoplCosmetics;

internal static partial class Cosmetics
{
    internal static float[] BottomEdge(Color32[] pixels, int width, int height)
    {
        var bottom = new float[width];
        for (var x = 0; x < width; x++)
        {
            bottom[x] = -1;
            for (var y = 0; y < height; y++)
                if (pixels[y * width + x].a >= 128) { bottom[x] = y; break; }
        }
        return bottom;
    }
}
