using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TradingOverlay.Market;

public sealed record SymbolMatch(string Symbol, string Name, string Exchange, string Type);

/// <summary>
/// Bundles an exact match, suggestions and an optional error into one lookup reply.
/// </summary>
public sealed record LookupResult(InstrumentInfo? Exact, IReadOnlyList<SymbolMatch> Suggestions, string? Error);
