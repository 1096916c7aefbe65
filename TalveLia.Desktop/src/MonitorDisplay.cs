/*
 * Reads the monitor list through Win32, moves a window to a saved rectangle, and records a
 * window's current rectangle, monitor and DPI as a MonitorLayout. GetAll builds one
 * MonitorDisplayInfo per monitor from its work area and DPI. Capture prefers the restored (normal)
 * rectangle when the window is maximized or minimized. It picks the monitor from the rectangle
 * actually on screen and matches it to the GetAll result by device name to take its DPI. Apply
 * places the window with SetWindowPos and only then maximizes it, so the maximize starts from the
 * saved rectangle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TalveLia.Desktop;

internal static class MonitorDisplay
{
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, EnumMonitorsProc callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);
    [DllImport("user32.dll")] static extern nint MonitorFromRect(ref NativeRect rect, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] static extern bool GetWindowPlacement(nint window, ref WindowPlacement placement);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);
    /// <summary>
    /// With this flag, a rectangle or window that lies on no monitor resolves to the primary
    /// monitor, so the monitor handle is not zero.
    /// </summary>
    const uint MonitorDefaultToPrimary = 1;
    /// <summary>
    /// These two flags make SetWindowPos change only position and size, keeping the window's
    /// stacking order and not activating it.
    /// </summary>
    const uint SetWindowPosNoZOrder = 0x0004;
    const uint SetWindowPosNoActivate = 0x0010;

    /// <summary>
    /// Monitors whose GetMonitorInfo call fails are skipped. Size comes from the work area, which
    /// excludes the taskbar: a work area of 0,0,1920,1040 gives width 1920 and height 1040. The
    /// primary flag is bit 0 of the monitor flags.
    /// </summary>
    public static IReadOnlyList<MonitorDisplayInfo> GetAll()
    {
        var displays = new List<MonitorDisplayInfo>();
        // The callback runs synchronously inside EnumDisplayMonitors, so the list is complete when
        // the call returns; returning true keeps the enumeration going through every monitor.
        EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref NativeRect _, nint _) =>
        {
            // Size must hold the extended struct size so Win32 also fills DeviceName.
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>(), DeviceName = "" };
            if (GetMonitorInfo(monitor, ref info))
            {
                uint dpiX = 96, dpiY = 96;
                // Type 0 asks for the effective DPI. The out values may be overwritten on failure,
                // so a non-zero result resets both to 96; the catch handles systems whose
                // shcore.dll lacks this export, leaving the 96 defaults.
                try { if (GetDpiForMonitor(monitor, 0, out dpiX, out dpiY) != 0) dpiX = dpiY = 96; }
                catch (EntryPointNotFoundException) { }
                displays.Add(new(info.DeviceName, info.WorkArea.Left, info.WorkArea.Top, info.WorkArea.Right - info.WorkArea.Left, info.WorkArea.Bottom - info.WorkArea.Top, dpiX, dpiY, (info.Flags & 1) != 0));
            }
            return true;
        }, 0);
        return displays;
    }

    /// <summary>
    /// EnsureHandle creates the native window if it does not exist yet, so this works before the
    /// window is shown. Round throws OverflowException for values outside the int range.
    /// </summary>
    public static void Apply(Window window, MonitorRestoredPlacement placement)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        SetWindowPos(handle, 0, Round(placement.Left), Round(placement.Top), Round(placement.Width), Round(placement.Height), SetWindowPosNoActivate | SetWindowPosNoZOrder);
        if (placement.Maximized) window.WindowState = WindowState.Maximized;
    }

    public static MonitorLayout Capture(Window window, string profileId, IEnumerable<MonitorSessionId> sessions)
    {
        var handle = new WindowInteropHelper(window).Handle;
        GetWindowRect(handle, out var actualRect);
        var rect = actualRect;
        // For a maximized or minimized window GetWindowRect gives the current frame, so the
        // restore rectangle is stored instead; if it cannot be read or is empty, the on-screen
        // rectangle is kept.
        if (window.WindowState != WindowState.Normal && TryGetNormalRect(handle, out var normalRect)) rect = normalRect;
        // The monitor comes from the on-screen rectangle, not the normal one, so a maximized
        // window is recorded on the monitor it fills.
        var monitor = MonitorFromRect(ref actualRect, MonitorDefaultToPrimary);
        var displays = GetAll();
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>(), DeviceName = "" };
        GetMonitorInfo(monitor, ref info);
        // When no enumerated display matches the device name, both DPI values fall back to 96;
        // width and height are clamped to at least 1.
        var display = displays.FirstOrDefault(d => string.Equals(d.Id, info.DeviceName, StringComparison.OrdinalIgnoreCase));
        return new MonitorLayout
        {
            ProfileId = profileId,
            Sessions = MonitorSelection.Sanitize(sessions),
            Left = rect.Left,
            Top = rect.Top,
            Width = Math.Max(1, rect.Right - rect.Left),
            Height = Math.Max(1, rect.Bottom - rect.Top),
            MonitorId = info.DeviceName ?? "",
            DpiX = display?.DpiX ?? 96,
            DpiY = display?.DpiY ?? 96,
            Maximized = window.WindowState == WindowState.Maximized
        };
    }

    /// <summary>
    /// GetWindowPlacement reports the normal rectangle relative to the work area, so it is shifted
    /// by the work area's offset from the monitor origin. With a 48-pixel taskbar on the left, dx
    /// is 48 and a stored left of 100 becomes 148. The result is false when the placement call
    /// fails or the rectangle is empty or inverted.
    /// </summary>
    static bool TryGetNormalRect(nint handle, out NativeRect rect)
    {
        var placement = new WindowPlacement { Length = Marshal.SizeOf<WindowPlacement>() };
        var ok = GetWindowPlacement(handle, ref placement);
        rect = placement.NormalPosition;
        // The normal position is in workspace coordinates; shift it to screen coordinates.
        var monitorInfo = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>(), DeviceName = "" };
        if (ok && GetMonitorInfo(MonitorFromWindow(handle, MonitorDefaultToPrimary), ref monitorInfo))
        {
            var dx = monitorInfo.WorkArea.Left - monitorInfo.Monitor.Left;
            var dy = monitorInfo.WorkArea.Top - monitorInfo.Monitor.Top;
            rect.Left += dx; rect.Right += dx; rect.Top += dy; rect.Bottom += dy;
        }
        return ok && rect.Right > rect.Left && rect.Bottom > rect.Top;
    }
    /// <summary>
    /// Rounds half away from zero (2.5 becomes 3, -2.5 becomes -3); checked makes an out-of-range
    /// value throw OverflowException instead of wrapping.
    /// </summary>
    static int Round(double value) => checked((int)Math.Round(value, MidpointRounding.AwayFromZero));

    /// <summary>
    /// These structs mirror the Win32 layouts field for field, so their order and types must not
    /// change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct WindowPlacement { public int Length, Flags, ShowCommand; public NativePoint MinPosition, MaxPosition; public NativeRect NormalPosition; }
    /// <summary>
    /// DeviceName is marshalled as a fixed 32-character inline buffer, matching the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct MonitorInfoEx { public int Size; public NativeRect Monitor; public NativeRect WorkArea; public uint Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName; }
    delegate bool EnumMonitorsProc(nint monitor, nint hdc, ref NativeRect rect, nint data);
}
