using System.Windows;
using TradingOverlay.Configuration;
using TradingOverlay.Diagnostics;
using TradingOverlay.Market;
using TradingOverlay.Views;
using Forms = System.Windows.Forms;

namespace TradingOverlay;

/// <summary>
/// The program start: the render flags, or the overlay on a market service with its tray icon. The
/// program ends only through Exit, in the tray or on the unlocked panel.
/// </summary>
public static class App
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (PreviewRenderer.TryRun(args, out int exitCode)) return exitCode;
        AppLog.TraceInput = args.Contains("--trace-input", StringComparer.OrdinalIgnoreCase);

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var config = ConfigStore.Load();
        using var market = new MarketDataService(app.Dispatcher);
        market.SetSymbols(config.Symbols);
        market.SetFinnhubKey(SecretStore.TryUnprotect(config.FinnhubKeyProtected));
        market.Start();
        var overlay = new OverlayWindow(config, market);

        SettingsWindow? settings = null;
        void OpenSettings()
        {
            if (settings is null)
            {
                settings = new SettingsWindow(config, market, overlay);
                settings.Closed += (_, _) => settings = null;
                settings.Show();
            }
            if (settings.WindowState == WindowState.Minimized) settings.WindowState = WindowState.Normal;
            settings.Activate();
        }

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Settings…", null, (_, _) => OpenSettings());
        var lockItem = menu.Items.Add("", null, (_, _) => overlay.EditMode = !overlay.EditMode);
        var showItem = menu.Items.Add("", null, (_, _) =>
        {
            if (overlay.IsVisible) overlay.HideOverlay();
            else overlay.ShowOverlay();
        });
        menu.Items.Add("Reset position", null, (_, _) => overlay.ResetPosition());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => app.Shutdown());
        menu.Opening += (_, _) =>
        {
            lockItem.Text = (overlay.EditMode ? "Lock" : "Unlock") + (overlay.HotKeyRegistered ? " (Ctrl+Alt+T)" : "");
            showItem.Text = overlay.IsVisible ? "Hide overlay" : "Show overlay";
        };

        using var tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Trading Overlay",
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => OpenSettings();
        overlay.SummaryChanged += summary => tray.Text = summary;
        overlay.SettingsMenuRequested += OpenSettings;
        overlay.ExitRequested += app.Shutdown;

        overlay.Show();
        app.Run();
        return 0;
    }
}
