/*
 * Tiles the unit square into faded regions where windows cover it and unfaded gaps elsewhere.
 * Windows are clamped to 0..1 and empty ones dropped; every top and bottom edge cuts a horizontal
 * band, and within each band overlapping windows merge left to right.
 */
using System;
using System.Collections.Generic;
namespace StarPointer;
internal static class TerrainRegions
{
    internal readonly struct Region
    {
        internal readonly float Left, Top, Right, Bottom;
        internal readonly bool Faded;
        internal Region(float left, float top, float right, float bottom, bool faded = true)
        { Left = left; Top = top; Right = right; Bottom = bottom; Faded = faded; }
    }
    internal static List<Region> Partition(IReadOnlyList<Region> windows)
    {
        List<Region> clamped = new();
        SortedSet<float> edges = new() { 0f, 1f };
        foreach (Region source in windows)
        {
            float left = Math.Max(0f, source.Left), top = Math.Max(0f, source.Top);
            float bottom = Math.Min(1f, source.Bottom), right = Math.Min(1f, source.Right);
            if (left >= right || top >= bottom) continue;
            clamped.Add(new Region(left, top, right, bottom));
            edges.Add(top); edges.Add(bottom);
        }
        List<Region> stencil = new();
        List<float> rows = new(edges);
        for (int row = 1; row < rows.Count; row++)
        {
            float top = rows[row - 1], bottom = rows[row], middle = (top + bottom) * .5f;
            // Membership is tested at the band's midpoint, since no clamped window edge falls
            // strictly inside a band.
            List<Region> active = clamped.FindAll(region => region.Top <= middle && region.Bottom >= middle);
            active.Sort((a, b) => a.Left.CompareTo(b.Left));
            // cut is where the next gap would start, faded where the current covered run starts
            // and runRight where it ends so far.
            float cut = 0f, faded = 0f, runRight = 0f;
            foreach (Region region in active)
            {
                // A window starting at or before runRight joins the run; example: spans 0.2–0.5
                // and 0.4–0.8 give a gap 0–0.2, one faded 0.2–0.8 and a gap 0.8–1.
                if (region.Left > runRight)
                {
                    if (runRight > faded) stencil.Add(new Region(faded, top, runRight, bottom));
                    if (region.Left > cut) stencil.Add(new Region(cut, top, region.Left, bottom, false));
                    faded = region.Left; runRight = region.Right;
                }
                else runRight = Math.Max(runRight, region.Right);
                cut = runRight;
            }
            if (runRight > faded) stencil.Add(new Region(faded, top, runRight, bottom));
            if (cut < 1f) stencil.Add(new Region(cut, top, 1f, bottom, false));
        }
        return stencil;
    }
}
