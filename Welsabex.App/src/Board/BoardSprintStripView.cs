/*
 * Builds a strip made of a clickable Sprint goal bar and a dismissible notice, with the whole
 * strip hidden until Update shows it. Update redraws only when the strip differs from the last one
 * drawn. It sets the strip's visibility from ShowsUnderRow, then fills the bar through DrawBar and
 * the notice. Clicks on the bar or the dismiss button raise BriefRequested or NoticeDismissed.
 */
using Welsabex.App.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Board;

// The compact Sprint goal bar and the bounded quiet notice. No loading skeleton: nothing is drawn
// while it is unknown.
internal sealed class BoardSprintStripView
{
    private readonly StackPanel _root;
    private readonly StackPanel _bar;
    private readonly TextBlock _barLine, _barGoal, _barImpact;
    private readonly Grid _notice;
    private readonly TextBlock _noticeText;
    /// <summary>
    /// The last strip drawn; it starts null, so the first Update always draws.
    /// </summary>
    private BoardSprintStrip? _drawn;

    internal BoardSprintStripView()
    {
        _noticeText = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // The dismiss button shows only an icon, so the next line gives it an accessible name.
        var dismiss = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 10 }, Padding = new Thickness(6), Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0) };
        AutomationProperties.SetName(dismiss, "Dismiss");
        dismiss.Click += (_, _) => NoticeDismissed?.Invoke();
        _notice = new Grid { ColumnSpacing = 6, Visibility = Visibility.Collapsed };
        _notice.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _notice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(dismiss, 1);
        _notice.Children.Add(_noticeText);
        _notice.Children.Add(dismiss);

        _barLine = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush("WelsabexInk") };
        _barGoal = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInk") };
        _barImpact = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInkSoft") };
        _bar = new StackPanel { Spacing = 2, Visibility = Visibility.Collapsed };
        _bar.Children.Add(_barLine); _bar.Children.Add(_barGoal); _bar.Children.Add(_barImpact);
        // The whole bar is the content of a hyperlink button, so a click anywhere on it raises
        // BriefRequested.
        var barButton = new HyperlinkButton { Content = _bar, Padding = new Thickness(0) };
        barButton.Click += (_, _) => BriefRequested?.Invoke();

        _root = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        _root.Children.Add(barButton);
        _root.Children.Add(_notice);
    }

    internal FrameworkElement Root { get => _root; }

    internal event Action? BriefRequested;
    internal event Action? NoticeDismissed;

    internal void Update(BoardSprintStrip strip)
    {
        ArgumentNullException.ThrowIfNull(strip);
        // A strip equal to the one already drawn skips the redraw entirely.
        if (Equals(strip, _drawn)) return;
        _drawn = strip;
        // The bar lives under its row. A notice also shows with no row, so the two toggle separately.
        _root.Visibility = strip.ShowsUnderRow ? Visibility.Visible : Visibility.Collapsed;
        DrawBar(strip.Bar);
        _notice.Visibility = strip.Notice is null ? Visibility.Collapsed : Visibility.Visible;
        _noticeText.Text = strip.Notice?.Message ?? string.Empty;
        // A notice marked as a problem uses the critical brush; any other notice, or none, uses
        // the soft ink.
        _noticeText.Foreground = Palette.Brush(strip.Notice is { IsProblem: true } ? "WelsabexCritical" : "WelsabexInkSoft");
    }

    private void DrawBar(SprintBar? bar)
    {
        // A null bar collapses and all its text is cleared, so stale text from an earlier strip
        // does not remain.
        _bar.Visibility = bar is null ? Visibility.Collapsed : Visibility.Visible;
        _barLine.Text = bar?.Line ?? string.Empty;
        _barGoal.Text = bar?.Goal ?? string.Empty;
        // Goal and impact collapse separately when null, so a missing line leaves no empty gap; an
        // empty string still shows.
        _barGoal.Visibility = bar?.Goal is null ? Visibility.Collapsed : Visibility.Visible;
        _barImpact.Text = bar?.Impact ?? string.Empty;
        _barImpact.Visibility = bar?.Impact is null ? Visibility.Collapsed : Visibility.Visible;
    }
}
