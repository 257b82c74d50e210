using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace TradingOverlay.Interop;

/// <summary>Ctrl+Alt+T anywhere in Windows, registered on the overlay's own window.</summary>
internal sealed class GlobalHotKey : IDisposable
{
    private const int Id = 0x5454;
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
    private const uint VK_T = 0x54;

    private readonly HwndSource _source;
    private readonly Action _pressed;

    public GlobalHotKey(HwndSource source, Action pressed)
    {
        _source = source;
        _pressed = pressed;
        _source.AddHook(WndProc);
        // Fails when another program holds the combination.
        IsRegistered = RegisterHotKey(source.Handle, Id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_T);
    }

    public bool IsRegistered { get; private set; }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam == Id)
        {
            handled = true;
            _pressed();
        }
        return 0;
    }

    public void Dispose()
    {
        if (IsRegistered) UnregisterHotKey(_source.Handle, Id);
        IsRegistered = false;
        _source.RemoveHook(WndProc);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hwnd, int id);
}
