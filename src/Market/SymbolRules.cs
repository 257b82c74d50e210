using System.Text.RegularExpressions;

namespace TradingOverlay.Market;

/// <summary>
/// Policy for which instruments the overlay will track and how they're labelled, kept free of I/O.
/// </summary>
public static partial class SymbolRules
{
    /// <summary>
    /// Comparison ignores case, so "nms" also matches.
    /// </summary>
    private static readonly HashSet<string> UsEquityExchanges = new(StringComparer.OrdinalIgnoreCase)
    {
        // NASDAQ venues, NYSE venues, and NYSE American / Arca / Cboe BZX.
        "NMS", "NGM", "NCM", "NAS", "NYQ", "NYS", "ASE", "PCX", "BTS", "BATS",
    };

    private static readonly HashSet<string> CanadianExchanges = new(StringComparer.OrdinalIgnoreCase)
    {
        "TOR", "VAN", "CNQ", "NEO",
    };

    /// <summary>Trims and upper-cases; tickers are case-insensitive but displayed consistently.</summary>
    public static string Normalize(string? raw) => (raw ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Accepts an equity ticker ("AAPL", "BRK-B"), a dotted share class ("BRK.B"), or an ETF,
    /// optionally with a Yahoo index "^" prefix.
    /// </summary>
    [GeneratedRegex(@"^\^?[A-Z0-9][A-Z0-9.\-=&]{0,23}$", RegexOptions.CultureInvariant)]
    private static partial Regex SyntaxPattern();

    /// <summary>
    /// The pattern is case-sensitive uppercase with no surrounding spaces, so pass Normalize
    /// output: "BRK-B" passes, "brk-b" fails. Up to 25 characters including the caret.
    /// </summary>
    public static bool IsValidSyntax(string symbol) => SyntaxPattern().IsMatch(symbol);

    /// <summary>
    /// True for a stock or ETF whose exchange is one of the known US listing venues; a missing
    /// exchange does not qualify.
    /// </summary>
    public static bool IsUsListedEquity(string? quoteType, string? exchange)
    {
        // A null exchange becomes the empty string, which is never in the set.
        return (quoteType is "EQUITY" or "ETF") && UsEquityExchanges.Contains(exchange ?? string.Empty);
    }

    /// <summary>Finnhub quotes US shares with the dotted class convention (BRK.B, not BRK-B).</summary>
    public static string ToFinnhubSymbol(string yahooSymbol) => yahooSymbol.Replace('-', '.');

    /// <summary>
    /// Minutes a fallback quote of this instrument should be assumed to be behind real time:
    /// 15 for Canadian stocks, ETFs and funds, 10 for futures, otherwise none.
    /// </summary>
    public static int FallbackDelayMinutes(string? quoteType, string? exchange)
    {
        // Both conditions must hold; other types on Canadian venues fall through, and a FUTURE
        // gets 10 wherever it trades.
        if (CanadianExchanges.Contains(exchange ?? string.Empty)
            && quoteType is "EQUITY" or "ETF" or "MUTUALFUND")
        {
            return 15;
        }

        if (quoteType == "FUTURE")
        {
            return 10;
        }

        // 0 means the quote is taken as real time.
        return 0;
    }

    /// <summary>A human label for the panel's context line.</summary>
    public static string DescribeQuoteType(string quoteType) => quoteType switch
    {
        "EQUITY" => "Stock",
        "ETF" => "ETF",
        "INDEX" => "Index",
        "FUTURE" => "Future",
        "CURRENCY" => "Currency",
        "CRYPTOCURRENCY" => "Crypto",
        "MUTUALFUND" => "Fund",
        _ => quoteType.Length == 0 ? "Instrument" : quoteType,
    };
}
