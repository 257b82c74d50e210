using TradingOverlay.Market;

namespace TradingOverlay.Configuration;

/// <summary>Everything the overlay remembers between runs, saved by <see cref="ConfigStore"/>.</summary>
public sealed class AppConfig
{
    /// <summary>The watch list in display order; the defaults are the preview's regular board.</summary>
    public List<string> Symbols { get; set; } = ["SPY", "AAPL", "NVDA", "SHOP.TO", "^GSPC", "ES=F", "USDCAD=X", "BTC-USD"];

    public bool ShowChange { get; set; } = true;
    public bool ShowSparkline { get; set; } = true;
    public bool ShowExtendedHours { get; set; } = true;
    public bool ShowDayRange { get; set; } = true;

    public double Scale { get; set; } = 1;
    /// <summary>The locked panel's backdrop; 0.94 is the preview's alpha of 239.</summary>
    public double ScrimOpacity { get; set; } = 0.94;
    public double Opacity { get; set; } = 1;

    /// <summary>Click-through while locked.</summary>
    public bool ClickThrough { get; set; } = true;

    /// <summary>The panel's saved position in DIPs; NaN until it has been placed.</summary>
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;

    public bool OverlayVisible { get; set; } = true;

    /// <summary>The Finnhub API key as <see cref="SecretStore.Protect"/> left it; null when there is none.</summary>
    public string? FinnhubKeyProtected { get; set; }

    /// <summary>Brings every value into the range the Settings window offers, and returns this.</summary>
    public AppConfig Clamp()
    {
        Scale = Math.Clamp(double.IsFinite(Scale) ? Scale : 1, 0.5, 3);
        ScrimOpacity = Math.Clamp(double.IsFinite(ScrimOpacity) ? ScrimOpacity : 0.94, 0, 1);
        Opacity = Math.Clamp(double.IsFinite(Opacity) ? Opacity : 1, 0.1, 1);
        Symbols = NormalizeSymbols(Symbols ?? []);
        return this;
    }

    /// <summary>Normalised symbols in their order, without empty ones or repeats in any case.</summary>
    public static List<string> NormalizeSymbols(IEnumerable<string> symbols)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return symbols.Select(SymbolRules.Normalize).Where(s => s.Length > 0 && seen.Add(s)).ToList();
    }
}
