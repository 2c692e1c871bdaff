/*
 * Keeps the planner card on the desktop layer: SendBehind puts the window at the bottom of the
 * z-order without activating it, so it lies under every other window. Reveal brings it forward and
 * activates it for the tray, the hotkey and a second launch; once it then loses activation it goes
 * back behind. ResetPlacement forgets the revealed state before the window hides. The window's
 * native handle must already exist. Dispose detaches the handler and makes later calls no-ops.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WeekDesk;

sealed class DesktopLayer : IDisposable {
    static readonly IntPtr Bottom = new(1), Top = IntPtr.Zero;
    const uint NoSize = 0x0001, NoMove = 0x0002, NoActivate = 0x0010;
    readonly Window window; readonly IntPtr handle;
    bool revealed, disposed;

    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);

    public DesktopLayer(Window window) {
        this.window = window;
        handle = new WindowInteropHelper(window).Handle;
        window.Deactivated += OnDeactivated;
    }
    public void SendBehind() {
        if (disposed) return;
        revealed = false;
        SetWindowPos(handle, Bottom, 0, 0, 0, 0, NoSize | NoMove | NoActivate);
    }
    public void Reveal() {
        if (disposed) return;
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        revealed = true;
        SetWindowPos(handle, Top, 0, 0, 0, 0, NoSize | NoMove);
        window.Activate();
    }
    /// <summary>
    /// Called just before the window hides, so the deactivation that hiding causes does not
    /// reorder a hidden window, and the next show starts from the desktop layer.
    /// </summary>
    public void ResetPlacement() { revealed = false; }
    /// <summary>
    /// Activation passing to an owned dialog keeps the card up, since owned windows follow their
    /// owner down; PlannerWindow sends it behind once the dialog closes.
    /// </summary>
    void OnDeactivated(object? sender, EventArgs e) { if (revealed && window.OwnedWindows.Count == 0) SendBehind(); }
    public void Dispose() {
        if (disposed) return; disposed = true;
        window.Deactivated -= OnDeactivated;
    }
}
