/*
 * Builds the application's resources in code. The standard control styles come in as a merged
 * dictionary. Each table entry is then stored in Resources under its key: every colour as a
 * SolidColorBrush and every metric as a plain double. Each key is assigned rather than added, so a
 * key that appeared twice would keep its last value.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App;

// There is no App.xaml: the app's resources are put together here, in code, the way the
// views themselves are.
public partial class App : Application
{
    /// <summary>
    /// The colours <see cref="Palette.Brush"/> reads, one fixed colour each (0xAARRGGBB).
    /// </summary>
    private static readonly (string Key, uint Argb)[] Brushes =
    [
        ("WelsabexCanvas", 0xFFF8F4EC),
        ("WelsabexCard", 0xFFFFFFFF),
        ("WelsabexCardHover", 0xFFF3EFE6),
        ("WelsabexInset", 0xFFFFFDF9),
        ("WelsabexQuiet", 0xFFECE7DD),
        ("WelsabexField", 0xFFFFFFFF),
        ("WelsabexSettingsBox", 0xFFFFFFFF),
        ("WelsabexInk", 0xFF40454F),
        ("WelsabexInkSoft", 0xFF5C6270),
        ("WelsabexInkMeta", 0xFF66758F),
        ("WelsabexInkFaint", 0xFFA3A9B5),
        ("WelsabexAccent", 0xFF3F5BD8),
        ("WelsabexAccentWash", 0xFFE5EAFB),
        ("WelsabexPositive", 0xFF2E7D4F),
        ("WelsabexPositiveWash", 0xFFE3F3E8),
        ("WelsabexWarning", 0xFFA76200),
        ("WelsabexWarningWash", 0xFFFBF0DC),
        ("WelsabexCritical", 0xFFC2353F),
        ("WelsabexCriticalWash", 0xFFFBE6E7),
        ("WelsabexInfo", 0xFF2A6CB0),
        ("WelsabexInfoWash", 0xFFE3EEF9),
    ];

    /// <summary>The sizes <see cref="Chrome.Metric"/> reads, as doubles.</summary>
    private static readonly (string Key, double Value)[] Metrics =
    [
        ("WelsabexCardRadius", 14),
        ("WelsabexContainerRadius", 18),
        ("WelsabexControlRadius", 8),
        ("WelsabexInsetRadius", 10),
        ("WelsabexInspectorWidth", 420),
    ];

    /// <summary>
    /// Each packed colour is split into bytes by shifting right 24, 16, 8 and 0 bits, and the byte
    /// cast keeps only the low eight bits. For example, 0xFF3F5BD8 gives A 0xFF, R 0x3F, G 0x5B and
    /// B 0xD8.
    /// </summary>
    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        foreach (var (key, argb) in Brushes)
        {
            Resources[key] = new SolidColorBrush(Windows.UI.Color.FromArgb(
                (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        }

        foreach (var (key, value) in Metrics)
        {
            Resources[key] = value;
        }
    }
}
