/*
 * Reads the display layout from Win32 and keeps the host window on the primary display. List
 * collects each monitor's full rectangle and primary flag through EnumDisplayMonitors. ForNumber
 * maps the app's monitor numbers onto that list. KeepHostOnPrimary moves the host window when its
 * centre falls outside the primary display.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace JukeboxBingo.Wpf;

/// <summary>The displays Windows reports; monitor 0 is the primary, 1 the first other screen, and so on.</summary>
public static class Monitors
{
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Laid out like the Win32 MONITORINFO structure: a size field, the monitor rectangle, the
    /// work-area rectangle, then flags.
    /// </summary>
    private struct MonitorInfo
    {
        public int Size;
        public Rect Monitor, Work;
        public uint Flags;
    }

    private delegate bool MonitorCallback(nint monitor, nint dc, nint clip, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorCallback callback, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Rect bounds);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    public static List<MonitorBounds> List()
    {
        List<MonitorBounds> monitors = [];
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            // Win32 requires Size to be set before GetMonitorInfo fills the structure. Flag bit 1
            // marks the primary display.
            MonitorInfo info = new() { Size = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfo(monitor, ref info))
                monitors.Add(new(info.Monitor.Left, info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom, (info.Flags & 1) != 0));
            return true;
        }, 0);
        return monitors;
    }

    /// <summary>
    /// Monitor 0 is the primary, and n is the nth non-primary display in enumeration order. A
    /// number past the end, or a negative number, gives null.
    /// </summary>
    public static MonitorBounds? ForNumber(IEnumerable<MonitorBounds> monitors, int number) =>
        number == 0 ? monitors.FirstOrDefault(m => m.IsPrimary) : monitors.Where(m => !m.IsPrimary).ElementAtOrDefault(number - 1);

    public static MonitorBounds? SecondScreen(IEnumerable<MonitorBounds> monitors) => ForNumber(monitors, 1);

    // Moves the host off the audience screen: its centre must lie on the primary display.
    public static void KeepHostOnPrimary(Window host)
    {
        nint handle = new WindowInteropHelper(host).Handle;
        // Does nothing if the window has no handle yet, no primary display is found, or its
        // rectangle cannot be read.
        if (handle == 0 || ForNumber(List(), 0) is not { } primary || !GetWindowRect(handle, out Rect bounds))
            return;
        int x = (bounds.Left + bounds.Right) / 2, y = (bounds.Top + bounds.Bottom) / 2;
        if (x >= primary.Left && x < primary.Right && y >= primary.Top && y < primary.Bottom)
            return;
        // A maximized window's rectangle covers its current monitor, so it is restored first and
        // measured again.
        bool maximized = host.WindowState == WindowState.Maximized;
        if (maximized)
            host.WindowState = WindowState.Normal;
        GetWindowRect(handle, out bounds);
        // The window keeps its size but is cut down to the primary display, then centred there.
        int width = Math.Min(bounds.Right - bounds.Left, primary.Right - primary.Left);
        int height = Math.Min(bounds.Bottom - bounds.Top, primary.Bottom - primary.Top);
        // 0x0014 combines SWP_NOZORDER and SWP_NOACTIVATE, so the window moves without changing
        // its z-order or activation.
        SetWindowPos(handle, 0, primary.Left + (primary.Right - primary.Left - width) / 2, primary.Top + (primary.Bottom - primary.Top - height) / 2, width, height, 0x0014);
        if (maximized)
            host.WindowState = WindowState.Maximized;
    }
}
