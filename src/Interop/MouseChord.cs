using System.Runtime.InteropServices;

namespace TradingOverlay.Interop;

/// <summary>
/// Left and right mouse buttons held together over the overlay, seen through a low-level mouse
/// hook because a click-through window gets no mouse input of its own. Clicks are passed on.
/// </summary>
internal sealed class MouseChord : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205;

    private readonly Action _fired;
    // Kept in a field so the collector never frees the callback Windows holds.
    private readonly HookProc _proc;
    private nint _hook;
    private bool _left, _right, _firedThisChord;
    private long _firedAt = long.MinValue / 2;

    public MouseChord(Action fired)
    {
        _fired = fired;
        _proc = OnMouse;
        Install();
    }

    public bool IsInstalled => _hook != 0;

    /// <summary>The window the chord must land on; zero disarms it.</summary>
    public nint Target { get; set; }

    /// <summary>Environment.TickCount64 at the last hook event.</summary>
    public long LastEventTicks { get; private set; } = Environment.TickCount64;

    public bool FiredRecently(int milliseconds) => Environment.TickCount64 - _firedAt < milliseconds;

    public void Reinstall()
    {
        Uninstall();
        Install();
    }

    private void Install()
    {
        _left = _right = _firedThisChord = false;
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        LastEventTicks = Environment.TickCount64;
    }

    private void Uninstall()
    {
        if (_hook != 0) UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            LastEventTicks = Environment.TickCount64;
            bool down = false;
            switch ((int)message)
            {
                case WM_LBUTTONDOWN: _left = down = true; break;
                case WM_LBUTTONUP: _left = false; break;
                case WM_RBUTTONDOWN: _right = down = true; break;
                case WM_RBUTTONUP: _right = false; break;
            }
            // Fires once when the second button goes down, and re-arms once both are up.
            if (!_left && !_right) _firedThisChord = false;
            else if (down && _left && _right && !_firedThisChord && Target != 0 && Over(Target, data))
            {
                _firedThisChord = true;
                _firedAt = Environment.TickCount64;
                _fired();
            }
        }
        return CallNextHookEx(_hook, code, message, data);
    }

    private static bool Over(nint window, nint data)
    {
        var point = Marshal.PtrToStructure<NativeMethods.POINT>(data);
        return NativeMethods.TryGetWindowRect(window, out var rect)
               && point.X >= rect.Left && point.X < rect.Right && point.Y >= rect.Top && point.Y < rect.Bottom;
    }

    public void Dispose() => Uninstall();

    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookType, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
