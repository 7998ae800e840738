/*
 * Builds a per-cell mask of which pixels of an RGBA image belong to a green arrow and which belong
 * to the rest of what is painted. Find labels the 4-connected runs of strong green and ranks them
 * by size. Unless the two largest runs are close in size, it keeps the largest out of the arrow
 * and picks arrow runs by three tests: whether they lie in a column around the second-largest run,
 * whether they sit within a short non-green gap of the arrow, and whether they touch the
 * transparent border. Spread then carries each run's verdict out over the painted cells around it.
 * Every pass walks cells through Neighbours with one reused four-slot buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoplCosmetics;

/// <summary>
/// The arrows on the lobby counters come already drawn, so the arrow has to be picked back out of the number behind it.
/// The arrow is the green, and the number is what is painted around it.
/// </summary>
static class LoadedArrow
{
    /// <summary>
    /// Largest number of non-green cells a gap may span and still join a run to the arrow, and the
    /// depth cut-off in the border pass; Gap + 1, one past it, stands for out of reach.
    /// </summary>
    const int Gap = 6;

    internal static bool[] Find(Color32[] pixels, int width, int height)
    {
        int n = width * height;
        // Pixels are read row by row, cell index y * width + x, so the array must hold at least
        // width * height of them.
        if (pixels == null || pixels.Length < n || n == 0) return null;

        var near = new int[4];
        // Run id per cell, -1 for cells in no green run yet.
        var label = new int[n];
        for (int i = 0; i < n; i++) label[i] = -1;

        // Every run of green, and the box it keeps to.
        var sizes = new List<int>();
        var boxes = new List<RectInt>();
        var stack = new Stack<int>();
        for (int i = 0; i < n; i++)
        {
            // Each unlabelled green cell starts a new run, whose id is the count of runs found so
            // far.
            if (label[i] >= 0 || !IsGreen(pixels[i])) continue;
            int id = sizes.Count, size = 0;
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            label[i] = id;
            stack.Push(i);
            while (stack.Count > 0)
            {
                int p = stack.Pop();
                size++;
                int px = p % width, py = p / width;
                x0 = Math.Min(x0, px); x1 = Math.Max(x1, px);
                y0 = Math.Min(y0, py); y1 = Math.Max(y1, py);
                int k = Neighbours(p, width, height, near);
                for (int j = 0; j < k; j++)
                {
                    int q = near[j];
                    if (label[q] < 0 && IsGreen(pixels[q]))
                    {
                        label[q] = id;
                        stack.Push(q);
                    }
                }
            }
            sizes.Add(size);
            // The width is x1 - x0, so xMax is the last column x1 itself, not one past it; the
            // same holds for y.
            boxes.Add(new RectInt(x0, y0, x1 - x0, y1 - y0));
        }
        // With fewer than two runs there is nothing to set arrow against number, so there is no
        // mask.
        if (sizes.Count < 2) return null;

        var order = new List<int>();
        for (int i = 0; i < sizes.Count; i++) order.Add(i);
        // Run ids sorted largest first; equal sizes fall in any order.
        order.Sort((a, b) => sizes[b].CompareTo(sizes[a]));
        int big = order[0], second = order[1];

        var arrow = new bool[sizes.Count];
        // A second run under a thirtieth of the largest, such as 3 cells against 100, gives null.
        if (sizes[second] * 30 < sizes[big]) return null;
        // Two runs of about the same size are both taken as arrow.
        if (sizes[second] * 4 > sizes[big])
        {
            // More than a quarter, such as 30 against 100, marks every run, the largest included.
            for (int i = 0; i < arrow.Length; i++) arrow[i] = true;
            return Spread(pixels, label, arrow, width, height);
        }

        // The column they mirror round, and how far either may reach.
        float axis = Centre(boxes[second]);
        // reach is the second run's widest distance from the axis, so axis 20 and a box from 12
        // to 26 gives 8.
        float reach = Math.Max(axis - boxes[second].xMin, boxes[second].xMax - axis);
        var others = new List<int>();
        // Walks runs from the second down and stops at the first under a thirtieth of the largest.
        for (int r = 1; r < order.Count; r++)
        {
            int i = order[r];
            if (sizes[i] * 30 < sizes[big]) break;
            others.Add(i);
        }
        // The two-cell margin also lets border-touching runs just outside these boxes pass the
        // column test further down.
        reach += 2;
        foreach (int i in others) arrow[i] = InColumn(boxes[i], axis, reach);

        // Runs reached from the arrow within a few cells of gap join the arrow.
        var distance = new int[n];
        // Cells are taken from the front, with arrow cells added at the front at distance 0 and
        // gap cells at the back at distance + 1, so cells at smaller distance are expanded before
        // larger ones.
        var nearer = new LinkedList<int>();
        for (int i = 0; i < n; i++)
        {
            distance[i] = Gap + 1;
            if (label[i] >= 0 && arrow[label[i]]) { distance[i] = 0; nearer.AddLast(i); }
        }
        while (nearer.Count > 0)
        {
            int cell = nearer.First.Value;
            nearer.RemoveFirst();
            int k = Neighbours(cell, width, height, near);
            for (int j = 0; j < k; j++)
            {
                int q = near[j];
                int run = label[q];
                // The largest run is never crossed into or joined here.
                if (run == big) continue;
                if (run >= 0)
                {
                    // A touched run joins the arrow whole, and entering its cell at distance 0
                    // lets the spread go on through it.
                    arrow[run] = true;
                    if (distance[q] > 0) { distance[q] = 0; nearer.AddFirst(q); }
                }
                else if (distance[cell] + 1 < distance[q] && distance[cell] + 1 <= Gap)
                {
                    // A gap cell at distance 6 still expands, so a run six non-green cells away
                    // joins: the gap cells take 1 to 6, and the run's cell is reached from the
                    // sixth.
                    distance[q] = distance[cell] + 1;
                    nearer.AddLast(q);
                }
            }
        }

        // How far each cell lies from the transparent border of the image.
        var depth = new int[n];
        var beyond = new Queue<int>();
        for (int i = 0; i < n; i++)
        {
            depth[i] = Gap + 1;
            int x = i % width, y = i / width;
            // Seeds are non-green cells on the image's edge with alpha under 40.
            if ((x == 0 || y == 0 || x == width - 1 || y == height - 1) && label[i] < 0 && pixels[i].a < 40)
            {
                depth[i] = 0;
                beyond.Enqueue(i);
            }
        }
        while (beyond.Count > 0)
        {
            int cell = beyond.Dequeue();
            int k = Neighbours(cell, width, height, near);
            for (int j = 0; j < k; j++)
            {
                int q = near[j];
                if (label[q] >= 0) continue;
                // Depth stays 0 across transparent cells joined to the border, then grows by one
                // for each step after that; green cells are never entered.
                int d = depth[cell] == 0 && pixels[q].a < 40 ? 0 : depth[cell] + 1;
                // A cell may be lowered and queued again, but never beyond Gap.
                if (d < depth[q] && d <= Gap) { depth[q] = d; beyond.Enqueue(q); }
            }
        }

        // Runs that touch that border region and sit in the arrow's column are arrow too.
        var joins = new bool[sizes.Count];
        for (int i = 0; i < n; i++)
        {
            int run = label[i];
            // Each remaining run other than the largest is checked until one of its cells shows
            // contact.
            if (run < 0 || run == big || arrow[run] || joins[run]) continue;
            int k = Neighbours(i, width, height, near);
            for (int j = 0; j < k; j++)
            {
                int q = near[j];
                // Contact means a non-green neighbour within Gap of the transparent border region.
                if (label[q] < 0 && depth[q] <= Gap) { joins[run] = true; break; }
            }
        }
        // A touching run must also fit inside the column band to join.
        for (int i = 0; i < sizes.Count; i++)
            if (joins[i] && InColumn(boxes[i], axis, reach)) arrow[i] = true;

        // On this path the largest run is kept out of the arrow.
        arrow[big] = false;
        return Spread(pixels, label, arrow, width, height);
    }

    /// <summary>
    /// Grows every run over the painted cells around it, and marks each cell by whether
    /// the run that reached it first is part of the arrow.
    /// </summary>
    static bool[] Spread(Color32[] pixels, int[] labels, bool[] arrow, int width, int height)
    {
        // Fills breadth-first from every green cell at once, so a painted cell takes the run that
        // reaches it in the fewest steps.
        int n = width * height;
        var near = new int[4];
        // Copied, so the labels passed in stay as they were.
        var label = (int[])labels.Clone();
        var queue = new Queue<int>();
        for (int i = 0; i < n; i++) if (label[i] >= 0) queue.Enqueue(i);
        var result = new bool[n];
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            result[i] = arrow[label[i]];
            int k = Neighbours(i, width, height, near);
            for (int j = 0; j < k; j++)
            {
                int q = near[j];
                // Only painted cells are claimed; every other cell, and every cell no run reaches,
                // stays false.
                if (label[q] >= 0 || !IsPainted(pixels[q])) continue;
                label[q] = label[i];
                queue.Enqueue(q);
            }
        }
        return result;
    }

    /// <summary>
    /// For example (40, 220, 60, 255) is green: alpha is over 200, and 220 - 60 = 160 is over 100.
    /// </summary>
    static bool IsGreen(Color32 p) => p.a > 200 && p.g - Math.Max(p.r, p.b) > 100;

    static bool IsPainted(Color32 p) => p.a > 0 && p.g > Math.Min(p.r, p.b);

    /// <summary>
    /// Midpoint of the first and last columns: 10 and 20 give 15.
    /// </summary>
    static float Centre(RectInt box) => (box.xMin + box.xMax) / 2f;

    static bool InColumn(RectInt box, float axis, float reach)
        => box.xMin >= axis - reach && box.xMax <= axis + reach;

    /// <summary>
    /// Fills near with whichever left, right, up and down cells exist and returns their count, four
    /// inside the image and fewer at an edge; the buffer must hold four.
    /// </summary>
    static int Neighbours(int i, int width, int height, int[] near)
    {
        int x = i % width, y = i / width, k = 0;
        if (x > 0) near[k++] = i - 1;
        if (x < width - 1) near[k++] = i + 1;
        if (y > 0) near[k++] = i - width;
        if (y < height - 1) near[k++] = i + width;
        return k;
    }
}
