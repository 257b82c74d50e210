using System.Collections.Generic;

namespace TradingOverlay.Controls;

/// <summary>Which optional parts of a panel row to display.</summary>
public sealed record RowOptions(
    bool ShowChange,
    bool ShowSparkline,
    bool ShowExtended,
    bool ShowDayRange)
{
    /// <summary>Line 3 is shown whenever either detail part is enabled.</summary>
    public bool HasDetailLine => ShowExtended || ShowDayRange;
}

/// <summary>
/// A single vertex in a <see cref="SparkView"/>'s piecewise-linear path.
/// <c>Extended</c> marks vertices drawn with the extended-hours treatment.
/// </summary>
public readonly record struct SparkVertex(double X, double Y, bool Extended);

/// <summary>A resolved sparkline: a vertex polyline and an optional
/// baseline Y.</summary>
public sealed record SparkView(
    IReadOnlyList<SparkVertex> Points,
    double? BaselineY);
