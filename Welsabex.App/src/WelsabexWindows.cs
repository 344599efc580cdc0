using System.Runtime.InteropServices;

using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Welsabex.App;

/// <summary>
/// Puts the Welsabex title and mark on every window the client opens.
/// </summary>
internal static partial class WelsabexWindows
{
    /// <summary>
    /// Sizes the window to its default restore size, scaled to the monitor DPI, and
    /// then maximises it.
    /// </summary>
    internal static void OpenMaximised(Window window)
    {
        ArgumentNullException.ThrowIfNull(window, nameof(window));
        // Only an overlapped presenter can resize and maximise; windows with any other presenter
        // stay as they are.
        if (window.AppWindow.Presenter is not OverlappedPresenter presenter)
            return;
        // 96 DPI is 100% scaling, so at 144 DPI the scale is 1.5 and the window becomes 1920 by
        // 1230 physical pixels.
        var scale = GetDpiForWindow(WindowNative.GetWindowHandle(window)) / 96.0;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)(1280 * scale), (int)(820 * scale)));
        // The resize comes first so that restoring from maximised returns to the scaled default
        // size.
        presenter.Maximize();
    }

    internal static void Dress(Window window)
    {
        ArgumentNullException.ThrowIfNull(window, nameof(window));

        // Windows keeps the stock title bar.
        window.Title = "Welsabex";
        // Setting this false keeps the system title bar and caption buttons.
        window.ExtendsContentIntoTitleBar = false;

        // The icon is set only when the file ships beside the app.
        if (File.Exists(IconPath))
            window.AppWindow.SetIcon(IconPath);
    }

    private static string IconPath =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "WelsabexBuzz.ico");

    /// <summary>
    /// Reports the monitor DPI for a window.
    /// </summary>
    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForWindow(IntPtr hWnd);
}
