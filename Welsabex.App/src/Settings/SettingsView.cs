/*
 * Builds the title-and-description block that Settings panes, such as the Profile pane, place at
 * the top of their stack; both colours come from Palette, so a missing brush key throws while the
 * header is built.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>The Settings page; the panes share its section header.</summary>
internal sealed partial class SettingsView
{
    /// <summary>A pane's heading (spoken as a level-two heading) and its one line of description.</summary>
    internal static StackPanel SectionHeader(string title, string description)
    {
        // The title wraps onto more lines instead of being cut with an ellipsis.
        var heading = new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        // Only the title gets the heading level, so heading navigation in a screen reader lands on
        // it and not on the description.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        return new StackPanel
        {
            Spacing = 3,
            Children =
            {
                heading,
                new TextBlock
                {
                    Text = description,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Palette.Brush("WelsabexInkSoft"),
                },
            },
        };
    }
}
