using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Toggles click-through across all overlay windows as a unit (Ctrl+Shift+O)
/// and flips the WS_EX_TRANSPARENT style on each overlay window. The hotkey is
/// registered on a host window so it survives an individual overlay window
/// being closed.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ClickThroughManager
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    private const int WM_HOTKEY = 0x0312;
    private const int HOTKEY_ID = 0xC0CE;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint VK_O = 0x4F;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly List<Window> _windows = new();
    /// <summary>
    /// Starts true, so windows are click-through from registration until the first hotkey press.
    /// </summary>
    private bool _clickThrough = true;
    private IntPtr _hotkeyHost;
    private HwndSource? _hwndSource;

    /// <summary>True when the overlay windows are currently click-through.</summary>
    public bool ClickThrough => _clickThrough;

    /// <summary>
    /// Registers a window to be toggled. Apply is deferred until the window's
    /// Loaded event so it already has a window handle.
    /// </summary>
    public void Register(Window w)
    {
        // A closed window has no handle to restyle, so it leaves the list when it closes.
        _windows.Add(w);
        w.Closed += (_, _) => _windows.Remove(w);
        if (w.IsLoaded)
        {
            Apply(w, _clickThrough);
        }
        else
        {
            // The handler reads _clickThrough when Loaded fires, so a toggle made before load is
            // honoured.
            w.Loaded += (_, _) => Apply(w, _clickThrough);
        }
    }

    /// <summary>
    /// Registers Ctrl+Shift+O on the given host window and wires its WndProc hook.
    /// </summary>
    public void InitializeHotkey(Window host)
    {
        _hotkeyHost = new WindowInteropHelper(host).EnsureHandle();
        _hwndSource = HwndSource.FromHwnd(_hotkeyHost);
        _hwndSource?.AddHook(WndProc);
        // The return value is ignored. If the combination is already taken, no WM_HOTKEY ever
        // arrives and click-through stays at its current state.
        RegisterHotKey(_hotkeyHost, HOTKEY_ID, MOD_CONTROL | MOD_SHIFT, VK_O);
    }

    /// <summary>
    /// Unregisters the hotkey. Best-effort: any failure is swallowed since the
    /// process is already shutting down.
    /// </summary>
    public void Shutdown()
    {
        // Zero means InitializeHotkey never ran, so there is nothing to unregister.
        if (_hotkeyHost != IntPtr.Zero)
        {
            try { UnregisterHotKey(_hotkeyHost, HOTKEY_ID); } catch { /* best effort */ }
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // wParam carries the hotkey id. Filtering on it lets other hotkeys on the host pass
        // through untouched.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            _clickThrough = !_clickThrough;
            foreach (var w in _windows)
            {
                Apply(w, _clickThrough);
            }
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Sets or clears WS_EX_TRANSPARENT on a window's extended style, preserving
    /// the layered + toolwindow bits so the window stays click-through-capable
    /// and stays out of the alt-tab list.
    /// </summary>
    private static void Apply(Window w, bool clickThrough)
    {
        var hwnd = new WindowInteropHelper(w).EnsureHandle();
        // EnsureHandle creates the handle if the window doesn't have one yet.
        if (hwnd == IntPtr.Zero) return;
        var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        // always (re)assert WS_EX_LAYERED + TOOLWINDOW so the clear branch below can't drop them
        ex |= WS_EX_LAYERED | WS_EX_TOOLWINDOW;
        if (clickThrough) ex |= WS_EX_TRANSPARENT;
        else ex &= ~WS_EX_TRANSPARENT;
        SetWindowLong(hwnd, GWL_EXSTYLE, ex);
    }
}
