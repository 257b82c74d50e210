using TradingOverlay.Design;

namespace TradingOverlay.Controls;

/// <summary>The texts that go into each cell of a ticker row.</summary>
public sealed record RowView(
    string Symbol,
    string Caption,
    string? Tag,
    TagKind TagKind,
    string PriceText,
    string? Unit,
    Direction Direction,
    string? ChangeText,
    string? PercentText,
    string? ExtLabel,
    string? ExtPriceText,
    string? ExtPercentText,
    Direction ExtDirection,
    string? HighText,
    string? LowText,
    double? RangePosition,
    SparkView? Spark,
    bool Dimmed,
    string? Tooltip);
