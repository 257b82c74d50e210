using System;
using System.Collections.Generic;

namespace TradingOverlay.Market;

public sealed record SymbolMatch(string Symbol, string Name, string Exchange, string Type);

/// <summary>
/// Bundles an exact match, suggestions and an optional error into one lookup reply.
/// </summary>
public sealed record LookupResult(InstrumentInfo? Exact, IReadOnlyList<SymbolMatch> Suggestions, string? Error);
