/*
 * Checks that settings saved through ConfigStore load back unchanged, that a truncated settings
 * file falls back to the defaults and is logged, and that Clamp pulls values into range and tidies
 * the symbol list. Each test instance points XDG_DATA_HOME at a fresh temporary directory before
 * any test body runs. Dispose restores the variable and deletes that directory, so the real
 * settings are never read or written.
 */
using TradingOverlay.Configuration;

namespace TradingOverlay.Tests;

public sealed class SettingsTests : IDisposable
{
    // The runtime finds the local application data folder through XDG_DATA_HOME on Linux.
    private readonly string _home = Directory.CreateTempSubdirectory("overlay-").FullName;
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the value before it is
    /// overridden; if it was unset, restoring null removes the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var config = new AppConfig
        {
            Symbols = ["BTC-USD", "^GSPC"], ShowSparkline = false, Scale = 1.75, ScrimOpacity = 0.5,
            ClickThrough = false, Top = 120, OverlayVisible = false, FinnhubKeyProtected = "AQAAAA==",
        };
        ConfigStore.Save(config);
        var loaded = ConfigStore.Load();

        Assert.True(File.Exists(Path.Combine(_home, "TradingOverlay", "settings.json")));
        Assert.Equal(["BTC-USD", "^GSPC"], loaded.Symbols);
        // ShowChange and Opacity are never set above, so true and 1.0 are expected as defaults
        // that survive the round trip.
        Assert.Equal((false, true, 1.75, 0.5, 1.0, false), (loaded.ShowSparkline, loaded.ShowChange, loaded.Scale,
            loaded.ScrimOpacity, loaded.Opacity, loaded.ClickThrough));
        // Left is never set either; comparing NaN works here because tuple equality uses
        // double.Equals, which treats NaN as equal to NaN, unlike ==.
        Assert.Equal((double.NaN, 120.0, false, "AQAAAA=="), (loaded.Left, loaded.Top, loaded.OverlayVisible, loaded.FinnhubKeyProtected));
    }

    [Fact]
    public void UnreadableSettingsLoadTheDefaultsAndAreLogged()
    {
        Directory.CreateDirectory(Path.Combine(_home, "TradingOverlay"));
        // The JSON stops after a property name, so it cannot be parsed.
        File.WriteAllText(Path.Combine(_home, "TradingOverlay", "settings.json"), "{\"Scale\": ");
        var loaded = ConfigStore.Load();

        Assert.Equal(new AppConfig().Symbols, loaded.Symbols);
        // These are the AppConfig defaults expected in place of the unreadable file.
        Assert.Equal((1.0, 0.94, true), (loaded.Scale, loaded.ScrimOpacity, loaded.ShowChange));
        Assert.True(double.IsNaN(loaded.Left));
        Assert.Contains("Settings could not be read", File.ReadAllText(Path.Combine(_home, "TradingOverlay", "overlay.log")));
    }

    [Fact]
    public void ClampKeepsTheSlidersRangesAndNormalisesSymbols()
    {
        // Scale 9 is pulled down to 3, ScrimOpacity -1 up to 0 and Opacity 0 up to 0.1; symbols
        // are trimmed and upper-cased, the empty entry is dropped and the second AAPL is removed
        // as a duplicate.
        var config = new AppConfig { Scale = 9, ScrimOpacity = -1, Opacity = 0, Symbols = [" aapl", "AAPL", "", "brk-b"] }.Clamp();
        Assert.Equal((3.0, 0.0, 0.1), (config.Scale, config.ScrimOpacity, config.Opacity));
        Assert.Equal(["AAPL", "BRK-B"], config.Symbols);
        // Scale 0.1 is raised to 0.5, the lower bound.
        Assert.Equal(0.5, new AppConfig { Scale = 0.1 }.Clamp().Scale);
    }
}
