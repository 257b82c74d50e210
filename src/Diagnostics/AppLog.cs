using System.IO;
using TradingOverlay.Configuration;
using TradingOverlay.Market;

namespace TradingOverlay.Diagnostics;

/// <summary>overlay.log beside the settings: one time-stamped line an event, from any thread.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>Logs when the lock chord's target is armed or cleared; set by --trace-input.</summary>
    public static bool TraceInput { get; set; }

    /// <summary>Never throws: a log that cannot be written is not worth stopping the overlay for.</summary>
    public static void Write(string message)
    {
        try
        {
            string line = TimeText.Stamp(DateTimeOffset.Now) + "  " + message + Environment.NewLine;
            lock (Gate)
            {
                Directory.CreateDirectory(ConfigStore.Folder);
                File.AppendAllText(Path.Combine(ConfigStore.Folder, "overlay.log"), line);
            }
        }
        catch
        {
        }
    }
}
