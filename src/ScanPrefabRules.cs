/*
 * Turns scan nodes' geometry and values into overlay placement and label text. Viewport points map
 * bilinearly onto a four-corner screen quad, and projected bounds become a size-limited box kept
 * inside the screen inset and above a lane. Off-screen pins are pushed to an inset screen edge,
 * and label strings come with accent ranges that mark the part to colour. IsBoundsRenderer,
 * KeepLargest and JoinBounds narrow a node's meshes to the largest few and join their local boxes.
 * Every method works only on its arguments and writes results through return values, out
 * parameters or caller-supplied arrays, so nothing is kept between calls.
 */
using System;
using System.Globalization;
using System.Text;
using ZENRIRIXCompany.Experience.UITheme;
using UnityEngine;

namespace SYVADEX;

// Scan tag math and string construction. Pure except for the UnityEngine
// vector types.
internal static class ScanPrefabRules
{
    internal const int BoundsCorners = 8;

    // Distance-proportional sweep reveal (seconds over SweepRange metres).
    internal const float SweepSeconds = 0.6f;
    internal const float SweepRange = 20f;

    /// <summary>
    /// Shared by the tally, the scrap and entity second lines and the stack text; PinText writes
    /// the same three characters into its own literal prefix.
    /// </summary>
    private const string Separator = " · ";
    /// <summary>
    /// Box limits and edge margin are in screen pixels; ClampBox multiplies each by the caller's
    /// pixel size, so with pixel 0.5 a side runs from 20 to 360 overlay units and keeps 4 units
    /// from the screen edge.
    /// </summary>
    internal const float BoxMinPixels = 40f;
    internal const float BoxMaxPixels = 720f;
    internal const float BoxInsetPixels = 8f;
    internal const float LaneRootUnits = 89.0625f;

    // Renderer budget per node.
    internal const int BoundsKeep = 8;
    // Header text budget: glyphs before the truncation ellipsis.
    internal const int HeaderGlyphs = 24;

    // Stacked values per line before wrapping.
    internal const int StackLineValues = 5;

    internal const string UnknownEntityHeader = "UNKNOWN ENTITY";

    // Threat pulse (1 Hz raised cosine) between 70 % and 100 %.
    internal const float ThreatPulseMin = 0.7f;
    internal const float ThreatPulseMax = 1f;
    internal const float ThreatPulseHz = 1f;

    // Pin-direction guards: a direction too short to use points down-screen,
    // and the inset never passes the screen's midpoint.
    private const float MinPinDirection = 0.0001f;
    private const float MaxPinInset = 0.49f;

    /// <summary>
    /// The delay grows linearly with distance and stops growing at SweepRange: 10 m gives 10 / 20 ×
    /// 0.6 = 0.3 s, and anything from 20 m up gives 0.6 s.
    /// </summary>
    internal static float SweepDelay(float distance)
    {
        // Written as a negated comparison so NaN, zero and negative distances all reveal with no
        // delay.
        if (!(distance > 0f))
        {
            return 0f;
        }
        return Math.Min(distance / SweepRange, 1f) * SweepSeconds;
    }

    // Viewport (0..1) to the overlay plane, bilinearly across the four screen
    // corners (optionally flipped).
    internal static Vector2 MapViewport(
        float x,
        float y,
        Vector2[] screen,
        bool flip)
    {
        // Clamping here keeps the result inside the quad; ScreenBox calls MapScreen directly, so
        // its off-screen points extrapolate past the edges instead.
        return MapScreen(Clamp(x, 0f, 1f), Clamp(y, 0f, 1f), screen, flip);
    }

    /// <summary>
    /// Screen corners are read as 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right, and flip
    /// swaps left and right. The point is found along the bottom and top edges at tx, then between
    /// those two at ty, so (0.5, 0) lands midway along the bottom edge.
    /// </summary>
    private static Vector2 MapScreen(float tx, float ty, Vector2[] screen, bool flip)
    {
        Vector2 bl = flip ? screen[3] : screen[0];
        Vector2 br = flip ? screen[0] : screen[3];
        Vector2 tl = flip ? screen[2] : screen[1];
        Vector2 tr = flip ? screen[1] : screen[2];
        float bx = bl.x + (br.x - bl.x) * tx;
        float by = bl.y + (br.y - bl.y) * tx;
        float ex = tl.x + (tr.x - tl.x) * tx;
        float ey = tl.y + (tr.y - tl.y) * tx;
        return new Vector2(bx + (ex - bx) * ty, by + (ey - by) * ty);
    }

    /// <summary>
    /// Maps up to count viewport corners through the screen quad and returns their axis-aligned
    /// extent in overlay units.
    /// </summary>
    internal static bool ScreenBox(
        Vector3[] viewport,
        int count,
        Vector2[] screen,
        bool flip,
        out Vector2 min,
        out Vector2 max)
    {
        min = default;
        max = default;
        // Fewer than four screen corners would make MapScreen index past the array, so they fail
        // up front, as do a non-positive count or one larger than the viewport array.
        if (viewport == null || screen == null || screen.Length < 4
            || count <= 0 || count > viewport.Length)
        {
            return false;
        }

        float minX = float.PositiveInfinity;
        float minY = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float maxY = float.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            Vector3 p = viewport[i];
            // A single corner at or behind the camera plane (z not positive, NaN included) or with
            // NaN x or y fails the whole box, rather than building one from only some corners; min
            // and max then stay at their defaults.
            if (!(p.z > 0f) || float.IsNaN(p.x) || float.IsNaN(p.y))
            {
                return false;
            }
            Vector2 point = MapScreen(p.x, p.y, screen, flip);
            minX = Math.Min(minX, point.x);
            minY = Math.Min(minY, point.y);
            maxX = Math.Max(maxX, point.x);
            maxY = Math.Max(maxY, point.y);
        }
        min = new Vector2(minX, minY);
        max = new Vector2(maxX, maxY);
        return true;
    }

    /// <summary>
    /// Sizes a node box in two stages. First each side is clamped to BoxMinPixels..BoxMaxPixels
    /// around the box's own centre. Then each axis is clipped to the screen less the inset, and the
    /// bottom limit is raised to laneY when that is higher.
    /// </summary>
    internal static void ClampBox(
        Vector2 min,
        Vector2 max,
        float pixel,
        Vector2 screenMin,
        Vector2 screenMax,
        float laneY,
        out Vector2 centre,
        out Vector2 size)
    {
        float minSide = BoxMinPixels * pixel;
        float maxSide = BoxMaxPixels * pixel;
        float inset = BoxInsetPixels * pixel;
        float cx = (min.x + max.x) * 0.5f;
        float cy = (min.y + max.y) * 0.5f;
        // Example with pixel 1: a box 10 wide becomes 40 wide and one 1000 wide becomes 720, both
        // still centred on cx.
        float halfX = Clamp(max.x - min.x, minSide, maxSide) * 0.5f;
        float halfY = Clamp(max.y - min.y, minSide, maxSide) * 0.5f;
        float boxLeft = cx - halfX;
        float boxRight = cx + halfX;
        float boxBottom = cy - halfY;
        float boxTop = cy + halfY;
        ClipAxis(
            ref boxLeft,
            ref boxRight,
            screenMin.x + inset,
            screenMax.x - inset,
            minSide);
        // The vertical pass uses laneY as a floor, so the box's bottom edge is kept at or above
        // it.
        ClipAxis(
            ref boxBottom,
            ref boxTop,
            Math.Max(screenMin.y + inset, laneY),
            screenMax.y - inset,
            minSide);
        centre = new Vector2((boxLeft + boxRight) * 0.5f, (boxBottom + boxTop) * 0.5f);
        size = new Vector2(boxRight - boxLeft, boxTop - boxBottom);
    }

    /// <summary>
    /// Used when no projected box is available: it starts from a BoxMaxPixels square centred on the
    /// point and lets ClampBox clip it to the screen and lane.
    /// </summary>
    internal static void FallbackBox(
        Vector2 point,
        float pixel,
        Vector2 screenMin,
        Vector2 screenMax,
        float laneY,
        out Vector2 centre,
        out Vector2 size)
    {
        float half = BoxMaxPixels * pixel * 0.5f;
        ClampBox(
            new Vector2(point.x - half, point.y - half),
            new Vector2(point.x + half, point.y + half),
            pixel,
            screenMin,
            screenMax,
            laneY,
            out centre,
            out size);
    }

    /// <summary>
    /// Example with minSide 40: low -10, high 20 and limitLow 8 clip low to 8, which leaves 12, so
    /// high moves to 48. When both sides clip and the limits are closer than minSide, low keeps its
    /// limit and high becomes low + minSide.
    /// </summary>
    private static void ClipAxis(
        ref float low,
        ref float high,
        float limitLow,
        float limitHigh,
        float minSide)
    {
        bool clippedLow = low < limitLow;
        bool clippedHigh = high > limitHigh;
        if (clippedLow) { low = limitLow; }
        if (clippedHigh) { high = limitHigh; }
        // A clipped side stays on its limit; the other side moves far enough
        // to preserve the minimum box size.
        if (!(high - low < minSide))
        {
            return;
        }
        if (clippedLow)
        {
            high = low + minSide;
        }
        else if (clippedHigh)
        {
            low = high - minSide;
        }
    }

    // Renderer policy for bounds tracking. Callers pass already-resolved
    // activity flags.
    internal static bool IsBoundsRenderer(
        bool meshOrSkinned,
        bool hasMesh,
        bool enabled,
        bool activeInHierarchy,
        bool radarLayer,
        bool underCanvas)
    {
        // Any single false flag excludes the renderer.
        return meshOrSkinned
            && hasMesh
            && enabled
            && activeInHierarchy
            && !radarLayer
            && !underCanvas;
    }

    /// <summary>
    /// Writes into picked the indices of the keep largest volumes, largest first, and returns how
    /// many it wrote. Each pass scans every entry for the biggest not yet picked, and strict &gt;
    /// keeps the lower index on ties. NaN volumes are never picked, so {5, NaN, 9} with keep 8
    /// writes {2, 0} and returns 2.
    /// </summary>
    internal static int KeepLargest(float[] volumes, int count, int keep, int[] picked)
    {
        if (volumes == null || picked == null)
        {
            return 0;
        }
        // Both limits shrink to the arrays actually passed; a negative count or keep writes
        // nothing.
        count = Math.Min(count, volumes.Length);
        keep = Math.Min(keep, picked.Length);
        int written = 0;
        while (written < keep)
        {
            int best = -1;
            for (int i = 0; i < count; i++)
            {
                float volume = volumes[i];
                if (float.IsNaN(volume) || Contains(picked, written, i))
                {
                    continue;
                }
                if (best < 0 || volume > volumes[best])
                {
                    best = i;
                }
            }
            if (best < 0)
            {
                break;
            }
            picked[written++] = best;
        }
        return written;
    }

    /// <summary>
    /// Searches only the first count entries, so values left in picked from earlier calls past
    /// written are ignored.
    /// </summary>
    private static bool Contains(int[] values, int count, int value)
    {
        for (int i = 0; i < count; i++)
        {
            if (values[i] == value)
            {
                return true;
            }
        }
        return false;
    }

    // Union of per-body local AABBs, skipping any with NaN components. Fails
    // only when nothing was joined or the union has no extent on any axis.
    internal static bool JoinBounds(
        Vector3[] mins,
        Vector3[] maxs,
        int count,
        out Vector3 min,
        out Vector3 max)
    {
        min = default;
        max = default;
        if (mins == null || maxs == null)
        {
            return false;
        }
        count = Math.Min(count, Math.Min(mins.Length, maxs.Length));
        float minX = float.PositiveInfinity;
        float minY = float.PositiveInfinity;
        float minZ = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float maxY = float.NegativeInfinity;
        float maxZ = float.NegativeInfinity;
        bool any = false;
        for (int i = 0; i < count; i++)
        {
            Vector3 lo = mins[i];
            Vector3 hi = maxs[i];
            if (float.IsNaN(lo.x) || float.IsNaN(lo.y) || float.IsNaN(lo.z)
                || float.IsNaN(hi.x) || float.IsNaN(hi.y) || float.IsNaN(hi.z))
            {
                continue;
            }
            any = true;
            minX = Math.Min(minX, lo.x);
            minY = Math.Min(minY, lo.y);
            minZ = Math.Min(minZ, lo.z);
            maxX = Math.Max(maxX, hi.x);
            maxY = Math.Max(maxY, hi.y);
            maxZ = Math.Max(maxZ, hi.z);
        }
        // Only a union flat on every axis fails, so a box flat on one or two axes still succeeds
        // and a single point does not.
        if (!any || (!(maxX > minX) && !(maxY > minY) && !(maxZ > minZ)))
        {
            return false;
        }
        min = new Vector3(minX, minY, minZ);
        max = new Vector3(maxX, maxY, maxZ);
        return true;
    }

    /// <summary>
    /// Null or empty text gives an empty string rather than the prefix alone.
    /// </summary>
    internal static string TotalText(string text)
    {
        return String.IsNullOrEmpty(text) ? string.Empty : "TOTAL " + text;
    }

    // The running total's text: value and item count.
    internal static string TallyText(int value, int items)
    {
        // Example: value 120 with 3 items gives "TOTAL $120 · 3 ITEMS"; exactly 1 item reads ITEM.
        // Invariant culture keeps the number format the same in every locale.
        return string.Concat(
            "TOTAL $",
            value.ToString(CultureInfo.InvariantCulture),
            Separator,
            items.ToString(CultureInfo.InvariantCulture),
            items == 1 ? " ITEM" : " ITEMS");
    }

    // The running total against the quota still open, clamped to 0..1. No
    // quota reads zero.
    internal static float QuotaFraction(int total, int profitQuota, int quotaFulfilled)
    {
        if (profitQuota <= 0)
        {
            return 0f;
        }
        // The divisor is the quota still open, floored at 1. Quota 300 with 100 fulfilled and a
        // total of 50 gives 50 / 200 = 0.25. Once fulfilled reaches the quota the divisor is 1, so
        // any positive total reads full and a negative one reads 0.
        return Clamp((float)total / Math.Max(1, profitQuota - quotaFulfilled), 0f, 1f);
    }

    internal static bool IsThreat(bool threatTags, ScanLabelClass nodeClass)
    {
        return threatTags && nodeClass == ScanLabelClass.Enemy;
    }

    // Unknown creatures read UNKNOWN ENTITY while threat tags are on.
    internal static string ThreatHeader(string header, bool threatTags, bool enemy, bool known)
    {
        // Known creatures, non-enemies, and every node while threat tags are off keep the header
        // passed in.
        if (!(threatTags && enemy) || known)
        {
            return header;
        }
        return UnknownEntityHeader;
    }

    // 1 Hz pulse between ThreatPulseMin and ThreatPulseMax; non-finite time
    // reads full.
    internal static float ThreatPulse(float unscaledTime)
    {
        if (float.IsNaN(unscaledTime) || float.IsInfinity(unscaledTime))
        {
            return 1f;
        }
        // Taking the fractional phase keeps the cosine argument within one turn. With mid 0.85 and
        // amplitude 0.15, the pulse is 1.0 at each whole second and 0.7 half a second later; the
        // final clamp only guards rounding.
        double phase = unscaledTime * ThreatPulseHz;
        double frac = phase - Math.Floor(phase);
        double amp = (ThreatPulseMax - ThreatPulseMin) * 0.5;
        double mid = (ThreatPulseMax + ThreatPulseMin) * 0.5;
        return Clamp((float)(mid + amp * Math.Cos(2.0 * Math.PI * frac)),
            ThreatPulseMin, ThreatPulseMax);
    }

    /// <summary>
    /// Returns true with the viewport point when the target is in front of the camera and inside
    /// 0..1. Otherwise it returns false with a point on the inset screen edge along the direction
    /// from screen centre, plus the edge that point sits on.
    /// </summary>
    internal static bool PinPlacement(
        Vector3 viewport,
        float insetX,
        float insetY,
        out Vector2 placed,
        out ScanEdge edge)
    {
        if (viewport.z > 0f
            && viewport.x >= 0f && viewport.x <= 1f
            && viewport.y >= 0f && viewport.y <= 1f)
        {
            // On screen: keep the viewport position as is.
            placed = new Vector2(viewport.x, viewport.y);
            edge = ScanEdge.None;
            return true;
        }

        float vx = viewport.x - 0.5f;
        float vy = viewport.y - 0.5f;
        // A point behind the camera projects mirrored through the screen centre, so the direction
        // is flipped to face the target's real side.
        if (viewport.z <= 0f)
        {
            vx = -vx;
            vy = -vy;
        }
        if (!IsFinite(vx) || !IsFinite(vy)
            || Math.Sqrt((double)vx * vx + (double)vy * vy) < MinPinDirection)
        {
            vx = 0f;
            vy = -1f;
        }

        // The direction is scaled until it first meets the inset rectangle, and the smaller factor
        // names the axis reached first. Example: viewport (1.5, 0.5, 5) with inset 0.05 gives
        // direction (1, 0), xFactor 0.45 and yFactor infinite, so it places (0.95, 0.5) on the
        // Right edge. An exact corner counts as Left or Right.
        float sx = 0.5f - PinInset(insetX);
        float sy = 0.5f - PinInset(insetY);
        float xFactor = vx == 0f ? float.PositiveInfinity : sx / Math.Abs(vx);
        float yFactor = vy == 0f ? float.PositiveInfinity : sy / Math.Abs(vy);
        float factor = Math.Min(xFactor, yFactor);
        placed = new Vector2(0.5f + vx * factor, 0.5f + vy * factor);
        edge = xFactor <= yFactor
            ? (vx > 0f ? ScanEdge.Right : ScanEdge.Left)
            : (vy > 0f ? ScanEdge.Top : ScanEdge.Bottom);
        return false;
    }

    // Header string for one label: the upper-cased name in brackets, cut with
    // an ellipsis past HeaderGlyphs, then " ×N" for a stack. tail returns the
    // bracketed part's length.
    internal static string HeaderText(string name, int count, out int tail)
    {
        // Example: a 30-character name keeps its first 23 characters plus the ellipsis, so the
        // bracketed header is 26 long and tail is 26, and with count 3 " ×3" follows. A null or
        // empty name gives "[]".
        string upper = String.IsNullOrEmpty(name) ? string.Empty : name.ToUpperInvariant();
        if (upper.Length > HeaderGlyphs)
        {
            int cut = HeaderGlyphs - 1;
            if (char.IsHighSurrogate(upper[cut - 1]))
            {
                // never split a surrogate pair
                cut--;
            }
            upper = upper.Substring(0, cut) + "…";
        }
        string header = "[" + upper + "]";
        tail = header.Length;
        return count > 1
            ? header + " ×" + count.ToString(CultureInfo.InvariantCulture)
            : header;
    }

    // The card's lower line for a stack of values: sorted high-first, wrapped
    // every StackLineValues, distance appended, accent over the values only
    // (accentStart..accentEnd).
    internal static string ScrapStackText(
        int[] values,
        int count,
        int[] sorted,
        int meters,
        bool showDistance,
        out int accentStart,
        out int accentEnd)
    {
        // accentStart stays 0, so the accent always begins at the first value and ends before the
        // distance.
        accentStart = 0;
        accentEnd = 0;
        if (values == null || sorted == null)
        {
            return string.Empty;
        }
        // sorted is caller scratch space, and count is cut to the shorter of the two arrays.
        count = Math.Min(count, Math.Min(values.Length, sorted.Length));
        if (count <= 0)
        {
            return string.Empty;
        }
        // Insertion sort into sorted, descending, with negatives raised to 0; values itself is
        // left untouched. Example: {3, 40, -5, 12} becomes {40, 12, 3, 0}.
        for (int i = 0; i < count; i++)
        {
            int insert = Math.Max(values[i], 0);
            int j = i;
            while (j > 0 && sorted[j - 1] < insert)
            {
                sorted[j] = sorted[j - 1];
                j--;
            }
            sorted[j] = insert;
        }
        var text = new StringBuilder(count * 6 + 12);
        // With six values the sixth starts a second line, since index 5 is a multiple of
        // StackLineValues.
        for (int i = 0; i < count; i++)
        {
            if (i > 0)
            {
                // Lines wrap after StackLineValues.
                text.Append(i % StackLineValues == 0 ? '\n' : ' ');
            }
            text.Append('$').Append(sorted[i].ToString(CultureInfo.InvariantCulture));
        }
        accentEnd = text.Length;
        if (HasDistance(showDistance, meters))
        {
            text.Append(Separator).Append(meters.ToString(CultureInfo.InvariantCulture)).Append(" m");
        }
        return text.ToString();
    }

    // Per-class second line: scrap shows its value (accented), the default
    // class shows the game's sub text without tags (distance accented), and
    // every other class shows the distance only.
    internal static string SecondLine(
        ScanLabelClass kind,
        int value,
        string vanillaSub,
        int meters,
        bool showDistance,
        out int accentStart,
        out int accentEnd)
    {
        // A negative meters value, or showDistance off, drops the distance from every branch
        // below.
        bool distance = HasDistance(showDistance, meters);
        string distanceText = distance
            ? meters.ToString(CultureInfo.InvariantCulture) + " m"
            : string.Empty;
        accentStart = 0;
        if (kind == ScanLabelClass.Scrap)
        {
            string value1 = "$" + Math.Max(value, 0).ToString(CultureInfo.InvariantCulture);
            accentEnd = value1.Length;
            return distance ? value1 + Separator + distanceText : value1;
        }
        // If stripping leaves nothing, the default class also falls through to the distance-only
        // line.
        string entity = kind == default(ScanLabelClass)
            ? StripTags(vanillaSub)
            : null;
        if (!string.IsNullOrEmpty(entity))
        {
            // With no distance the accent is the empty range at the text's end, so nothing is
            // accented.
            accentEnd = accentStart = entity.Length;
            if (!distance)
            {
                return entity;
            }
            accentStart = entity.Length + Separator.Length;
            accentEnd = accentStart + distanceText.Length;
            return entity + Separator + distanceText;
        }
        // The distance-only line accents all of its text; with no distance it returns an empty
        // string and an empty 0..0 accent.
        accentEnd = distanceText.Length;
        return distanceText;
    }

    // Pin-mode card line: the pinned value (accented) and the distance.
    internal static string PinText(int value, int meters, bool showDistance, out int accentStart, out int accentEnd)
    {
        // Example: value 150 at 12 m gives "PINNED · $150 · 12 m", with the accent over 9..13,
        // just "$150".
        string value1 = "$" + Math.Max(value, 0).ToString(CultureInfo.InvariantCulture);
        string prefix = "PINNED · ";
        accentStart = prefix.Length;
        accentEnd = accentStart + value1.Length;
        return HasDistance(showDistance, meters)
            ? prefix + value1 + Separator + meters.ToString(CultureInfo.InvariantCulture) + " m"
            : prefix + value1;
    }

    /// <summary>
    /// Only the first count entries are read: a count past the array is cut to its length, and a
    /// negative one counts nothing.
    /// </summary>
    internal static int CountScrap(int[] nodeTypes, int count)
    {
        if (nodeTypes == null)
        {
            return 0;
        }
        int scrap = 0;
        int length = Math.Min(count, nodeTypes.Length);
        for (int i = 0; i < length; i++)
        {
            // The game's scrap node type.
            if (nodeTypes[i] == 2)
            {
                scrap++;
            }
        }
        return scrap;
    }

    /// <summary>
    /// The as cast yields null when the attachment is null or does not implement IHudScanView.
    /// </summary>
    internal static IHudScanView PrefabViewOf(HudSurfaceAttachment attachment)
    {
        return attachment as IHudScanView;
    }

    private static bool HasDistance(bool showDistance, int meters)
    {
        return showDistance && meters >= 0;
    }

    // Strips tags from the vanilla sub text. An unclosed tag keeps its text.
    private static string StripTags(string text)
    {
        // Text with no '<', including null and empty, is returned unchanged without building a
        // copy.
        if (text == null || text.IndexOf('<') < 0)
        {
            return text;
        }
        var builder = new System.Text.StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            // Each '<' that has a later '>' drops everything through that '>', so "<b>Hi</b>"
            // becomes "Hi". A '<' with no '>' after it is kept, as is the text after it, so "a<b"
            // stays "a<b".
            int close = text[i] == '<' ? text.IndexOf('>', i + 1) : -1;
            if (close >= 0)
            {
                i = close + 1;
            }
            else
            {
                builder.Append(text[i]);
                i++;
            }
        }
        return builder.ToString();
    }

    private static float PinInset(float inset)
    {
        // NaN and negative insets read as 0, which places the pin right on the screen edge.
        if (!(inset > 0f))
        {
            return 0f;
        }
        return inset > MaxPinInset ? MaxPinInset : inset;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// NaN passes through unchanged, because both comparisons are false for it.
    /// </summary>
    private static float Clamp(float value, float min, float max)
    {
        return value < min ? min : (value > max ? max : value);
    }
}
