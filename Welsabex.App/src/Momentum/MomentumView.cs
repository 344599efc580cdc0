/*
 * Builds the Momentum section's controls once and redraws them from each ShellState passed to
 * Update: a row of tab buttons whose titles carry counts, a range picker, and a body panel. Clicks
 * and picks leave only as events (TabChosen, RangeChosen, TaskOpenRequested, WallActionRequested),
 * and the view never changes state itself, so a choice shows only once the owner calls Update with
 * the new state. Update always relabels the tabs and reselects the range. It rebuilds the body
 * only when the key it draws from differs from the last one, choosing among the hosted away view,
 * a wall card, team pressure, a governed list, or a loading or error line.
 */
using System.Globalization;
using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Momentum;

/// <summary>
/// The Momentum section: its four tabs with their counts, the range, and the chosen tab's body: the governed
/// answer (<see cref="MomentumGovernedPresentation"/>) for tasks blocking you and tasks you're blocking, team
/// pressure, or the <see cref="AwayView"/> it hosts; the plan's wall instead when <see cref="MomentumGate"/>
/// walls it.
/// </summary>
internal sealed class MomentumView
{
    /// <summary>
    /// Order here is the on-screen order of the tab buttons: the constructor makes one button per
    /// entry, and Update labels them from these same titles.
    /// </summary>
    private static readonly (MomentumTab Tab, string Title)[] Tabs =
    [
        (MomentumTab.TasksBlockingYou, "Tasks blocking you"),
        (MomentumTab.TasksYoureBlocking, "Tasks you're blocking"),
        (MomentumTab.TeamPressure, "Team pressure"),
        (MomentumTab.Away, "Away"),
    ];

    /// <summary>
    /// An entry's index here is its combo box item index, because the constructor adds items in
    /// this order and Update selects by FindIndex over this array. A state range not listed gives
    /// -1, which clears the selection.
    /// </summary>
    private static readonly (MomentumTimeRange Range, string Title)[] Ranges =
    [
        (MomentumTimeRange.ThisWeek, "This week"),
        (MomentumTimeRange.Month, "This month"),
    ];

    private readonly AwayView _away;
    private readonly StackPanel _root;
    private readonly StackPanel _tabs;
    private readonly ComboBox _range;
    private readonly StackPanel _body;
    /// <summary>
    /// Keyed by tab so that Update relabels and restyles the same buttons in place on every call.
    /// </summary>
    private readonly Dictionary<MomentumTab, Button> _tabButtons = [];
    /// <summary>What the body was last drawn from; the same again leaves it (and the focus in it) alone.</summary>
    private object? _drawn;
    /// <summary>
    /// Set while Update writes SelectedIndex, so the SelectionChanged handler can tell a
    /// programmatic reselect from a user pick and raise RangeChosen only for the pick.
    /// </summary>
    private bool _updating;

    internal event Action<MomentumTab>? TabChosen;

    internal event Action<MomentumTimeRange>? RangeChosen;

    /// <summary>Open the task a row names.</summary>
    internal event Action<string>? TaskOpenRequested;

    /// <summary>The wall's action (see the Team plan).</summary>
    internal event Action? WallActionRequested;

    internal MomentumView(AwayView away)
    {
        ArgumentNullException.ThrowIfNull(away);
        _away = away;
        _tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var (tab, _) in Tabs)
        {
            // Each button starts blank, and its title and selected look arrive with the first
            // Update. The lambda captures this iteration's tab, so a click reports its own tab.
            _tabButtons[tab] = BriefFields.Quiet(string.Empty, true, () => TabChosen?.Invoke(tab));
            _tabs.Children.Add(_tabButtons[tab]);
        }

        AutomationProperties.SetLandmarkType(_tabs, Microsoft.UI.Xaml.Automation.Peers.AutomationLandmarkType.Navigation);
        _range = new ComboBox { MinWidth = 140 };
        AutomationProperties.SetName(_range, "Range");
        foreach (var range in Ranges)
        {
            // The range value rides in Tag, which the SelectionChanged handler pattern-matches to
            // recover it.
            _range.Items.Add(new ComboBoxItem { Content = range.Title, Tag = range.Range });
        }

        _range.SelectionChanged += (_, _) =>
        {
            // The Tag pattern also skips a null selection, as when Update sets the index to -1.
            if (!_updating && _range.SelectedItem is ComboBoxItem { Tag: MomentumTimeRange chosen })
            {
                RangeChosen?.Invoke(chosen);
            }
        };
        // The tabs take the star column and the range picker the auto column on the right, so the
        // picker keeps its natural width.
        var bar = new Grid { ColumnSpacing = 12 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_range, 1);
        bar.Children.Add(_tabs);
        bar.Children.Add(_range);
        _body = new StackPanel { Spacing = 12 };
        // The body panel is the only part Update clears and refills; the bar above it lives as
        // long as the view.
        _root = new StackPanel { Spacing = 16, Padding = new Thickness(24), Children = { bar, _body } };
    }

    internal FrameworkElement Root => _root;

    internal void Update(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        foreach (var (tab, title) in Tabs)
        {
            // Team pressure takes its count from its own badge, Away never shows a count, and the
            // two task tabs use BadgeFor. A null badge leaves the bare title.
            int? count = tab switch
            {
                MomentumTab.TeamPressure => MomentumGovernedPresentation.TeamPressureBadgeFor(state)?.Count,
                MomentumTab.Away => null,
                _ => MomentumGovernedPresentation.BadgeFor(state, tab)?.Count,
            };
            // A count of 3 on the first tab gives "Tasks blocking you 3", with the number
            // formatted in the current culture. The tab equal to state.MomentumTab is styled as
            // selected.
            Tab(_tabButtons[tab], count is null ? title : string.Create(CultureInfo.CurrentCulture, $"{title} {count}"), tab == state.MomentumTab);
        }

        // Guarded so that selecting the state's own range does not echo back as RangeChosen;
        // finally clears the flag even if the setter throws.
        _updating = true;
        try
        {
            _range.SelectedIndex = Array.FindIndex(Ranges, range => range.Range == state.MomentumRange);
        }
        finally
        {
            _updating = false;
        }

        // The range matters only on the governed tabs, so it is hidden on Away.
        _range.Visibility = state.MomentumTab is MomentumTab.Away ? Visibility.Collapsed : Visibility.Visible;
        // Computed before the key because the wall is part of it: a wall appearing or lifting
        // forces a redraw.
        MomentumWall? wall = MomentumGate.WallFor(state, MomentumGate.IsArmed);
        // The key for what the body shows. Away is keyed by the tab alone, since the away view
        // draws itself. Other tabs are keyed by a tuple of the inputs read below, and a boxed
        // tuple compares member by member, so a new key arises only when one of those inputs
        // changes.
        object drawn = state.MomentumTab is MomentumTab.Away
            ? MomentumTab.Away
            : (state.MomentumTab, wall, state.MomentumGoverned, state.MomentumGovernedReplyFailed, state.Inspected,
                state.ActiveSharedBinding, state.Host, state.SignedInAccountId);
        // On a match, the tab labels and range above have already been refreshed; only the body is
        // kept.
        if (Equals(drawn, _drawn))
        {
            return;
        }

        // Records the new key, then detaches the away view's root from whatever panel holds it. A
        // XAML element can have only one parent, so adding it again below would fail if it were
        // still attached.
        _drawn = drawn;
        (_away.Root.Parent as Panel)?.Children.Remove(_away.Root);
        _body.Children.Clear();
        if (state.MomentumTab is MomentumTab.Away)
        {
            _body.Children.Add(_away.Root);
        }
        else if (wall is not null)
        {
            // On the governed tabs a wall replaces the whole body (Away is checked first, so it
            // never shows a wall): its message, the line about what lies behind it, and one action
            // button that raises WallActionRequested.
            _body.Children.Add(Chrome.ShellCard(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    BriefFields.Line(wall.Message, 15, "WelsabexInk", true),
                    BriefFields.Line(wall.BehindTheWallLine, 13, "WelsabexInkSoft"),
                    BriefFields.Buttons(BriefFields.Accent(wall.ActionTitle, true, () => WallActionRequested?.Invoke())),
                },
            }));
        }
        else if (state.MomentumTab is MomentumTab.TeamPressure)
        {
            // Team pressure always has a presentation. For the task tabs, From may return null;
            // the body then shows the error message if the reply failed, or the loading line
            // otherwise.
            Governed(MomentumGovernedPresentation.ForTeamPressure(state));
        }
        else if (MomentumGovernedPresentation.From(state) is { } governed)
        {
            Governed(governed);
        }
        else
        {
            _body.Children.Add(state.MomentumGovernedReplyFailed
                ? BriefFields.Message(MomentumGovernedPresentation.ErrorText)
                : BriefFields.Line("Loading momentum…", 13, "WelsabexInkSoft"));
        }
    }

    /// <summary>
    /// Restyles a tab button in place: accent text and wash when selected, soft ink and no wash
    /// otherwise. Assistive technology gets an item status of "Selected", which is cleared to empty
    /// on the other tabs.
    /// </summary>
    private static void Tab(Button button, string title, bool selected)
    {
        button.Content = title;
        button.Foreground = Palette.Brush(selected ? "WelsabexAccent" : "WelsabexInkSoft");
        Chrome.MakeQuiet(button, selected ? "WelsabexAccentWash" : null, "WelsabexQuiet");
        AutomationProperties.SetItemStatus(button, selected ? "Selected" : string.Empty);
    }

    /// <summary>
    /// Appends a governed answer in a fixed order: the banner notice, a level-2 heading, the
    /// optional detail, then either the team block or the list's rows, notice and footnote. Any
    /// gated surfaces come last, each shown as a bold title over its detail.
    /// </summary>
    private void Governed(MomentumGovernedPresentation governed)
    {
        _body.Children.Add(Notice(governed.Banner));
        var heading = BriefFields.Line(governed.Section.Title, 16, "WelsabexInk", true);
        AutomationProperties.SetHeadingLevel(heading, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
        _body.Children.Add(heading);
        if (!string.IsNullOrEmpty(governed.Section.Detail))
        {
            _body.Children.Add(BriefFields.Line(governed.Section.Detail, 13, "WelsabexInkSoft"));
        }

        // A presentation that carries team data takes the team layout and skips Section.List
        // entirely.
        if (governed.TeamPressure is { } team)
        {
            Team(team);
        }
        else
        {
            MomentumGovernedPresentedList list = governed.Section.List;
            foreach (MomentumGovernedPresentedRow row in list.Rows)
            {
                _body.Children.Add(Row(row));
            }

            if (list.Notice is { } notice)
            {
                _body.Children.Add(Notice(notice));
            }

            if (!string.IsNullOrEmpty(list.Footnote))
            {
                _body.Children.Add(BriefFields.Line(list.Footnote, 12.5, "WelsabexInkMeta"));
            }
        }

        foreach (MomentumGovernedPresentedGatedSurface gated in governed.GatedSurfaces)
        {
            _body.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children = { BriefFields.Line(gated.Title, 13, "WelsabexInk", true), BriefFields.Line(gated.Detail, 12.5, "WelsabexInkSoft") },
            });
        }
    }

    /// <summary>
    /// Draws the notices first, in a fixed order with nulls skipped, then the summary labels, then
    /// one card per member row.
    /// </summary>
    private void Team(MomentumGovernedPresentedTeam team)
    {
        foreach (MomentumGovernedPresentedNotice? notice in new[] { team.UnavailableNotice, team.MembersNotice, team.SummaryNotice, team.EmptyNotice })
        {
            if (notice is not null)
            {
                _body.Children.Add(Notice(notice));
            }
        }

        foreach (string label in team.SummaryLabels)
        {
            _body.Children.Add(BriefFields.Line(label, 13, "WelsabexInkSoft"));
        }

        foreach (MomentumGovernedPresentedTeamRow row in team.Rows)
        {
            // Each card is headed by the name and band capsule. Below it, one line joins the trend
            // label and tags with " · " and drops empty parts, so a trend of "Up" with tags "A"
            // and "" reads "Up · A".
            var card = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    Line(BriefFields.Line(row.Name, 14, "WelsabexInk", true), Band(row.BandLabel, row.BandForegroundKey, row.BandWashKey)),
                    BriefFields.Line(string.Join(" · ", new[] { row.TrendLabel }.Concat(row.Tags).Where(part => !string.IsNullOrEmpty(part))), 12.5, "WelsabexInkSoft"),
                },
            };
            var shown = Chrome.ShellCard(card, 14);
            // The card's accessible name comes from the row's own label, not from its visible
            // lines.
            AutomationProperties.SetName(shown, row.AccessibilityLabel);
            _body.Children.Add(shown);
        }
    }

    /// <summary>
    /// Builds a task card: the title (in soft ink for placeholders) beside the band, then the
    /// detail, owner and waiting lines when non-empty, then the tags. Openable rows are wrapped in
    /// a quiet button with the card's corner radius whose click raises TaskOpenRequested with the
    /// row's Id; other rows stay plain cards.
    /// </summary>
    private FrameworkElement Row(MomentumGovernedPresentedRow row)
    {
        var card = new StackPanel { Spacing = 4 };
        card.Children.Add(Line(BriefFields.Line(row.Title, 14, row.IsPlaceholder ? "WelsabexInkSoft" : "WelsabexInk", true), Band(row.BandLabel, row.BandToneForegroundKey, row.BandToneWashKey)));
        foreach (string? line in new[] { row.Detail, row.OwnerLine, row.WaitingLabel })
        {
            if (!string.IsNullOrEmpty(line))
            {
                card.Children.Add(BriefFields.Line(line, 12.5, "WelsabexInkSoft"));
            }
        }

        if (row.Tags.Count > 0)
        {
            card.Children.Add(BriefFields.Line(string.Join(" · ", row.Tags), 12, "WelsabexInkMeta"));
        }

        FrameworkElement shown = Chrome.ShellCard(card, 14);
        if (row.CanOpen)
        {
            // Zero padding and stretched content make the whole card, at full width, the click
            // target.
            var open = new Button
            {
                Content = shown,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(Chrome.Metric("WelsabexCardRadius")),
            };
            Chrome.MakeQuiet(open);
            open.Click += (_, _) => TaskOpenRequested?.Invoke(row.Id);
            shown = open;
        }

        // The name goes on the outermost element, which is the button when the row can open, so it
        // sits on the part that takes focus.
        AutomationProperties.SetName(shown, row.AccessibilityLabel);
        return shown;
    }

    /// <summary>A banner or list notice: its icon, text and detail on the tone's wash.</summary>
    private static Border Notice(MomentumGovernedPresentedNotice notice)
    {
        var text = new StackPanel { Spacing = 2, Children = { BriefFields.Line(notice.Text, 13.5, notice.ToneForegroundKey, true) } };
        if (!string.IsNullOrEmpty(notice.Detail))
        {
            text.Children.Add(BriefFields.Line(notice.Detail, 12.5, "WelsabexInkSoft"));
        }

        // The glyph is chosen by the notice's icon kind, with any other kind falling back to a
        // default glyph, and it is tinted like the notice text.
        var icon = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 14,
            Foreground = Palette.Brush(notice.ToneForegroundKey),
            Glyph = notice.Icon switch
            {
                MomentumBannerIcon.Hourglass => "\uE916",
                MomentumBannerIcon.Seal => "\uE930",
                MomentumBannerIcon.Warning => "\uE7BA",
                _ => "\uEA18",
            },
        };
        // The Raw view keeps the icon out of the control and content views, so assistive
        // technology reads only the text beside it.
        AutomationProperties.SetAccessibilityView(icon, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return new Border
        {
            Background = Palette.Brush(notice.ToneWashKey),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexInsetRadius")),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { icon, text } },
        };
    }

    /// <summary>The band capsule, in the band's tone; nothing when the row has no band.</summary>
    private static UIElement? Band(string? label, string? foreground, string? wash) =>
        string.IsNullOrEmpty(label)
            ? null
            : new Border
            {
                Background = Palette.Brush(wash ?? "WelsabexQuiet"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = BriefFields.Line(label, 11.5, foreground ?? "WelsabexInkSoft", true),
            };

    /// <summary>
    /// Lays a title and an optional band side by side; the null that Band returns for a row without
    /// a band leaves the title alone.
    /// </summary>
    private static StackPanel Line(UIElement title, UIElement? band)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { title } };
        if (band is not null)
        {
            line.Children.Add(band);
        }

        return line;
    }
}
