using System.Windows;
using System.Windows.Interop;
using QuabeTo.Engine.Settings;

namespace QuabeTo.UI;

/// <summary>Window placement helpers shared by the program's windows.</summary>
public static class WindowHelper
{
    private const int WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;
    private const double LeftEdgeWidth = 8;

    /// <summary>
    /// Keeps the window from being resized by its left edge: the hit test there answers "client",
    /// so Windows offers no resize grip. Needs the window handle, so call it from
    /// OnSourceInitialized.
    /// </summary>
    public static void AddLeftEdgeResizeBlock(Window window)
    {
        var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        source?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg != WM_NCHITTEST)
                return IntPtr.Zero;

            // The low and high words of lParam are the screen coordinates of the pointer.
            var screen = new Point(unchecked((short)(long)lParam), unchecked((short)((long)lParam >> 16)));
            var point = window.PointFromScreen(screen);
            if (point.X < 0 || point.X >= LeftEdgeWidth)
                return IntPtr.Zero;

            handled = true;
            return HTCLIENT;
        });
    }

    /// <summary>Moves the window to its saved position, when that position is still on a screen.</summary>
    public static void RestorePosition(Window window, string key)
    {
        var positions = SettingsService.Load().WindowPositions;
        if (positions is null || !positions.TryGetValue(key, out var position))
            return;

        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (!screen.Contains(new Point(position.Left, position.Top)))
            return;

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = position.Left;
        window.Top = position.Top;
    }

    /// <summary>Saves the window's position under the key, from its normal bounds when maximized.</summary>
    public static void SavePosition(Window window, string key)
    {
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;
        if (bounds.IsEmpty)
            return;

        var settings = SettingsService.Load();
        settings.WindowPositions ??= new Dictionary<string, WindowPosition>();
        settings.WindowPositions[key] = new WindowPosition { Left = bounds.Left, Top = bounds.Top };
        SettingsService.Save(settings);
    }
}
