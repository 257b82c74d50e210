/*
 * Draws the overlay and its settings window to PNG files for command-line diagnostic modes instead
 * of running the app. TryRun reads the arguments and picks a mode: a settings capture, synthetic
 * sample boards built by SampleBoard and Walk, or a live capture that runs the real market service
 * for a while and also writes a text summary. Render is the shared path for sample and live
 * boards: it builds one row per ticker, wraps them in a panel over a gradient, lays everything out
 * off-screen and saves a double-resolution PNG. Pump runs a nested dispatcher loop for a fixed
 * time so queued UI and feed work can proceed before a capture. In every mode a failure is written
 * to an error text file in the output folder and the exit code is set to 1.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TradingOverlay.Configuration;
using TradingOverlay.Controls;
using TradingOverlay.Market;
using TradingOverlay.Views;

namespace TradingOverlay.Diagnostics;

/// <summary>
/// Renders boards to PNG for visual inspection only. `--render-preview`
/// supplies representative regular and after-hours session data; `--live <sec>` connects
/// to the configured feeds and captures the real application state after a pause.
/// </summary>
internal static class PreviewRenderer
{
    /// <summary>
    /// Returns true whenever a render mode was recognised, even if it failed; false means no render
    /// flag was found and the caller should start normally. The settings flag is checked first, so
    /// it wins when both flags are given.
    /// </summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        int settingsIndex = Array.FindIndex(args, a => a.Equals("--render-settings", StringComparison.OrdinalIgnoreCase));
        if (settingsIndex >= 0)
        {
            // The argument after the flag is used as the folder with no check for a following
            // flag; without one, the current directory is used.
            string folder = settingsIndex + 1 < args.Length ? args[settingsIndex + 1] : Environment.CurrentDirectory;
            try
            {
                Directory.CreateDirectory(folder);
                RenderSettings(folder);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(folder, "settings-error.txt"), ex.ToString());
                exitCode = 1;
            }
            return true;
        }

        int index = Array.FindIndex(args, a => a.Equals("--render-preview", StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }
        // The next argument is the output folder only if it does not start with "--", so
        // "--render-preview --scale 2" writes to the current directory at scale 2.
        string output = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[index + 1]
            : Environment.CurrentDirectory;
        // Option yields null when the flag is missing or its value does not parse, so the scale
        // defaults to 1.
        double scale = Option(args, "--scale") ?? 1;
        var live = Option(args, "--live");

        try
        {
            Directory.CreateDirectory(output);
            // Live mode needs a numeric value after --live; a missing or unparseable value falls
            // back to the sample renders.
            if (live is { } wait)
            {
                RenderLive(output, TimeSpan.FromSeconds(wait), scale);
            }
            else
            {
                RenderSamples(output, scale);
            }
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(output, "preview-error.txt"), ex.ToString());
            exitCode = 1;
        }
        return true;
    }

    /// <summary>
    /// Only the first occurrence of the flag counts. Invariant culture means "1.5" parses the same
    /// on any locale, and NumberStyles.Float also accepts exponents.
    /// </summary>
    private static double? Option(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length && double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : null;
    }

    /// <summary>
    /// Move is the fractional change from PreviousClose that the synthetic price drifts toward, and
    /// Seed fixes the random walk so repeated runs produce identical images.
    /// </summary>
    private sealed record Sample(
        string Symbol,
        string Name,
        string QuoteType,
        string Exchange,
        string ExchangeName,
        string Currency,
        int PriceHint,
        int Delay,
        bool PrePost,
        TradingPeriods Periods,
        double PreviousClose,
        double Move,
        int Seed);

    private enum Scenario { Regular, AfterHours }

    /// <summary>
    /// Writes four PNGs: the regular board three times (full options, unlocked chrome, and only the
    /// first row option) plus one after-hours board.
    /// </summary>
    private static void RenderSamples(string folder, double scale)
    {
        var regular = new RowOptions(true, true, true, true);
        var (board, now) = SampleBoard(Scenario.Regular);
        Render(Path.Combine(folder, "preview-regular.png"), board, now, regular, scale, false);
        Render(Path.Combine(folder, "preview-unlocked.png"), board, now, regular, scale, unlocked: true);
        Render(Path.Combine(folder, "preview-minimal.png"), board, now, new RowOptions(true, false, false, false), scale, false);

        var (afterHoursBoard, afterHoursNow) = SampleBoard(Scenario.AfterHours);
        Render(Path.Combine(folder, "preview-afterhours.png"), afterHoursBoard, afterHoursNow, regular, scale, false);
    }

    /// <summary>
    /// Builds a board at a fixed instant using a fixed UTC-4 offset. Regular puts now at 14:30,
    /// inside the 9:30–16:00 regular window; AfterHours puts it at 17:40, inside the 16:00–20:00
    /// post window of periods but after the 17:00 end of the toronto post window.
    /// </summary>
    private static (QuoteBoard Board, DateTimeOffset Now) SampleBoard(Scenario scenario)
    {
        var edt = TimeSpan.FromHours(-4);
        var nyMidnight = new DateTimeOffset(2026, 9, 22, 0, 0, 0, edt);
        var now = scenario == Scenario.Regular
            ? nyMidnight.AddHours(14.5) // 14:30 EDT
            : nyMidnight.AddHours(17).AddMinutes(40); // 17:40 EDT

        var periods = new TradingPeriods(
            PreStart: nyMidnight.AddHours(4),
            PreEnd: nyMidnight.AddHours(9.5),
            RegularStart: nyMidnight.AddHours(9.5),
            RegularEnd: nyMidnight.AddHours(16),
            PostStart: nyMidnight.AddHours(16),
            PostEnd: nyMidnight.AddHours(20));
        var toronto = new TradingPeriods(PreStart: nyMidnight.AddHours(8), PreEnd: nyMidnight.AddHours(9.5), RegularStart: nyMidnight.AddHours(9.5), RegularEnd: nyMidnight.AddHours(16), PostStart: nyMidnight.AddHours(16), PostEnd: nyMidnight.AddHours(17));
        // always spans the whole local day, and cryptoDay starts at UTC midnight (20:00 the
        // previous evening at UTC-4), so both windows contain 14:30 and 17:40.
        var always = new TradingPeriods(PreStart: null, PreEnd: null, RegularStart: nyMidnight, RegularEnd: nyMidnight.AddDays(1), PostStart: null, PostEnd: null);
        var utcMidnight = new DateTimeOffset(2026, 9, 22, 0, 0, 0, TimeSpan.Zero);
        var cryptoDay = new TradingPeriods(PreStart: null, PreEnd: null, RegularStart: utcMidnight, RegularEnd: utcMidnight.AddDays(1), PostStart: null, PostEnd: null);

        var samples = new List<Sample>
        {
            new("SPY", "SPDR S&P 500 ETF Trust", "ETF", "PCX", "NYSEArca", "USD", 2, 0, true, periods, 773.50, 0.0041, 11),
            new("AAPL", "Apple Inc.", "EQUITY", "NMS", "NasdaqGS", "USD", 2, 0, true, periods, 338.98, 0.0068, 12),
            new("SHOP.TO", "Shopify Inc.", "EQUITY", "TOR", "Toronto", "CAD", 2, 15, false, toronto, 193.38, 0.074, 13),
            new("^GSPC", "S&P 500", "INDEX", "SNP", "SNP", "USD", 2, 0, false, periods, 7764.70, 0.0031, 14),
            new("ES=F", "E-Mini S&P 500 Dec 26", "FUTURE", "CME", "CME", "USD", 2, 10, false, always, 7831.75, 0.0022, 15),
            new("USDCAD=X", "USD/CAD", "CURRENCY", "CCY", "CCY", "CAD", 4, 0, false, always, 1.4079, -0.0019, 16),
            new("BTC-USD", "Bitcoin USD", "CRYPTOCURRENCY", "CCC", "CCC", "USD", 2, 0, false, cryptoDay, 86195.28, -0.0094, 17)
        };

        if (scenario == Scenario.Regular)
        {
            // Inserted at index 2 only in the regular scenario, giving eight rows there and seven
            // after hours; NVDA is also the only sample that receives a second-stream trade below.
            samples.Insert(2, new("NVDA", "NVIDIA Corporation", "EQUITY", "NMS", "NasdaqGS", "USD", 2, 0, true, periods, 181.20, -0.0142, 18));
        }

        var board = new QuoteBoard();
        // Symbols are registered before any data so each row exists when its chart and snapshot
        // are applied.
        board.SetSymbols(samples.Select(s => s.Symbol), now - TimeSpan.FromMinutes(10));
        board.Feeds.YahooStream = SocketState.Connected;
        board.Feeds.YahooConnectedAt = now - TimeSpan.FromMinutes(10);
        board.Feeds.YahooLastMessageAt = now;
        board.Feeds.RestLastSuccessAt = now;

        foreach (var sample in samples)
        {
            // Futures, currencies and crypto are always Regular. Other samples are Regular inside
            // their regular window, Post only if PrePost and the periods report Post, and
            // otherwise Closed. At 17:40, SPY becomes Post while SHOP.TO and ^GSPC become Closed.
            bool regularOpen = sample.Periods.Covers(now) && sample.Periods.SessionAt(now) == MarketSession.Regular;
            var session = sample.QuoteType is "FUTURE" or "CURRENCY" or "CRYPTOCURRENCY"
                ? MarketSession.Regular
                : regularOpen
                    ? MarketSession.Regular
                    : sample.PrePost && sample.Periods.SessionAt(now) == MarketSession.Post ? MarketSession.Post : MarketSession.Closed;
            var walk = Walk(sample, now);
            var regularEnd = sample.Periods.RegularEnd;
            // Only points inside the regular window feed the last price and the day high and low;
            // regularWalk[^1] needs at least one such point.
            var regularWalk = walk.Where(p => p.Time >= sample.Periods.RegularStart && p.Time < regularEnd).ToList();
            var last = regularWalk[^1];
            // A post price exists only for PrePost samples whose walk reached RegularEnd, which
            // with these samples happens only in the after-hours scenario.
            SparkPoint? post = sample.PrePost && walk[^1].Time >= regularEnd ? walk[^1] : null;
            var info = new InstrumentInfo(sample.Symbol, sample.Name, sample.QuoteType, sample.Exchange, sample.ExchangeName, sample.Currency, sample.PriceHint, sample.Delay, sample.PrePost);
            // The percent is change over PreviousClose times 100, e.g. a last price 1% above the
            // close yields 1.
            double change = last.Price - sample.PreviousClose;
            var snapshot = new QuoteSnapshot(
                info,
                session,
                last.Price,
                change,
                change / sample.PreviousClose * 100,
                last.Time,
                sample.PreviousClose,
                regularWalk.Max(p => p.Price),
                regularWalk.Min(p => p.Price),
                null,
                null,
                post?.Price,
                post?.Time);
            // The chart is stamped 40 seconds before now and the snapshot 20 seconds before, so
            // the snapshot is the more recent input for the row.
            board.ApplyChart(sample.Symbol, new ChartData(snapshot, walk, sample.Periods), now - TimeSpan.FromSeconds(40));
            board.ApplySnapshot(snapshot, now - TimeSpan.FromSeconds(20));
            if (sample.Symbol == "NVDA")
            {
                board.Feeds.FinnhubEnabled = true;
                board.Feeds.FinnhubStream = SocketState.Connected;
                // A streaming tick three minutes old is applied and the clock evaluated before a
                // trade one second old arrives 0.37 below the last price, so the NVDA row shows
                // the trade stream as the newer source with a different price.
                board.ApplyYahooTick(new YahooPricing("NVDA", last.Price, now - TimeSpan.FromMinutes(3), 8, 1, change, null, null, null, null, 2), now - TimeSpan.FromMinutes(3));
                board.EvaluateClock(now);
                board.ApplyFinnhubTrade("NVDA", new FinnhubTrade("NVDA", last.Price - 0.37, now - TimeSpan.FromSeconds(1)), now - TimeSpan.FromSeconds(1));
            }
        }
        // Re-evaluates every row at the render instant so statuses and ages match now.
        board.EvaluateClock(now);
        return (board, now);
    }

    /// <summary>
    /// Produces deterministic 5-minute points. The price starts 15% of the way toward target and
    /// each step closes 3.5% of the remaining gap plus noise of up to ±0.11% of PreviousClose. For
    /// SPY, target is 773.50 × 1.0041 ≈ 776.67, the start is about 773.98, and noise is at most
    /// about ±0.85.
    /// </summary>
    private static List<SparkPoint> Walk(Sample sample, DateTimeOffset now)
    {
        var random = new Random(sample.Seed);
        var p = sample.Periods;
        var start = sample.PrePost ? p.First : p.RegularStart;
        var end = sample.PrePost ? p.Last : p.RegularEnd;
        // The walk stops at now if the session is still running, otherwise one step before its
        // end. SHOP.TO at 17:40 uses RegularEnd because PrePost is false, so its last point is
        // 15:55.
        var evalEnd = now < end ? now : end - TimeSpan.FromMinutes(5);
        double target = sample.PreviousClose * (1 + sample.Move);
        double price = sample.PreviousClose * (1 + sample.Move * 0.15);
        var points = new List<SparkPoint>();
        for (var t = start; t <= evalEnd; t += TimeSpan.FromMinutes(5))
        {
            double step = (random.NextDouble() - 0.5) * sample.PreviousClose * 0.0022;
            price += (target - price) * 0.035 + step;
            points.Add(new SparkPoint(t, Math.Round(price, sample.PriceHint)));
        }
        return points;
    }

    /// <summary>
    /// Starts the real market service on the current dispatcher with the saved symbols and key,
    /// lets it run for the wait, then renders the board and writes a per-row text dump next to the
    /// image.
    /// </summary>
    private static void RenderLive(string folder, TimeSpan wait, double scale)
    {
        var config = ConfigStore.Load();
        var market = new MarketDataService(Dispatcher.CurrentDispatcher);
        market.SetSymbols(config.Symbols);
        market.SetFinnhubKey(SecretStore.TryUnprotect(config.FinnhubKeyProtected));
        market.Start();

        int ticks = 0;
        var priceChanges = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var lastPrice = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        // Counts every dirty row as an update; a price change is counted only once a previous
        // price has been recorded for that symbol, so the first sighting never counts.
        market.BoardChanged += dirty =>
        {
            ticks += dirty.Count;
            foreach (var symbol in dirty)
            {
                double? price = market.Board.Find(symbol)?.Price;
                if (lastPrice.TryGetValue(symbol, out var previous) && previous != price)
                {
                    priceChanges[symbol] = priceChanges.GetValueOrDefault(symbol) + 1;
                }
                lastPrice[symbol] = price;
            }
        };
        // Lifetime timers keep the hidden framework frame from completing; the
        // measured window must expire on its own.
        Pump(wait);
        // Taken after the pump so the ages in the image and the text are measured from the end of
        // the wait.
        var now = DateTimeOffset.UtcNow;
        var options = new RowOptions(config.ShowChange, config.ShowSparkline, config.ShowExtendedHours, config.ShowDayRange);
        Render(Path.Combine(folder, "preview-live.png"), market.Board, now, options, scale, false);

        var lines = new System.Text.StringBuilder();
        lines.AppendLine($"Rendered {TimeText.Clock(now)} after {wait.TotalSeconds:0}s; {ticks} row updates.");
        foreach (var line in market.DescribeFeeds())
        {
            lines.AppendLine(line);
        }
        lines.AppendLine();
        foreach (var state in market.Board.Tickers)
        {
            var view = RowPresenter.Build(state, options, now);
            // One fixed-width line per ticker; missing texts print "-" and missing timestamps
            // print "never", and an error is appended only when present.
            lines.AppendLine($"{state.Symbol,-9} {view.PriceText,12} {view.Unit ?? string.Empty,-3} {view.ChangeText ?? "-",10} {view.PercentText ?? "-",8}  status={state.Status,-7} session={state.Session,-8} source={state.ActiveSource,-7} delay={state.Info?.DelayMinutes}m tag={view.Tag ?? "-"} ext={view.ExtLabel} {view.ExtPriceText} {view.ExtPercentText} H={view.HighText} L={view.LowText} priceChanges={priceChanges.GetValueOrDefault(state.Symbol)} spark={state.Spark.Count} heard={(state.LastHeardAt is { } h ? TimeText.Ago(h, now) : "never")} yahooTick={(state.YahooTickAt is { } y ? TimeText.Ago(y, now) : "never")}" + (state.Error is null ? string.Empty : " error=" + state.Error));
        }
        File.WriteAllText(Path.Combine(folder, "preview-live.txt"), lines.ToString());
        market.Dispose();
    }

    /// <summary>
    /// Blocks the caller for the duration while still processing dispatcher work such as feed
    /// callbacks and layout. The timer stops itself so it fires once, and ending the frame returns
    /// control from PushFrame.
    /// </summary>
    private static void Pump(TimeSpan duration)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = duration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Captures the settings window with default clamped settings. Sample prices are copied into
    /// the service's board so the symbol list shows values, and the window is placed 3000 pixels
    /// off the virtual screen without activation or a taskbar entry.
    /// </summary>
    private static void RenderSettings(string folder)
    {
        var config = new AppConfig().Clamp();
        using var market = new MarketDataService(Dispatcher.CurrentDispatcher);
        market.SetSymbols(config.Symbols);
        var (board, _) = SampleBoard(Scenario.Regular);
        var now = DateTimeOffset.UtcNow;
        foreach (var state in board.Tickers)
        {
            if (state.Info is not null)
            {
                // Only rows with instrument info are copied, and only their info and price carry
                // over; change, range and extended fields stay null.
                market.Board.ApplySnapshot(new QuoteSnapshot(
                    state.Info,
                    MarketSession.Regular,
                    state.Price,
                    null,
                    null,
                    now,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null), now);
            }
        }
        var overlay = new OverlayWindow(config, market);
        var settings = new SettingsWindow(config, market, overlay)
        {
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = SystemParameters.VirtualScreenLeft - 3000,
            Top = SystemParameters.VirtualScreenTop - 3000
        };
        // The window is frameless + transparent, so a render has no opaque
        // background. Composite it onto white.
        try
        {
            settings.Show();
            // Gives the window time to load and lay out so ActualWidth and ActualHeight are set
            // before sizing the bitmap.
            Pump(TimeSpan.FromMilliseconds(400));
            var content = (FrameworkElement)settings.Content!;
            // 144 DPI is 1.5 × 96, so content drawn in layout units fills the bitmap sized at 1.5
            // times its pixel dimensions. The white backing is drawn in the same units before the
            // content.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth * 1.5), (int)Math.Ceiling(content.ActualHeight * 1.5), 144, 144, PixelFormats.Pbgra32);
            var backing = new DrawingVisual();
            using (var dc = backing.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, content.ActualWidth, content.ActualHeight));
            }
            bitmap.Render(backing);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(folder, "settings.png"));
            encoder.Save(file);
        }
        finally
        {
            // Closes the window even if the capture throws.
            settings.Close();
        }
    }

    /// <summary>
    /// Builds one TickerRow per ticker in board order; every row after the first gets a top gap of
    /// RowGap times scale.
    /// </summary>
    private static void Render(string path, QuoteBoard board, DateTimeOffset now, RowOptions options, double scale, bool unlocked)
    {
        var rows = new StackPanel();
        foreach (var state in board.Tickers)
        {
            rows.Children.Add(new TickerRow
            {
                Scale = scale,
                DetailLine = options.HasDetailLine,
                SparkColumn = options.ShowSparkline,
                Margin = new Thickness(0, rows.Children.Count == 0 ? 0 : Design.Theme.RowGap * scale, 0, 0),
                View = RowPresenter.Build(state, options, now)
            });
        }
        var body = new StackPanel();
        body.Children.Add(rows);
        // The hint line appears only in the unlocked variant.
        if (unlocked)
        {
            body.Children.Add(new TextBlock
            {
                Text = "drag to move  ·  right-click for settings  ·  L+R to lock",
                Foreground = Design.Theme.EditEdge,
                FontFamily = new FontFamily("Bahnschrift Light SemiCondensed"),
                FontSize = 9.5 * Math.Max(1, scale * 0.9),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
                Opacity = 0.9
            });
        }
        // The unlocked variant differs in panel alpha (238 instead of 239) and uses the edit
        // border color instead of the hairline.
        var panel = new Border
        {
            Background = Design.Theme.Frozen(Design.Theme.WithAlpha(Design.Theme.Panel, (byte)(unlocked ? 238 : 239))),
            BorderBrush = unlocked ? Design.Theme.EditEdge : Design.Theme.Hairline,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(Design.Theme.PanelCorner),
            Padding = new Thickness(14, 12, 16, 12),
            Child = body
        };
        // The composite mimics the desktop so the render is legible as-is.
        var composite = new Grid
        {
            Background = new LinearGradientBrush(Color.FromRgb(43, 76, 126), Color.FromRgb(201, 214, 232), new Point(0, 0), new Point(1, 1)),
            Children = { panel }
        };
        // The 28-unit margin leaves a band of gradient visible around the panel.
        panel.Margin = new Thickness(28);

        TextOptions.SetTextFormattingMode(composite, TextFormattingMode.Ideal);
        // Nothing hosts these elements in a window, so layout is run explicitly: an infinite
        // measure lets the content choose its own size, and arranging at DesiredSize gives
        // ActualWidth and ActualHeight their values.
        composite.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        composite.Arrange(new Rect(composite.DesiredSize));
        composite.UpdateLayout();

        // 192 DPI is twice 96, so the PNG has double the pixel dimensions of the laid-out
        // composite.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(composite.ActualWidth * 2), (int)Math.Ceiling(composite.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(composite);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
