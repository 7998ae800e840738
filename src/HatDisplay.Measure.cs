/*
 * Turns a body sprite into a Shape: where the head's middle and top are, how wide the body is,
 * and, where found, where the eyes are and how they lean. TryShape caches one result per sprite
 * key, failures included. It tries MeasurePixels first: that reads the pixels, has FindHead keep
 * the largest opaque region as the body and find eye whites inside it using Fill, then shifts the
 * result onto the sprite's full rectangle. MeasureMesh is the fallback; it gives only the extent
 * and a top taken from the sprite's triangles, with no eyes and no column tops.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplCosmetics
{
    internal static partial class HatDisplay
    {
        /// <summary>
        /// Keyed by SpritePixels.KeyOf. A stored null records a sprite that couldn't be measured,
        /// so it isn't measured again.
        /// </summary>
        private static readonly Dictionary<string, Shape?> shapes = new Dictionary<string, Shape?>();
        /// <summary>
        /// Ensures the warning below is logged only once, however many sprites fail.
        /// </summary>
        private static bool warnedShape;

        /* The body's head, measured once per sprite: from its pixels where they can be read,
           otherwise from the sprite's mesh. */
        internal static bool TryShape(Sprite sprite, out Shape shape)
        {
            shape = default;
            if (sprite == null) return false;

            var key = SpritePixels.KeyOf(sprite);
            if (!shapes.TryGetValue(key, out var result))
            {
                // Pixels first; the mesh is used only when the pixels can't be read or no body was
                // found in them.
                result = MeasurePixels(sprite) ?? MeasureMesh(sprite);
                shapes[key] = result;
                if (result == null && !warnedShape)
                {
                    warnedShape = true;
                    Plugin.Log?.LogWarning("Couldn't find the slime in its picture " + sprite.name + "; hats skip that frame.");
                }
            }
            if (!result.HasValue) return false;
            shape = result.Value;
            return true;
        }

        private static Shape? MeasurePixels(Sprite sprite)
        {
            Color32[] pixels;
            int width, height;
            if (!SpritePixels.TryReadKept(sprite, out pixels, out width, out height)) return null;

            Preload.Remember(SpritePixels.Kept(sprite), null);

            var shape = FindHead(pixels, width, height);
            if (shape == null) return null;

            /* A picture that grows or moves on the loaded sheet keeps its place in everything here. */
            var offset = sprite.textureRectOffset;
            var result = shape.Value;
            result.TopsOffset = offset;
            result.Left += offset.x;
            result.Right += offset.x;
            result.X += offset.x;
            result.Top += offset.y;
            result.BackEye += offset;
            result.FrontEye += offset;
            return result;
        }

        /* Within a body: its whole head, how far it reaches each way, and where the eyes are and
           how they lie. */
        internal static Shape? FindHead(Color32[] pixels, int width, int height)
        {
            // Pixels run row by row from the bottom, at index y * width + x. body labels each
            // 4-connected opaque region (alpha 128 or more) as 1, 2 and so on, and the largest
            // becomes the body. stack serves only as Fill's working stack.
            int pixelCount = width * height;
            int[] body = new int[pixelCount];
            int[] stack = new int[pixelCount];
            int bodyId = 0, bodySize = 0, regions = 0;
            for (int p = 0; p < pixelCount; p++)
            {
                if (body[p] != 0 || pixels[p].a < 128) continue;
                regions++;
                int size = Fill(p, regions, body, stack, width, height, (j) => pixels[j].a >= 128);
                if (size > bodySize) { bodySize = size; bodyId = regions; }
            }
            // No opaque pixel at all.
            if (bodyId == 0) return null;

            /* The body's highest pixel in every column, and the columns it spans. */
            int[] tops = new int[width];
            int left = -1, right = -1;
            for (int x = 0; x < width; x++)
            {
                tops[x] = -1;
                for (int y = height - 1; y >= 0; y--)
                    if (body[y * width + x] == bodyId) { tops[x] = y; break; }
                if (tops[x] < 0) continue;
                if (left < 0) left = x;
                // Right is one past the last column, so Right - Left is the width in pixels.
                right = x + 1;
            }

            /* The eyes: patches of white inside the body. */
            int[] parts = new int[pixelCount];
            var eyeSizes = new List<int>();
            for (int p = 0; p < pixelCount; p++)
            {
                // Eye patches are labelled 1, 2 and so on in parts, and eyeSizes holds each patch's
                // size at index label - 1. Only white pixels of the body region count.
                if (parts[p] != 0 || body[p] != bodyId || !IsEyeWhite(pixels[p])) continue;
                eyeSizes.Add(Fill(p, eyeSizes.Count + 1, parts, stack, width, height,
                    (j) => body[j] == bodyId && IsEyeWhite(pixels[j])));
            }
            var boxes = new int[eyeSizes.Count * 4];
            var sumX = new float[eyeSizes.Count];
            var sumY = new float[eyeSizes.Count];
            for (int part = 0; part < eyeSizes.Count; part++)
            {
                // Boxes start inverted (minimum at width or height, maximum at -1), so the first
                // pixel of a patch sets them.
                boxes[part * 4] = width; boxes[part * 4 + 1] = -1;
                boxes[part * 4 + 2] = height; boxes[part * 4 + 3] = -1;
            }
            for (int p = 0; p < pixelCount; p++)
            {
                if (parts[p] <= 0) continue;
                int at = (parts[p] - 1) * 4;
                int px = p % width, py = p / width;
                boxes[at] = System.Math.Min(boxes[at], px); boxes[at + 1] = System.Math.Max(boxes[at + 1], px);
                boxes[at + 2] = System.Math.Min(boxes[at + 2], py); boxes[at + 3] = System.Math.Max(boxes[at + 3], py);
                // The coordinate sums give each patch's centroid later.
                sumX[parts[p] - 1] += px; sumY[parts[p] - 1] += py;
            }
            // A RectInt built from inclusive minimum and maximum: a patch from x 10 to 14 is 5
            // wide, and its xMax is 15.
            var rects = new List<RectInt>();
            for (int part = 0; part < eyeSizes.Count; part++)
                rects.Add(new RectInt(boxes[part * 4], boxes[part * 4 + 2],
                    boxes[part * 4 + 1] - boxes[part * 4] + 1, boxes[part * 4 + 3] - boxes[part * 4 + 2] + 1));

            // Sizes are compared against the biggest patch, so tiny specks of white don't count as
            // eyes.
            int biggestFound = 0;
            foreach (var s in eyeSizes) biggestFound = System.Math.Max(biggestFound, s);
            int first = -1, last = -1;
            {
                for (int part = 0; part < rects.Count; part++)
                {
                    var rect = rects[part];
                    float shape = (float)rect.width / rect.height;

                    /* The two biggest patches that are big enough, filled enough and roughly
                       eye-shaped. */
                    if (eyeSizes[part] >= 0.12f * biggestFound && eyeSizes[part] >= 0.004f * bodySize
                        && (float)eyeSizes[part] / (rect.width * rect.height) >= 0.3f
                        && shape >= 0.15f && shape <= 3f)
                    {
                        // Keeps the two largest patches that pass: first is the biggest, last the
                        // second. If sizes 40, 30 and 10 pass, those are 40 and 30.
                        if (first < 0 || eyeSizes[part] > eyeSizes[first]) { last = first; first = part; }
                        else if (last < 0 || eyeSizes[part] > eyeSizes[last]) last = part;
                    }
                }

                int eyesLeft = int.MaxValue, eyesRight = int.MinValue, bottom = int.MaxValue, top = int.MinValue;
                // Union box of the two chosen eyes, with xMax and yMax one past their last pixels.
                // It stays untouched when fewer than two patches passed, which makes span false.
                if (last >= 0) foreach (var i in new[] { first, last }) { var r = rects[i]; eyesLeft = System.Math.Min(eyesLeft, r.xMin); eyesRight = System.Math.Max(eyesRight, r.xMax); bottom = System.Math.Min(bottom, r.yMin); top = System.Math.Max(top, r.yMax); }
                var span = eyesRight > eyesLeft;

                /* The head's middle is between the two eyes when both show, otherwise the middle of
                   the whole body; its top is the highest column near that middle. */
                float middle = span
                    ? (eyesLeft + eyesRight) / 2f
                    : (left + right) / 2f;
                // Half-width of the window searched for the top: 15% of the eye span, or 12% of
                // the body width, and at least 1 pixel. Eyes 40 pixels across give 6, so columns
                // mid - 6 to mid + 6 are searched.
                int halfWindow = System.Math.Max(1, Mathf.RoundToInt((span ? eyesRight - eyesLeft : right - left) * (span ? 0.15f : 0.12f)));
                int mid = Mathf.RoundToInt(middle);
                int refTop = -1;
                for (int x = System.Math.Max(0, mid - halfWindow); x <= System.Math.Min(width - 1, mid + halfWindow); x++)
                    refTop = System.Math.Max(refTop, tops[x]);
                // One above the highest pixel, which is its top edge. With eyes, it is kept
                // between the eyes' top and a quarter of their height above that: eyes with yMin
                // 50 and yMax 60 keep it within 60 to 62.5.
                float start = refTop + 1;
                if (span) start = Mathf.Clamp(start, top, top + 0.25f * (top - bottom));

                /* Each eye's centre and the angle from the back eye to the front one; whites that
                   are about as wide as high make round eyes. */
                float angle = 0f; bool round = false; Vector2 backEye = default, frontEye = default;
                if (span)
                {
                    // The eye whose centroid lies further left is the back eye; the other is the
                    // front eye.
                    int back = sumX[first] / eyeSizes[first] <= sumX[last] / eyeSizes[last] ? first : last;
                    int front = back == first ? last : first;
                    // Adding 0.5 puts the centroids on pixel centres rather than corners.
                    backEye = new Vector2(sumX[back] / eyeSizes[back] + 0.5f, sumY[back] / eyeSizes[back] + 0.5f);
                    frontEye = new Vector2(sumX[front] / eyeSizes[front] + 0.5f, sumY[front] / eyeSizes[front] + 0.5f);
                    // In degrees: 0 when the eyes are level, positive when the front eye is
                    // higher.
                    angle = Mathf.Atan2(
                        (sumY[front] / eyeSizes[front] - sumY[back] / eyeSizes[back]),
                        (sumX[front] / eyeSizes[front] - sumX[back] / eyeSizes[back])) * Mathf.Rad2Deg;
                    round = true;
                    foreach (var i in new[] { first, last })
                    {
                        var whites = (float)rects[i].width / rects[i].height;
                        // Round only if both whites' boxes are between 0.55 and 1.8 times as wide
                        // as they are high.
                        round &= whites >= 0.55f && whites <= 1.8f;
                    }
                }
                return new Shape
                {
                    Left = left, Right = right, X = middle, Top = start,
                    Eyes = span, EyeSpan = span ? eyesRight - eyesLeft : 0f,
                    Tops = tops,
                    EyeTilt = angle, RoundEyes = round,
                    BackEye = backEye, FrontEye = frontEye,
                };
            }
        }

        /* Bright on every channel: white. */
        private static bool IsEyeWhite(Color32 pixel)
        {
            return pixel.a >= 128 && pixel.r >= 200 && pixel.g >= 200 && pixel.b >= 200;
        }

        /* Labels the region around start that inside accepts and nothing has labelled yet, and
           returns its size. */
        private static int Fill(int start, int id, int[] labels, int[] stack, int width, int height, System.Func<int, bool> inside)
        {
            // Uses no recursion. A pixel is labelled when pushed, so none is pushed twice and the
            // stack needs at most width * height entries. Neighbours are 4-connected, and start
            // must be unlabelled.
            int size = 0, top = 0;
            stack[top++] = start;
            labels[start] = id;
            while (top > 0)
            {
                int p = stack[--top], x = p % width, y = p / width;
                size++;
                if (x > 0 && labels[p - 1] == 0 && inside(p - 1)) { labels[p - 1] = id; stack[top++] = p - 1; }
                if (x < width - 1 && labels[p + 1] == 0 && inside(p + 1)) { labels[p + 1] = id; stack[top++] = p + 1; }
                if (y > 0 && labels[p - width] == 0 && inside(p - width)) { labels[p - width] = id; stack[top++] = p - width; }
                if (y < height - 1 && labels[p + width] == 0 && inside(p + width)) { labels[p + width] = id; stack[top++] = p + width; }
            }
            return size;
        }

        /* For pictures whose pixels can't be read: the sprite mesh's extent, and as the top the
           highest edge crossing the middle or a little to either side of it. */
        private static Shape? MeasureMesh(Sprite sprite)
        {
            // Vertices are in units from the pivot. Multiplying by pixels per unit and adding the
            // pivot puts them in the same sprite pixels as the pixel measurement.
            var vertices = sprite.vertices;
            var triangles = sprite.triangles;
            if (vertices == null || vertices.Length < 3) return null;

            float ppu = sprite.pixelsPerUnit;
            Vector2 pivot = sprite.pivot;
            var points = new Vector2[vertices.Length];
            float left = float.MaxValue, right = float.MinValue, highest = float.MinValue;
            for (int v = 0; v < vertices.Length; v++)
            {
                points[v] = vertices[v] * ppu + pivot;
                left = Mathf.Min(left, points[v].x);
                right = Mathf.Max(right, points[v].x);
                highest = Mathf.Max(highest, points[v].y);
            }
            float middle = (left + right) / 2f;
            // The top is sampled at the middle and at 12% of the width to either side, wherever
            // triangle edges cross those lines. Vertical edges are skipped.
            float reach = (right - left) * 0.12f;
            float top = float.MinValue;
            if (triangles != null)
            {
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        var from = points[triangles[t + k]];
                        var to = points[triangles[t + (k + 1) % 3]];
                        foreach (float at in new[] { middle - reach, middle, middle + reach })
                        {
                            // The edge's height at that x, found by linear interpolation between
                            // its ends.
                            if (Mathf.Abs(to.x - from.x) > 0.001f && at >= Mathf.Min(from.x, to.x) && at <= Mathf.Max(from.x, to.x))
                                top = Mathf.Max(top, Mathf.Lerp(from.y, to.y, (at - from.x) / (to.x - from.x)));
                        }
                    }
                }
            }
            // No edge crossed the sample lines, so the highest vertex is used.
            if (top == float.MinValue) top = highest;
            // Has no eyes and no Tops, so for these frames Sunk returns null and the eye-based
            // width and tilt are not used.
            return new Shape { Left = left, Right = right, X = middle, Top = top, Eyes = false };
        }
    }
}
