/*
 * Owns every way the planner window is shown or hidden: a system-wide hotkey caught by a hook on
 * the window's message loop, a notification-area icon with a left-click toggle and a right-click
 * menu, and an optional wait handle whose completions reveal the window from a pool thread. All
 * paths lead to Toggle, Reveal and Hide. These hand the actual placement to the desktop layer, but
 * while an owned modal dialog disables the window they focus that dialog instead. Dispose removes
 * the hooks and makes later calls no-ops.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Point = System.Drawing.Point;

namespace WeekDesk;

// The whole visibility policy: one desktop toggle and one global summon key.
sealed class VisibilityControl : IDisposable {
    const int HotkeyId = 0x5731, WM_HOTKEY = 0x0312;
    const uint CtrlAltNoRepeat = 0x0002u | 0x0001u | 0x4000u;
    readonly Window window; readonly DesktopLayer desktop; readonly IntPtr handle; readonly HwndSource source;
    readonly RegisteredWaitHandle? reopen; readonly NotifyIcon tray; readonly ContextMenuStrip menu; readonly Icon calendar;
    bool disposed;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr hwnd);
    [DllImport("user32.dll")] static extern IntPtr GetLastActivePopup(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flag);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);

    public bool HasHotkey { get; private set; }
    public string HotkeyText { get; private set; }

    /// <summary>
    /// The window's native handle must already exist; before that Handle is zero and FromHwnd
    /// returns null.
    /// </summary>
    public VisibilityControl(Window window, DesktopLayer desktop) {
        this.window = window; this.desktop = desktop;
        handle = new WindowInteropHelper(window).Handle;
        source = HwndSource.FromHwnd(handle); source.AddHook(ReceiveMessage);
        // Tries Ctrl+Alt+K, then W, then P, and keeps the first combination the system accepts;
        // registration fails when another program already holds it. An uppercase letter's
        // character code equals its virtual-key code, so the char converts directly.
        foreach (var letter in "KWP") if (RegisterHotKey(handle, HotkeyId, CtrlAltNoRepeat, letter)) { HasHotkey = true; HotkeyText = "Ctrl + Alt + " + letter; break; }
        // If this last fallback also fails, the tray tooltip reports the shortcut as unavailable.
        if (!HasHotkey && RegisterHotKey(handle, HotkeyId, 0x0002u | 0x0004u | 0x4000u, 0x77)) { HasHotkey = true; HotkeyText = "Ctrl + Shift + F8"; }
        calendar = CreateIcon();
        menu = new ContextMenuStrip();
        menu.Items.Add("显示周计划", null, (_, _) => Reveal());
        var hide = menu.Items.Add("隐藏", null, (_, _) => Hide());
        menu.Items.Add(new ToolStripSeparator());
        // Quit closes the window only while it is enabled; with a modal dialog open it focuses
        // that dialog instead.
        var quit = menu.Items.Add("退出", null, (_, _) => { if (IsWindowEnabled(handle)) window.Close(); else FocusDialog(); });
        menu.Opening += (_, e) => { var enabled = IsWindowEnabled(handle); hide.Enabled = enabled && window.IsVisible; quit.Enabled = enabled; };
        tray = new NotifyIcon { Icon = calendar, ContextMenuStrip = menu, Text = HasHotkey ? "周计划 · 点击或按 " + HotkeyText + " 显示 / 隐藏" : "周计划 · 点击显示 / 隐藏（快捷键不可用）" };
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Toggle(); };
        tray.Visible = true;
        // The wait has no timeout and is not one-shot, so every completion reveals again;
        // BeginInvoke moves each call onto the window's UI thread.
        if (Program.ReopenRequest != null) reopen = ThreadPool.RegisterWaitForSingleObject(Program.ReopenRequest, (_, _) => window.Dispatcher.BeginInvoke(Reveal), null, -1, false);
    }
    IntPtr ReceiveMessage(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam, ref bool handled) {
        // Only this registration's id is consumed; all other messages pass through unhandled.
        if (message == WM_HOTKEY && wparam == new IntPtr(HotkeyId)) { handled = true; Toggle(); }
        return IntPtr.Zero;
    }
    public void Hide() {
        if (disposed || !window.IsVisible) return;
        if (!IsWindowEnabled(handle)) { FocusDialog(); return; }
        desktop.ResetPlacement();
        window.Hide();
    }
    public void Reveal() {
        if (disposed) return;
        if (!IsWindowEnabled(handle)) { FocusDialog(); return; }
        desktop.Reveal();
    }
    /// <summary>
    /// A window that is visible but inactive and covered is revealed rather than hidden. The
    /// shortcut therefore brings a buried planner forward, and only a second press hides it.
    /// </summary>
    public void Toggle() { if (disposed) return; if (window.IsVisible && (window.IsActive || IsExposed())) Hide(); else Reveal(); }
    /// <summary>
    /// Samples three points on the horizontal midline at a quarter, half and three quarters of the
    /// width; a rect from 100,0 to 500,300 checks (200,150), (300,150) and (400,150). Any point
    /// whose root ancestor is another window counts as covered.
    /// </summary>
    bool IsExposed() {
        if (!GetWindowRect(handle, out var rect)) return false;
        var middle = rect.Top + (rect.Bottom - rect.Top) / 2;
        for (var part = 1; part <= 3; part++) {
            var x = rect.Left + (rect.Right - rect.Left) * part / 4;
            var topWindow = WindowFromPoint(new Point(x, middle));
            if (GetAncestor(topWindow, 2) != handle) return false;
        }
        return true;
    }
    void FocusDialog() {
        // GetLastActivePopup returns the owner itself when there is no popup, and that case is
        // skipped.
        var popup = GetLastActivePopup(handle);
        if (popup != IntPtr.Zero && popup != handle) SetForegroundWindow(popup);
    }
    static Icon CreateIcon() {
        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        using var brush = new SolidBrush(System.Drawing.Color.FromArgb(0x08, 0x79, 0x69));
        using var pen = new Pen(System.Drawing.Color.White, 2.2f);
        using var clip = new GraphicsPath();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        clip.AddArc(0, 0, 14, 14, 180, 90); clip.AddArc(17, 0, 14, 14, 270, 90); clip.AddArc(17, 17, 14, 14, 0, 90); clip.AddArc(0, 17, 14, 14, 90, 90);
        clip.CloseFigure(); graphics.FillPath(brush, clip);
        pen.LineJoin = LineJoin.Round; pen.StartCap = pen.EndCap = LineCap.Round;
        graphics.DrawRectangle(pen, 6, 8, 19, 17);
        graphics.DrawLine(pen, 6, 13, 25, 13); graphics.DrawLine(pen, 11, 5, 11, 10); graphics.DrawLine(pen, 20, 5, 20, 10);
        graphics.DrawLines(pen, [new PointF(11, 19), new PointF(14, 22), new PointF(20, 16)]);
        // GetHicon creates an unmanaged icon that FromHandle does not own. The clone keeps its own
        // copy, so the original handle can be destroyed here.
        var handle = bitmap.GetHicon(); try { return (Icon)Icon.FromHandle(handle).Clone(); } finally { DestroyIcon(handle); }
    }
    public void Dispose() {
        // The flag also turns later Hide, Reveal and Toggle calls into no-ops, including reveals
        // already queued on the dispatcher.
        if (disposed) return; disposed = true; reopen?.Unregister(null);
        if (HasHotkey) UnregisterHotKey(handle, HotkeyId);
        if (!source.IsDisposed) source.RemoveHook(ReceiveMessage);
        tray.Visible = false; tray.Dispose(); menu.Dispose(); calendar.Dispose();
    }
    /// <summary>
    /// Field order matches the Win32 RECT that GetWindowRect fills.
    /// </summary>
    struct NativeRect { internal int Left, Top, Right, Bottom; }
}
