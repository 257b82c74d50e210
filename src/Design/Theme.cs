using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TradingOverlay.Design;

/// <summary>
/// All chart-panel palette, proportions, and typography. Sizes are in
/// device-independent pixels; the direction colors — jade/coral/neutral — are
/// shared with the rest of the overlay.
/// </summary>
public static class Theme
{
    // ── Typography ────────────────────────────────────────────────────────

    public const double SymbolSize = 14;
    public const double PriceSize = 21;
    public const double UnitSize = 9;
    public const double CaptionSize = 8.5;
    public const double ChangeSize = 11.5;
    public const double DetailSize = 9.5;
    public const double SymbolTracking = 0.5;
    public const double CaptionTracking = 1;

    // ── Layout proportions ────────────────────────────────────────────────

    public const double RailWidth = 3.5;
    public const double RailGap = 10;
    public const double LeftColumn = 96;
    public const double SparkGap = 8;
    public const double SparkWidth = 70;
    public const double RightGap = 10;
    public const double RightColumn = 112;
    public const double LineOneHeight = 23;
    public const double LineTwoHeight = 15;
    public const double LineThreeHeight = 14;
    public const double RowGap = 9;

    /// <summary>Computed row width — 309.5.</summary>
    public static double RowWidth =>
        RailWidth + RailGap + LeftColumn + SparkGap + SparkWidth + RightGap + RightColumn;

    public const double PanelCorner = 13;

    // ── Colors ────────────────────────────────────────────────────────────

    public static readonly Color Panel = Color.FromRgb(0x0A, 0x0D, 0x12);
    public static readonly Brush Hairline = Frozen(Color.FromArgb(255, 0x1C, 0x24, 0x31));
    public static readonly Brush EditEdge = Frozen(Color.FromArgb(255, 55, 201, 214));

    public static readonly Brush Numeral = Frozen(Color.FromRgb(0xF2, 0xF6, 0xFB));
    public static readonly Brush NumeralMuted = Frozen(Color.FromArgb(0x6E, 0xC6, 0xD2, 0xE2));
    public static readonly Brush Legend = Frozen(Color.FromArgb(180, 0x9A, 0xA8, 0xBC));
    public static readonly Brush LegendFaint = Frozen(Color.FromArgb(128, 0x9A, 0xA8, 0xBC));
    public static readonly Brush Divider = Frozen(Color.FromArgb(255, 0x16, 0x1C, 0x26));

    // Direction colors — jade / coral / neutral — shared with the rest of the
    // overlay.
    public static readonly Color Up = Color.FromRgb(0x4C, 0xD9, 0x7B);
    public static readonly Color Down = Color.FromRgb(0xF0, 0x5A, 0x4F);
    public static readonly Color Flat = Color.FromRgb(0x8A, 0x9C, 0xB0);

    /// <summary>
    /// Any value other than Up or Down, including undefined ones, gets the neutral colour.
    /// </summary>
    public static Color ForDirection(Direction direction) => direction switch
    {
        Direction.Up => Up,
        Direction.Down => Down,
        _ => Flat,
    };

    // Data-condition tags:
    // delayed → amber, stale → orange, backup → cyan, closed → neutral,
    // unavailable → red.
    public static readonly Color TagDelayed = Color.FromRgb(0xF2, 0xC1, 0x3D);
    public static readonly Color TagStale = Color.FromRgb(0xEF, 0x6C, 0x2E);
    /// <summary>
    /// This has the same RGB as EditEdge.
    /// </summary>
    public static readonly Color TagBackup = Color.FromRgb(55, 201, 214);
    public static readonly Color TagMuted = Color.FromRgb(124, 138, 156);
    public static readonly Color TagError = Color.FromRgb(227, 59, 59);

    // ── Typefaces — Bahnschrift throughout. Weight and advance width are what
    // distinguish the numerals: symbol SemiBold semicondensed, price
    // SemiBold condensed, captions SemiBold condensed, stats Light semi-
    // condensed, change normal semicondensed.

    public static readonly Typeface NumeralFace =
        new(new FontFamily("Bahnschrift SemiBold Condensed"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Condensed);
    public static readonly Typeface SymbolFace =
        new(new FontFamily("Bahnschrift"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.SemiCondensed);
    public static readonly Typeface CaptionFace =
        new(new FontFamily("Bahnschrift SemiBold Condensed"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Condensed);
    public static readonly Typeface DetailFace =
        new(new FontFamily("Bahnschrift Light SemiCondensed"), FontStyles.Normal, FontWeights.Light, FontStretches.SemiCondensed);
    public static readonly Typeface ChangeFace =
        new(new FontFamily("Bahnschrift"), FontStyles.Normal, FontWeights.Normal, FontStretches.SemiCondensed);
    public static readonly Typeface UnitFace =
        new(new FontFamily("Bahnschrift Light"), FontStyles.Normal, FontWeights.Light, FontStretches.Normal);

    public static Color Lerp(Color a, Color b, double t)
    {
        // The clamp keeps every channel within 0–255 before the byte casts, so t outside 0–1 just
        // returns a or b.
        t = Math.Clamp(t, 0, 1);
        // The byte casts truncate rather than round, e.g. R from 0 to 255 at t = 0.5 gives 127.5,
        // stored as 127.
        return Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// This replaces the alpha of c rather than scaling it.
    /// </summary>
    public static Color WithAlpha(Color c, byte alpha) =>
        Color.FromArgb(alpha, c.R, c.G, c.B);

    public static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        // A frozen brush cannot be modified and can be used from any thread, which these shared
        // static instances rely on.
        b.Freeze();
        return b;
    }

    public static FormattedText Text(string s, Typeface face, double size, Brush brush, double dpi) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush, dpi);

    // ── Tracked (letter-spaced) text — no WPF run state, spacing added
    // manually per text element.

    /// <summary>Draws <paramref name="text"/> with <paramref name="tracking"/>
    /// pixels after every text element (e.g. uppercase character).
    /// Returns the total advance width, excluding the trailing tracking after
    /// the last element.</summary>
    public static double DrawTracked(DrawingContext dc, string text, Typeface face,
        double size, Brush brush, Point origin, double tracking, double dpi)
    {
        var x = origin.X;
        foreach (var character in TextElements(text))
        {
            var measured = Text(character, face, size, brush, dpi);
            dc.DrawText(measured, new Point(x, origin.Y));
            // Trailing-whitespace width is used so a space still advances the pen; plain Width
            // would give a space no width.
            x += measured.WidthIncludingTrailingWhitespace + tracking;
        }
        // For empty text the loop never runs and x - origin - tracking is negative, so the result
        // is clamped to 0.
        return Math.Max(0, x - origin.X - tracking);
    }

    /// <summary>Total advance width of <paramref name="text"/> at the given
    /// tracking, without the trailing tracking after the last element.</summary>
    public static double MeasureTracked(string text, Typeface face, double size, double tracking, double dpi)
    {
        var total = 0.0;
        foreach (var character in TextElements(text))
            total += Text(character, face, size, Numeral, dpi).WidthIncludingTrailingWhitespace + tracking;
        return Math.Max(0, total - tracking);
    }

    /// <summary>Returns <paramref name="text"/> unchanged if it fits within
    /// <paramref name="available"/> at the given tracking; otherwise drops
    /// characters from the end, source-string order, until
    /// <c>measure(candidate + "…") ≤ available</c>. Returns "" if no
    /// candidate fits. The trailing "…" itself contributes no tracking.</summary>
    public static string FitTracked(string text, Typeface face, double size, double tracking,
        double available, double dpi)
    {
        if (available <= 0) return string.Empty;
        // The half-pixel slack applies only to the untruncated text, so a string that overshoots
        // by rounding noise is kept whole, while every shortened candidate must fit strictly.
        if (MeasureTracked(text, face, size, tracking, dpi) <= available + 0.5) return text;

        var characters = TextElements(text).ToList();
        // The loop stops at i = 1, so a lone "…" is never offered; if even one element plus the
        // ellipsis is too wide, the result is empty.
        for (var i = characters.Count - 1; i > 0; i--)
        {
            // Trailing whitespace is trimmed before the ellipsis so it sits against the last
            // visible character, e.g. "AB C" cut to two elements gives "AB…", not "AB …".
            var candidate = string.Concat(characters.Take(i)).TrimEnd() + "…";
            if (MeasureTracked(candidate, face, size, tracking, dpi) <= available) return candidate;
        }
        return string.Empty;
    }

    /// <summary>Splits on grapheme-cluster boundaries ("text element"), never
    /// mid-codepoint: a base letter plus combining mark(s), or one astral-plane
    /// character.</summary>
    private static IEnumerable<string> TextElements(string text)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) yield return (string)enumerator.Current;
    }
}
