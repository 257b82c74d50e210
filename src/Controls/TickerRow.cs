/*
 * Draws one ticker row itself instead of composing child elements. Each property setter calls
 * Changed, which asks WPF for a new measure and a new render. MeasureOverride returns a fixed size
 * built from Theme constants and Scale. OnRender computes the x positions from left to right
 * (rail, left column, sparkline, right column), then draws line one, line two and, when DetailLine
 * is on, line three. The width is reduced when SparkColumn is off and the height when DetailLine
 * is off, so the measured box always matches what OnRender lays out.
 */
using System.Windows;
using System.Windows.Media;
using TradingOverlay.Design;

namespace TradingOverlay.Controls;

/// <summary>
/// One ticker on the panel, measured and drawn from its <see cref="RowView"/> with Theme's sizes,
/// faces and colours, every size times <see cref="Scale"/>. Line one holds the symbol and the price,
/// line two the tag, caption and change, line three the extended-hours price and the day range; the
/// sparkline spans lines one and two between the columns.
/// </summary>
public sealed class TickerRow : FrameworkElement
{
    private double _scale = 1;
    private bool _detailLine = true;
    private bool _sparkColumn = true;
    private RowView? _view;

    /// <summary>
    /// Setters do not compare against the old value, so any assignment, even an unchanged one,
    /// invalidates the row.
    /// </summary>
    public double Scale { get => _scale; set { _scale = value; Changed(); } }
    public bool DetailLine { get => _detailLine; set { _detailLine = value; Changed(); } }
    public bool SparkColumn { get => _sparkColumn; set { _sparkColumn = value; Changed(); } }

    public RowView? View
    {
        get => _view;
        set
        {
            _view = value;
            // A null view also clears the tooltip.
            ToolTip = value?.Tooltip;
            Changed();
        }
    }

    private void Changed()
    {
        // Measure is invalidated because Scale, DetailLine and SparkColumn change the size. Render
        // is invalidated as well because a new View keeps the size the same but changes what is
        // drawn.
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// availableSize is ignored, so the row asks for the same box however much space it is offered.
    /// For example, at Scale 2 with DetailLine off, the height is 2 × (LineOneHeight +
    /// LineTwoHeight).
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(
        (Theme.RowWidth - (SparkColumn ? 0 : Theme.SparkGap + Theme.SparkWidth)) * Scale,
        (Theme.LineOneHeight + Theme.LineTwoHeight + (DetailLine ? Theme.LineThreeHeight : 0)) * Scale);

    protected override void OnRender(DrawingContext dc)
    {
        // Transparent, so the whole row box takes the mouse and its tooltip, not only the drawn marks.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (View is not { } view) return;
        // PixelsPerDip is passed to every text call so glyphs are shaped for the monitor the row
        // is on.
        double s = Scale, dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double lineOne = Theme.LineOneHeight * s, lineTwo = Theme.LineTwoHeight * s, lineThree = Theme.LineThreeHeight * s;
        double left = (Theme.RailWidth + Theme.RailGap) * s, leftEnd = left + Theme.LeftColumn * s;
        double spark = leftEnd + Theme.SparkGap * s;
        // With the sparkline hidden, the right column starts straight after leftEnd. That shifts
        // it left by SparkGap + SparkWidth, the same amount MeasureOverride takes off the width.
        double right = (SparkColumn ? spark + Theme.SparkWidth * s : leftEnd) + Theme.RightGap * s;
        double end = right + Theme.RightColumn * s;
        Color direction = Theme.ForDirection(view.Direction);
        Brush directionBrush = Theme.Frozen(direction);
        // A dimmed view mutes every numeral: the price, the extended-hours price, the range ends
        // and the range marker.
        Brush numeral = view.Dimmed ? Theme.NumeralMuted : Theme.Numeral;

        // These helpers multiply by s themselves, so callers pass unscaled Theme sizes. The direct
        // Theme.FitTracked and DrawTracked calls pass sizes that are already scaled.
        FormattedText Text(string text, Typeface face, double size, Brush brush) => Theme.Text(text, face, size * s, brush, dpi);
        double Space(Typeface face, double size) => Theme.MeasureTracked(" ", face, size * s, 0, dpi);
        // Texts sit in the middle of their line.
        double Middle(FormattedText text, double top, double height) => top + (height - text.Height) / 2;

        // The rail uses RenderSize.Height, so it also runs down line three when that line is
        // shown.
        dc.DrawRectangle(directionBrush, null, new Rect(0, 0, Theme.RailWidth * s, RenderSize.Height));

        // Left column: the symbol, then the tag and as much of the caption as fits.
        string symbol = Theme.FitTracked(view.Symbol, Theme.SymbolFace, Theme.SymbolSize * s, Theme.SymbolTracking * s, leftEnd - left, dpi);
        Theme.DrawTracked(dc, symbol, Theme.SymbolFace, Theme.SymbolSize * s, Theme.Numeral,
            new Point(left, Middle(Text(symbol, Theme.SymbolFace, Theme.SymbolSize, Theme.Numeral), 0, lineOne)),
            Theme.SymbolTracking * s, dpi);
        // The caption's top is computed once so the tag and the caption sit on the same vertical
        // position.
        double captionTop = Middle(Text(view.Caption, Theme.CaptionFace, Theme.CaptionSize, Theme.Legend), lineOne, lineTwo);
        double x = left;
        if (view.Tag is { } tag)
        {
            var tagBrush = Theme.Frozen(view.TagKind switch
            {
                TagKind.Delayed => Theme.TagDelayed,
                TagKind.Stale => Theme.TagStale,
                TagKind.Backup => Theme.TagBackup,
                TagKind.Error => Theme.TagError,
                _ => Theme.TagMuted,
            });
            // x moves on by the value DrawTracked returns plus one space, so the caption starts
            // after the tag and is fitted to what remains, leftEnd - x.
            x += Theme.DrawTracked(dc, tag, Theme.CaptionFace, Theme.CaptionSize * s, tagBrush, new Point(x, captionTop),
                Theme.CaptionTracking * s, dpi) + Space(Theme.CaptionFace, Theme.CaptionSize);
        }
        string caption = Theme.FitTracked(view.Caption, Theme.CaptionFace, Theme.CaptionSize * s, Theme.CaptionTracking * s, leftEnd - x, dpi);
        Theme.DrawTracked(dc, caption, Theme.CaptionFace, Theme.CaptionSize * s, Theme.Legend, new Point(x, captionTop),
            Theme.CaptionTracking * s, dpi);

        // The sparkline over lines one and two; extended-hours stretches fainter.
        if (SparkColumn && view.Spark is { Points.Count: > 1 } line)
        {
            double width = Theme.SparkWidth * s, height = lineOne + lineTwo;
            // Vertex coordinates are fractions of the spark box. For example, (0.5, 0.25) maps to
            // half of SparkWidth × s to the right of spark and a quarter of the height of lines
            // one and two down from the top.
            Point At(SparkVertex v) => new(spark + v.X * width, v.Y * height);
            if (line.BaselineY is double baseline)
                dc.DrawLine(new Pen(Theme.LegendFaint, s) { DashStyle = DashStyles.Dot },
                    new Point(spark, baseline * height), new Point(spark + width, baseline * height));
            var pen = new Pen(directionBrush, s) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var faint = new Pen(Theme.Frozen(Theme.WithAlpha(direction, 128)), s) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // A segment is drawn faint when either of its endpoints is an extended-hours point.
            for (int i = 1; i < line.Points.Count; i++)
                dc.DrawLine(line.Points[i - 1].Extended || line.Points[i].Extended ? faint : pen,
                    At(line.Points[i - 1]), At(line.Points[i]));
        }

        // Right column, right-aligned: the price with its unit on the baseline, then the change.
        var price = Text(view.PriceText, Theme.NumeralFace, Theme.PriceSize, numeral);
        double priceTop = Middle(price, 0, lineOne), priceEnd = end;
        if (view.Unit is { } unitText)
        {
            var unit = Text(unitText, Theme.UnitFace, Theme.UnitSize, Theme.Legend);
            // The unit is right-aligned at end, and its top is offset by the difference in
            // baselines so both texts share the price's baseline. The price then ends one space
            // before the unit.
            dc.DrawText(unit, new Point(end - unit.Width, priceTop + price.Baseline - unit.Baseline));
            priceEnd -= unit.Width + Space(Theme.UnitFace, Theme.UnitSize);
        }
        dc.DrawText(price, new Point(priceEnd - price.Width, priceTop));
        // OfType drops nulls, so a missing change or percent leaves no stray space. When both are
        // missing the string is empty and nothing is drawn.
        if (string.Join(" ", new[] { view.ChangeText, view.PercentText }.OfType<string>()) is { Length: > 0 } changeText)
        {
            var change = Text(changeText, Theme.ChangeFace, Theme.ChangeSize, directionBrush);
            dc.DrawText(change, new Point(end - change.Width, Middle(change, lineOne, lineTwo)));
        }

        if (!DetailLine) return;
        // Line three: the extended-hours label, price and percent from the left column on, and the
        // day range across the right column with a marker where the price stands.
        double detailTop = lineOne + lineTwo;
        x = left;
        // Parts go in this order, and a null part is skipped without moving x.
        foreach (var (part, brush) in new (string?, Brush)[]
                 {
                     (view.ExtLabel, Theme.Legend), (view.ExtPriceText, numeral),
                     (view.ExtPercentText, Theme.Frozen(Theme.ForDirection(view.ExtDirection))),
                 })
        {
            if (part is null) continue;
            var text = Text(part, Theme.DetailFace, Theme.DetailSize, brush);
            dc.DrawText(text, new Point(x, Middle(text, detailTop, lineThree)));
            x += text.Width + Space(Theme.DetailFace, Theme.DetailSize);
        }
        // A range is drawn only when both ends are known.
        if (view.LowText is null || view.HighText is null) return;
        var low = Text(view.LowText, Theme.DetailFace, Theme.DetailSize, numeral);
        var high = Text(view.HighText, Theme.DetailFace, Theme.DetailSize, numeral);
        dc.DrawText(low, new Point(right, Middle(low, detailTop, lineThree)));
        dc.DrawText(high, new Point(end - high.Width, Middle(high, detailTop, lineThree)));
        double gap = Space(Theme.DetailFace, Theme.DetailSize);
        double trackStart = right + low.Width + gap, trackEnd = end - high.Width - gap, trackY = detailTop + lineThree / 2;
        // When the low and high texts plus their gaps fill the right column, there is no room for
        // a track, so neither the track nor the marker is drawn.
        if (trackEnd <= trackStart) return;
        dc.DrawLine(new Pen(Theme.LegendFaint, s), new Point(trackStart, trackY), new Point(trackEnd, trackY));
        if (view.RangePosition is double position)
        {
            // The position is interpolated along the track. For example, 0.5 puts the marker at
            // the midpoint, drawn rail-wide and DetailSize tall, centred on trackY.
            double markerX = trackStart + position * (trackEnd - trackStart);
            dc.DrawRectangle(numeral, null, new Rect(markerX - Theme.RailWidth * s / 2, trackY - Theme.DetailSize * s / 2,
                Theme.RailWidth * s, Theme.DetailSize * s));
        }
    }
}
