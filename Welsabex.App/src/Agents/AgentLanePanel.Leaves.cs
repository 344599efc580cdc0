/*
 * Builds a lane heading as a two-column grid and refreshes it from a title, an optional count and
 * a loading flag. The constructor creates the title, count and spinner once. Update then asks
 * AgentBoardChrome.LaneTitle for the drawn text, count text and spoken name, and pushes them into
 * those elements. Callers place Root in their tree and call Update again whenever the lane
 * changes.
 */
using Welsabex.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using static Welsabex.App.Chrome;

namespace Welsabex.App.Agents;

/// <summary>
/// The lane heading: its title, its count, and a spinner shown while the lane loads. The title carries the lane's
/// spoken name, and the count is left out of what a screen reader reads.
/// </summary>
internal sealed class AgentLaneTitle
{
    private readonly Grid _root;
    private readonly TextBlock _title;
    private readonly TextBlock _count;
    private readonly ProgressRing _spinner;

    internal AgentLaneTitle(AgentBoardInk ink)
    {
        _title = TitleText(ink);
        _count = CountText(ink);
        // Starts inactive and collapsed, so nothing spins until Update is called with loading set
        // to true.
        _spinner = new ProgressRing
        {
            Width = 12,
            Height = 12,
            IsActive = false,
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ink[AgentInkRole.Lane],
        };
        // MinHeight keeps the heading at RowHeight even when its title is empty.
        _root = new Grid { ColumnSpacing = 8, MinHeight = RowHeight };
        _root.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_count, 1);
        // The spinner's holder goes in the same auto column as the count, so the two overlap at
        // the right edge instead of taking a third column.
        var status = new DrawnOnly { VerticalAlignment = VerticalAlignment.Center };
        status.Children.Add(_spinner);
        Grid.SetColumn(status, 1);
        _root.Children.Add(_title);
        _root.Children.Add(_count);
        _root.Children.Add(status);
        // The count is kept out of the content view, because the title's spoken name is what a
        // screen reader reads for the lane.
        AutomationProperties.SetAccessibilityView(_count, AccessibilityView.Raw);
    }

    /// <summary>The heading's least height.</summary>
    internal const double RowHeight = 22.0;

    internal FrameworkElement Root => _root;

    internal void Update(string title, int? count, bool loading)
    {
        AgentLaneTitleText text = AgentBoardChrome.LaneTitle(title, count, loading);
        _title.Text = text.Drawn;
        // While loading, the title drops out of the content view alongside the active spinner.
        AutomationProperties.SetAccessibilityView(_title, loading ? AccessibilityView.Raw : AccessibilityView.Content);
        // A null count becomes empty, collapsed text, so the auto column narrows to whatever the
        // spinner needs.
        _count.Text = text.Count ?? string.Empty;
        _count.Visibility = text.Count == null ? Visibility.Collapsed : Visibility.Visible;
        _spinner.IsActive = loading;
        _spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        // The spoken name is set on every call, even while the title is in the raw view.
        AutomationProperties.SetName(_title, text.Name);
    }

    /// <summary>The lane name. It trims rather than wrapping.</summary>
    internal static TextBlock TitleText(AgentBoardInk ink) =>
        new()
        {
            FontSize = 12.5, FontWeight = FontWeights.SemiBold, CharacterSpacing = 88,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ink[AgentInkRole.Lane],
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    internal static TextBlock CountText(AgentBoardInk ink) =>
        new()
        {
            FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Foreground = ink[AgentInkRole.Lane],
        };
}
