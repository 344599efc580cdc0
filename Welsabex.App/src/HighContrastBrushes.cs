using Microsoft.UI.Xaml.Media;
using Welsabex.App.Shell;
using Windows.UI.ViewManagement;

namespace Welsabex.App;

/// <summary>
/// <see cref="HighContrastChrome"/>'s hues as brushes, for the system's High Contrast setting as
/// it is when a brush is asked for.
/// </summary>
internal static class HighContrastBrushes
{
    internal static SolidColorBrush BoxStroke => Of(HighContrastChrome.BoxStroke(new AccessibilitySettings().HighContrast));

    internal static SolidColorBrush SelectedTabCue => Of(HighContrastChrome.SelectedTabCue(new AccessibilitySettings().HighContrast));

    private static SolidColorBrush Of(uint argb) => new(Windows.UI.Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
}
