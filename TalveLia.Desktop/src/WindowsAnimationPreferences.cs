using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TalveLia.Core;

namespace TalveLia.Desktop;

/// <summary>
/// Системный запрет анимации: отключённая анимация клиентской области или удалённый сеанс
/// перекрывают включённую в настройках анимацию.
/// </summary>
public sealed class WindowsAnimationPreferences(IWindowsAnimationProvider? provider = null)
{
    private readonly IWindowsAnimationProvider provider = provider ?? new SystemAnimationProvider();

    public bool ShouldAnimate(bool requested) => requested && provider.ClientAreaAnimation && !provider.IsRemoteSession;

    private sealed class SystemAnimationProvider : IWindowsAnimationProvider
    {
        public bool IsRemoteSession => SystemParameters.IsRemoteSession;
        public bool ClientAreaAnimation => SystemParameters.ClientAreaAnimation;
    }
}

/// <summary>
/// Remembers the last decision, so callers repost appearance only when it flips.
/// </summary>
public sealed class LiveAnimationDecision(WindowsAnimationPreferences preferences)
{
    public bool Current { get; private set; }

    /// <summary>Returns true when the decision changed.</summary>
    public bool Update(bool requested)
    {
        var next = preferences.ShouldAnimate(requested);
        if (next == Current) return false;
        Current = next;
        return true;
    }
}

/// <summary>
/// Tells its window when the system animation setting or the remote-session state changes. The
/// hook lives on the window itself, so a window that never disposes the monitor leaks nothing.
/// </summary>
public sealed class WindowAnimationPreferenceMonitor : IDisposable
{
    private const int WmSettingChange = 0x001A, WmWtsSessionChange = 0x02B1;
    private readonly Window owner;
    private readonly Action changed;
    private HwndSource? source;

    public WindowAnimationPreferenceMonitor(Window owner, Action changed)
    {
        this.owner = owner;
        this.changed = changed;
        // Windows that build the monitor in their constructor have no handle yet.
        if (new WindowInteropHelper(owner).Handle == IntPtr.Zero) owner.SourceInitialized += Attach;
        else Attach(null, EventArgs.Empty);
    }

    private void Attach(object? sender, EventArgs e)
    {
        owner.SourceInitialized -= Attach;
        source = HwndSource.FromHwnd(new WindowInteropHelper(owner).Handle);
        if (source is null) return;
        source.AddHook(Hook);
        // Remote connect and disconnect arrive only after this registration.
        WTSRegisterSessionNotification(source.Handle, 0);
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // SystemParameters refreshes its cached values from the same messages, so the owner is
        // called afterwards rather than inside the hook.
        if (msg is WmSettingChange or WmWtsSessionChange) owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, changed);
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        owner.SourceInitialized -= Attach;
        if (source is null || source.IsDisposed) return;
        source.RemoveHook(Hook);
        WTSUnRegisterSessionNotification(source.Handle);
        source = null;
    }

    [DllImport("wtsapi32.dll")] private static extern bool WTSRegisterSessionNotification(IntPtr hwnd, int flags);
    [DllImport("wtsapi32.dll")] private static extern bool WTSUnRegisterSessionNotification(IntPtr hwnd);
}
