/*
 * Turns a signal tone into the resource key names of its two colors, a foreground and a background
 * wash. The two methods group tones the same way, so a tone's pair always comes from one color
 * family: for example, Stale yields the Warning foreground and the WarningWash background.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// Maps each signal tone to the resource keys of its colors: the
/// <see cref="Foreground" /> and the <see cref="Wash" />.
/// </summary>
public static class SignalTonePalette
{
    /// <summary>
    /// The register tone's marker/line-accent color (its foreground axis).
    /// </summary>
    public static string Foreground(SignalTone tone)
    {
        // Several tones share keys: None, Neutral and Basis reuse Quiet's soft ink, Waiting reuses
        // Info, Stale and Regression reuse Warning, and Blocked reuses Critical. There is no
        // discard arm, so a value matching no arm, such as an undeclared numeric cast, throws
        // SwitchExpressionException.
        return tone switch
        {
            SignalTone.Quiet => PaletteTokens.InkSoft,
            SignalTone.Positive => PaletteTokens.Positive,
            SignalTone.Warning => PaletteTokens.Warning,
            SignalTone.Critical => PaletteTokens.Critical,
            SignalTone.Info => PaletteTokens.Info,
            SignalTone.None => PaletteTokens.InkSoft,
            SignalTone.Neutral or SignalTone.Basis => PaletteTokens.InkSoft,
            SignalTone.Waiting => PaletteTokens.Info,
            SignalTone.Stale or SignalTone.Regression => PaletteTokens.Warning,
            SignalTone.Blocked => PaletteTokens.Critical,
        };
    }

    /// <summary>
    /// The wash/background color for the tone.
    /// </summary>
    public static string Wash(SignalTone tone)
    {
        // The grouping here matches Foreground exactly, so a tone added to one switch needs the
        // same arm here to keep its pair consistent.
        return tone switch
        {
            SignalTone.Quiet => PaletteTokens.Quiet,
            SignalTone.Positive => PaletteTokens.PositiveWash,
            SignalTone.Warning => PaletteTokens.WarningWash,
            SignalTone.Critical => PaletteTokens.CriticalWash,
            SignalTone.Info => PaletteTokens.InfoWash,
            SignalTone.None => PaletteTokens.Quiet,
            SignalTone.Neutral or SignalTone.Basis => PaletteTokens.Quiet,
            SignalTone.Waiting => PaletteTokens.InfoWash,
            SignalTone.Stale or SignalTone.Regression => PaletteTokens.WarningWash,
            SignalTone.Blocked => PaletteTokens.CriticalWash,
        };
    }

    /// <summary>
    /// Both methods hand out these shared constants, so a renamed resource key changes in one
    /// place.
    /// </summary>
    private static class PaletteTokens
    {
        /// <summary>
        /// Quiet appears only as a wash, and InkSoft only as a foreground.
        /// </summary>
        public const string Quiet = "WelsabexQuiet";

        public const string InkSoft = "WelsabexInkSoft";

        public const string Positive = "WelsabexPositive";

        public const string PositiveWash = "WelsabexPositiveWash";

        public const string Warning = "WelsabexWarning";

        public const string WarningWash = "WelsabexWarningWash";

        public const string Critical = "WelsabexCritical";

        public const string CriticalWash = "WelsabexCriticalWash";

        public const string Info = "WelsabexInfo";

        public const string InfoWash = "WelsabexInfoWash";
    }
}
