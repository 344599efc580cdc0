namespace Welsabex.App.Shell;

/// <summary>
/// The ARGB hues native forms draw wherever they outline rather than draw with Win32
/// system colours — box edging, separator lines, and the selected-tab cue.
/// </summary>
public static class HighContrastChrome
{
    /// <summary>
    /// The opaque hue this chrome is drawn in under High Contrast.
    /// </summary>
    public const uint Ink = 0xFF40454F;

    /// <summary>
    /// A faint, mostly transparent wash of <see cref="Ink"/>'s colour off High Contrast; Ink under it.
    /// Edging only.
    /// </summary>
    public static uint BoxStroke(bool highContrast) => highContrast ? Ink : 0x1240454F;

    /// <summary>
    /// The cue under a selected tab, the only thing telling the tabs apart under High Contrast.
    /// Transparent off it: the normal run draws nothing extra.
    /// </summary>
    public static uint SelectedTabCue(bool highContrast) => highContrast ? Ink : 0;
}
