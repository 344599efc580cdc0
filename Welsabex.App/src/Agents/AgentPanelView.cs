/*
 * Builds a centred card once and lets callers change its glyph, heading and detail text through
 * Update. The glyph sits in a 48-pixel disc above a heading and a detail line, stacked 12 apart
 * and at most 340 wide. The whole card sits 72 pixels below the top of its host. Colours come from
 * the ink passed to the constructor and stay fixed for the life of the view, because Update
 * changes only text.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using static Welsabex.App.Chrome;

namespace Welsabex.App.Agents;

/// <summary>
/// A centred panel near the top of the board: a glyph in a drawn disc, a heading and a line of detail.
/// </summary>
internal sealed class AgentPanelView
{
    private readonly Border _root;
    private readonly TextBlock _glyph;
    private readonly TextBlock _title;
    private readonly TextBlock _detail;

    internal AgentPanelView(AgentBoardInk ink)
    {
        _glyph = new TextBlock
        {
            FontFamily = AgentGlyphs.Icons, FontSize = 22, Foreground = ink[AgentInkRole.Accent],
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // A corner radius of 24 is half of the 48-pixel size, which rounds the square border into
        // a disc.
        var badge = new Border
        {
            Child = _glyph,
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Background = ink[AgentInkRole.Disc],
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The icon-font glyph is kept out of the content view, so a screen reader reads the
        // heading and not the symbol.
        AutomationProperties.SetAccessibilityView(_glyph, AccessibilityView.Raw);
        _title = new TextBlock
        {
            FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = ink[AgentInkRole.Ink],
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Heading level 2 lets screen-reader users jump to the card's title.
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level2);
        _detail = new TextBlock
        {
            FontSize = 13, Foreground = ink[AgentInkRole.Soft],
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The 340-pixel limit makes the wrapped, centred heading and detail break into lines
        // rather than stretch across the board.
        var stack = new StackPanel { Spacing = 12, MaxWidth = 340 };
        stack.Children.Add(badge);
        stack.Children.Add(_title);
        stack.Children.Add(_detail);
        // The corner radius is read from the WelsabexContainerRadius metric rather than fixed
        // here.
        _root = new Border
        {
            Margin = new Thickness(0, 72, 0, 0),
            Padding = new Thickness(32, 28, 32, 28),
            CornerRadius = new CornerRadius(Metric("WelsabexContainerRadius")),
            Background = ink[AgentInkRole.LaneFill],
            BorderBrush = ink[AgentInkRole.Rim],
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = stack,
        };
    }

    internal FrameworkElement Root => _root;

    /// <summary>
    /// The glyph text is drawn in the AgentGlyphs.Icons font set on the glyph's TextBlock.
    /// </summary>
    internal void Update(string glyph, string title, string detail)
    {
        _glyph.Text = glyph;
        _title.Text = title;
        _detail.Text = detail;
    }
}
