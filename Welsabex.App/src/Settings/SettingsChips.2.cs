/*
 * Draws small rounded text capsules for the settings panes. Plan and Role choose the text, brush
 * names, weight and padding, and both pass them to Capsule, which wraps a single TextBlock in a
 * rounded Border. Plan takes its wording and whether it is accented from PlanChips; Role is always
 * accented.
 */
using Welsabex.App.Shell;
using Welsabex.SharedApi;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>
/// Small status capsules shared by the settings panes. The callers (for plans,
/// <see cref="PlanChips"/>) decide what each capsule says; this file draws them.
/// </summary>
internal static class SettingsChips
{
    /// <summary>
    /// An accented plan gets the accent wash with accent text; any other plan gets the quiet
    /// background with soft ink.
    /// </summary>
    internal static Border Plan(WelsabexPlan plan) => Capsule(
        PlanChips.Title(plan),
        background: PlanChips.IsAccented(plan) ? "WelsabexAccentWash" : "WelsabexQuiet",
        foreground: PlanChips.IsAccented(plan) ? "WelsabexAccent" : "WelsabexInkSoft",
        weight: FontWeights.Medium,
        padding: new Thickness(7, 2, 7, 2));

    /// <summary>
    /// Role capsules are always accented, with bolder type and slightly wider padding than plan
    /// capsules.
    /// </summary>
    internal static Border Role(string title) => Capsule(
        title,
        background: "WelsabexAccentWash",
        foreground: "WelsabexAccent",
        weight: FontWeights.SemiBold,
        padding: new Thickness(8, 3, 8, 3));

    /// <summary>
    /// Radius 10 and font size 11.5 are shared by every capsule; vertical centring keeps it aligned
    /// inside horizontal rows.
    /// </summary>
    private static Border Capsule(
        string text,
        string background,
        string foreground,
        Windows.UI.Text.FontWeight weight,
        Thickness padding) =>
        new()
        {
            Background = Palette.Brush(background),
            CornerRadius = new CornerRadius(10),
            Padding = padding,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = weight,
                Foreground = Palette.Brush(foreground),
            },
        };
}
