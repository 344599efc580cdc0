using Microsoft.UI.Xaml;

namespace Welsabex.App;

/// <summary>
/// The Welsabex brushes by resource key (the "Welsabex…" keys App.InitializeComponent defines).
/// </summary>
internal static class Palette
{
    /// <summary>
    /// Throws if the key is missing from the app resources or holds anything but a brush.
    /// </summary>
    internal static Microsoft.UI.Xaml.Media.Brush Brush(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];
}
