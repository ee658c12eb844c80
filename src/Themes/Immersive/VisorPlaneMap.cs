/*
 * Fits a projective map that takes the rectangle from (0,0) to (width,height) onto a four-cornered
 * shape, then maps points and rectangles through it. Fit sets the nine coefficients with the last
 * fixed at 1. Map divides the first two rows by the third. MapBox bounds the four mapped corners,
 * and Inverse builds the reverse map from the adjugate.
 */
namespace SYVADEX.Themes.Immersive;

using System;

/// A projective map between two planes, fitted to four corners.
internal readonly struct VisorPlaneMap(
    double a, double b, double c,
    double d, double e, double f,
    double g, double h, double i)
{
    /// <summary>
    /// A row-major 3×3 matrix: rows a–c and d–f give the numerators of x and y, and row g–i gives
    /// the shared divisor.
    /// </summary>
    readonly double _a = a, _b = b, _c = c;
    readonly double _d = d, _e = e, _f = f;
    readonly double _g = g, _h = h, _i = i;

    internal static VisorPlaneMap Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    /// <summary>
    /// Corner 0 lands at (0,0), 1 at (width,0), 2 at (width,height) and 3 at (0,height). When p and
    /// q are zero the corners form a parallelogram, gg and hh come out 0 and the map is affine:
    /// 100×50 onto (10,20),(110,20),(110,70),(10,70) gives a pure shift by (10,20).
    /// </summary>
    internal static VisorPlaneMap Fit(float width, float height, float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3)
    {
        double p = (double)x0 - x1 + x2 - x3, q = (double)y0 - y1 + y2 - y3;
        double r = (double)x1 - x2, s = (double)x3 - x2, t = (double)y1 - y2, u = (double)y3 - y2;
        double det = r * u - s * t;
        // Written as negated comparisons so that a NaN determinant or size also falls back to the
        // identity, along with corners whose side vectors are nearly parallel.
        if (!(Math.Abs(det) > 1e-9) || !(width > 0) || !(height > 0)) return Identity;
        double gg = (p * u - s * q) / det, hh = (r * q - p * t) / det;
        return new VisorPlaneMap(
            (x1 - x0 + gg * x1) / width, (x3 - x0 + hh * x3) / height, x0,
            (y1 - y0 + gg * y1) / width, (y3 - y0 + hh * y3) / height, y0,
            gg / width, hh / height, 1);
    }

    /// The point the map takes a pixel to.
    internal void Map(float x, float y, out float mappedX, out float mappedY)
    {
        var w = _g * x + _h * y + _i;
        mappedX = (float)((_a * x + _b * y + _c) / w);
        mappedY = (float)((_d * x + _e * y + _f) / w);
    }

    /// The box a rectangle's mapped corners cover, whatever way it turned and lies.
    internal void MapBox(float left, float top, float right, float bottom, out float mappedLeft, out float mappedTop, out float mappedRight, out float mappedBottom)
    {
        Map(left, top, out var mappedLeft0, out var mappedTop0);
        Map(right, top, out var mappedRight0, out var mappedTop1);
        Map(right, bottom, out var mappedRight1, out var mappedBottom0);
        Map(left, bottom, out var mappedLeft1, out var mappedBottom1);
        mappedLeft = Math.Min(Math.Min(mappedLeft0, mappedRight0), Math.Min(mappedRight1, mappedLeft1));
        mappedTop = Math.Min(Math.Min(mappedTop0, mappedTop1), Math.Min(mappedBottom0, mappedBottom1));
        mappedRight = Math.Max(Math.Max(mappedLeft0, mappedRight0), Math.Max(mappedRight1, mappedLeft1));
        mappedBottom = Math.Max(Math.Max(mappedTop0, mappedTop1), Math.Max(mappedBottom0, mappedBottom1));
    }

    internal VisorPlaneMap Inverse()
    {
        // These are the cofactors of the transposed matrix (the adjugate), which inverts the map
        // up to a scale factor that a projective map ignores.
        double ap = _e * _i - _f * _h, bp = _c * _h - _b * _i, cp = _b * _f - _c * _e;
        double dp = _f * _g - _d * _i, ep = _a * _i - _c * _g, fp = _c * _d - _a * _f;
        double gp = _d * _h - _e * _g, hp = _b * _g - _a * _h, ip = _a * _e - _b * _d;
        // Dividing by ip rescales the result so its last entry is 1; when ip is 0 the adjugate is
        // returned unscaled, since there is nothing to divide by.
        return ip == 0 ? new VisorPlaneMap(ap, bp, cp, dp, ep, fp, gp, hp, ip)
            : new VisorPlaneMap(ap / ip, bp / ip, cp / ip, dp / ip, ep / ip, fp / ip, gp / ip, hp / ip, 1);
    }
}
