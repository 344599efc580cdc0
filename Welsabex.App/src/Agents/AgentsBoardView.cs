using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App.Agents;

/// <summary>
/// The Agents board, row by row: the banner over the frozen board, the board with its
/// name-only skeleton, the centred panel that stands in for it until the file reads true,
/// the open detail beside it and its one cross-board action above that.
/// </summary>
internal sealed class AgentsBoardView
{
    /// <summary>The one uniform-list gap a lane's cards sit apart by.</summary>
    private const double LaneSpacing = 16;
    private readonly Grid _root;
    private readonly Border _banner;
    private readonly TextBlock _bannerText;
    private readonly ScrollViewer _lanesScroll;
    private readonly AgentLaneView[] _lanes;
    private readonly AgentLaneTitle[] _titles;
    private readonly AgentDoneLaneTitle _doneTitle;
    private readonly AgentPanelView _panel;
    private readonly TextBlock _spoken;
    private readonly Border _inspector;
    private readonly AgentActionNoticeView _notice;
    /// <summary>
    /// The snapshot the open view was last drawn from. A click honours that snapshot's own
    /// board rather than one some later frame has moved on.
    /// </summary>
    private AgentBoardPresentation? _current;
    /// <summary>What the brief of the open frame says, for the cards the lanes draw.</summary>
    private AgentsBrief _brief = AgentsBrief.None;
    internal AgentsBoardView(AgentBoardInk ink)
    {
        _bannerText = new TextBlock { FontSize = 13, Foreground = ink[AgentInkRole.Soft], TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // A polite live region: Chrome.Announce voices it without interrupting the reader.
        AutomationProperties.SetLiveSetting(_bannerText, AutomationLiveSetting.Polite);
        var bannerBody = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var bannerGlyph = new TextBlock { Text = "\uE823", FontFamily = AgentGlyphs.Icons, FontSize = 13, Foreground = ink[AgentInkRole.Soft], VerticalAlignment = VerticalAlignment.Center };
        // The icon character is hidden from screen readers so only the banner's words are read.
        AutomationProperties.SetAccessibilityView(bannerGlyph, AccessibilityView.Raw);
        bannerBody.Children.Add(bannerGlyph);
        bannerBody.Children.Add(_bannerText);
        _banner = new Border { Child = bannerBody, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(16), Background = ink[AgentInkRole.Banner], HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
        _titles =
        [
            new AgentLaneTitle(ink),
            new AgentLaneTitle(ink),
            new AgentLaneTitle(ink),
        ];
        // The third lane wears the plain title over the skeleton and the done-window picker
        // over a ready board.
        _doneTitle = new AgentDoneLaneTitle(ink);
        _doneTitle.Chosen += ChooseDoneWindow;
        var laneColumn3 = new Grid();
        laneColumn3.Children.Add(_titles[2].Root);
        laneColumn3.Children.Add(_doneTitle.Root);
        _lanes =
        [
            new AgentLaneView(ink, _titles[0].Root),
            new AgentLaneView(ink, _titles[1].Root),
            new AgentLaneView(ink, laneColumn3),
        ];
        var laneGrid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = LaneSpacing, Padding = new Thickness(0, 0, 0, 12) };
        foreach (var lane in _lanes)
        {
            // These handlers are attached once, for the life of the view.
            lane.CardInvoked += SelectCard;
            lane.CardExpandRequested += ExpandCard;
            lane.CardMoveToTechDebtRequested += MoveCardToTechDebt;
            lane.CardRouteRequested += RouteCard;
            laneGrid.Children.Add(lane.Root);
        }

        // Lanes sit side by side and scroll only horizontally; vertical scrolling is turned off.
        _lanesScroll = new ScrollViewer
        {
            Content = laneGrid,
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _panel = new AgentPanelView(ink);
        // This block exists only to voice loading prompts through its polite live region. It is
        // invisible, never takes clicks, and is collapsed when there is nothing to say.
        _spoken = new TextBlock { VerticalAlignment = VerticalAlignment.Top, Opacity = 0, IsHitTestVisible = false, Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(_spoken, AutomationLiveSetting.Polite);
        Inspector = new AgentTaskDetailView(ink, AgentDetailHost.Inspector);
        _inspector = new Border
        {
            Child = Inspector.Root,
            Width = Chrome.Metric("WelsabexInspectorWidth"),
            Padding = new Thickness(18),
            Margin = new Thickness(16, 0, 0, 0),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexContainerRadius")),
            Background = ink[AgentInkRole.Card],
            BorderBrush = ink[AgentInkRole.CardRing],
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed,
        };
        _notice = new AgentActionNoticeView(ink, "AgentActionNotice");
        _notice.Root.Margin = new Thickness(0, 0, 0, 12);
        _notice.DismissRequested += () => NoticeDismissed?.Invoke();
        // The cross-board action spans both columns so the board keeps its full width.
        Grid.SetColumnSpan(_notice.Root, 2);
        Inspector.ActionLeftWithFocus += _notice.FocusDismiss;
        // After dismissal, focus tries the open detail first, then the lanes, then the panel.
        // FocusFirstIn skips collapsed scopes, so only what is on screen can take it.
        _notice.FocusAfterDismiss = how =>
            (_inspector.Visibility == Visibility.Visible && FocusFirstIn(Inspector.Root, how))
            || FocusFirstIn(_lanesScroll, how)
            || FocusFirstIn(_panel.Root, how);

        _root = new Grid();
        // Column 0 stretches for the board; column 1 sizes to the inspector.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Rows hold, in order, the action notice (row 0 by default), the banner, and the board.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var bannerCell = new StackPanel();
        bannerCell.Children.Add(_banner);
        Grid.SetRow(bannerCell, 1);
        // The scroller, the panel and the spoken prompt share row 2, column 0. ShowSkeleton,
        // ShowPanel and ShowReady keep only one of the scroller and the panel visible.
        FrameworkElement[] boardCells = [_lanesScroll, _panel.Root, _spoken];
        foreach (var cell in boardCells)
        {
            Grid.SetRow(cell, 2);
        }
        Grid.SetRow(_inspector, 2);
        Grid.SetColumn(_inspector, 1);
        // The banner spans both columns, so the board keeps its full width.
        Grid.SetColumnSpan(bannerCell, 2);
        _root.Children.Add(_notice.Root);
        _root.Children.Add(bannerCell);
        _root.Children.Add(_lanesScroll);
        _root.Children.Add(_panel.Root);
        _root.Children.Add(_spoken);
        _root.Children.Add(_inspector);
    }

    internal FrameworkElement Root => _root;

    /// <summary>
    /// The open detail, so the page can route the detail's transient focus its one way when
    /// the board hides, the same way it owns the Tasks window detail's.
    /// </summary>
    internal AgentTaskDetailView Inspector { get; }

    internal event Action<string>? CardSelected;
    internal event Action<string>? CardExpandRequested;
    internal event Action<AgentDoneWindow>? DoneWindowChosen;
    internal event Action? NoticeDismissed;
    internal event Action<string>? MoveToTechDebtRequested;
    internal event Action<string, Guid?>? RouteRequested;

    /// <summary>
    /// Focuses the first focusable element under a visible scope, in focus source `how`,
    /// returning whether focus took. A collapsed scope or one holding nothing focusable is
    /// skipped.
    /// </summary>
    private static bool FocusFirstIn(UIElement scope, FocusState how)
    {
        // Visibility is checked first, so a collapsed scope never takes focus, whatever it holds.
        if (scope.Visibility == Visibility.Visible && FocusManager.FindFirstFocusableElement(scope) is UIElement focus)
        {
            return focus.Focus(how);
        }
        return false;
    }

    /// <summary>
    /// The page just hid this board: releases whatever the third lane's title holds while
    /// the board is away.
    /// </summary>
    internal void Hidden() => _doneTitle.Hidden();

    /// <summary>
    /// Screen reader started or stopped; handed to the third lane's title.
    /// </summary>
    internal void SetScreenReader(bool running) => _doneTitle.SetScreenReader(running);

    /// <summary>
    /// Draws one frozen frame onto the open board: the banner, every lane, the panel that
    /// stands in for a board that does not read, and the open detail with its one action.
    /// `age` turns a card's time into the text it shows beside its title; `brief` phrases
    /// every card's row for the frame.
    /// </summary>
    internal void Update(AgentBoardPresentation presentation, Func<DateTimeOffset, string> age, AgentTaskDetailPresentation? detail, AgentTaskActionPresentation? action, AgentNoticePresentation? notice, AgentsBrief brief)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        ArgumentNullException.ThrowIfNull(age);
        ArgumentNullException.ThrowIfNull(brief);
        // Stored before anything is drawn, so the delayed card and window handlers check against
        // this frame and not an earlier one.
        _current = presentation;
        _brief = brief;
        _notice.Update(notice);
        // With no detail the inspector collapses, and its Auto column shrinks to nothing so the
        // board gets the full width.
        _inspector.Visibility = detail == null ? Visibility.Collapsed : Visibility.Visible;
        if (detail != null)
        {
            Inspector.Update(detail);
        }
        // No action while the detail is shut.
        Inspector.UpdateAction(detail == null ? null : action);

        // Match picks one drawing step and the trailing call runs it. The first case shows the
        // bare skeleton with nothing to announce. The second is the board file that could not be
        // read.
        presentation.Body.Match<Action>(
            () => () => ShowSkeleton(null),
            () => () => ShowPanel(AgentGlyphs.For(AgentPanelKind.Error), "Agents can't be shown", "Welsabex couldn't read this project's agent work."),
            loading => () => ShowSkeleton(loading.Spoken),
            panel => () => ShowPanel(AgentGlyphs.For(panel.Kind), panel.Title, panel.Detail),
            ready => () => ShowReady(ready.Board, age)
        )();
    }

    private void ShowSkeleton(string? spoken)
    {
        HideBanner();
        // The picker is not shown in this state, so whatever it holds is released here, as it is
        // when the page hides the board.
        _doneTitle.Hidden();
        _panel.Root.Visibility = Visibility.Collapsed;
        _lanesScroll.Visibility = Visibility.Visible;
        // The placeholder cards are hidden from screen readers while loading. ShowReady switches
        // the view back to Content.
        AutomationProperties.SetAccessibilityView(_lanesScroll, AccessibilityView.Raw);
        // SkeletonTitles and SkeletonCards are indexed by lane, so each needs at least as many
        // entries as there are lanes.
        for (var index = 0; index < _lanes.Length; index++)
        {
            _titles[index].Update(AgentBoardChrome.SkeletonTitles[index], null, true);
            _lanes[index].ShowPlaceholders(AgentBoardChrome.SkeletonCards[index]);
        }
        // Over the skeleton the third lane shows its plain title, and the done-window picker stays
        // hidden.
        _titles[2].Root.Visibility = Visibility.Visible;
        _doneTitle.Root.Visibility = Visibility.Collapsed;
        Say(spoken);
    }

    private void ShowPanel(string glyph, string title, string detail)
    {
        HideBanner();
        _doneTitle.Hidden();
        _lanesScroll.Visibility = Visibility.Collapsed;
        _panel.Update(glyph, title, detail);
        _panel.Root.Visibility = Visibility.Visible;
        Say(null);
    }

    private void ShowReady(AgentReadyBoard board, Func<DateTimeOffset, string> age)
    {
        Say(null);
        _panel.Root.Visibility = Visibility.Collapsed;
        _lanesScroll.Visibility = Visibility.Visible;
        // This undoes the Raw view the skeleton set, so real cards are exposed to assistive
        // technology again.
        AutomationProperties.SetAccessibilityView(_lanesScroll, AccessibilityView.Content);
        if (board.StaleBanner?.Text is { } banner)
        {
            // The polite announcement fires when the banner's wording appears, not on every
            // refresh that leaves it standing.
            var announce = _bannerText.Text != banner;
            _banner.Visibility = Visibility.Visible;
            _bannerText.Text = banner;
            if (announce)
            {
                Chrome.Announce(_bannerText);
            }
        }
        else
        {
            HideBanner();
        }
        var selectedId = board.Selected?.TaskId;
        var lanes = board.Lanes;
        _titles[0].Update(lanes.Backlog.Title, lanes.Backlog.Count, false);
        _titles[1].Update(lanes.InProgress.Title, lanes.InProgress.Count, false);
        // The inverse of the skeleton swap: the picker replaces the plain third title.
        _titles[2].Root.Visibility = Visibility.Collapsed;
        _doneTitle.Root.Visibility = Visibility.Visible;
        _doneTitle.Update(lanes.Done);
        // Read the brief once here, so the card callbacks keep this frame's brief even if a later
        // Update replaces _brief before they run.
        var cardBrief = _brief.Card;
        // Backlog and in-progress cards never carry evidence. Only done entries pair a card with
        // its evidence.
        Draw(_lanes[0], lanes.Backlog.Content, card => (card, null), selectedId, age,
            card => cardBrief(card, AgentCardLane.Backlog));
        Draw(_lanes[1], lanes.InProgress.Content, card => (card, null), selectedId, age,
            card => cardBrief(card, AgentCardLane.InProgress));
        Draw(_lanes[2], lanes.Done.Content, done => (done.Card, done.Evidence), selectedId, age,
            card => cardBrief(card, AgentCardLane.Done));
    }

    private static void Draw<TCard>(AgentLaneView lane, AgentLaneContent<TCard> content,
        Func<TCard, (AgentCard Card, AgentEvidence? Evidence)> line, string? selected, Func<DateTimeOffset, string> age,
        Func<AgentCard, AgentCardBrief> brief)
    {
        // Match returns the drawing step; the trailing call runs it, showing either the cards or
        // the lane's note.
        content.Match<Action>(
            cards => () => lane.ShowCards(cards.Select(line).ToList(), selected, age, brief),
            note => () => lane.ShowNote(note)
        )();
    }

    /// <summary>Forwards a card's delayed move request only while its task is still on the open board.</summary>
    private void MoveCardToTechDebt(string id)
    {
        // The card's request can arrive after a newer frame was drawn. A task that frame no longer
        // holds is dropped.
        if (AgentBoardChrome.CardOnBoard(_current, id))
        {
            MoveToTechDebtRequested?.Invoke(id);
        }
    }

    /// <summary>Forwards a card's delayed route request only while its task is still on the open board.</summary>
    private void RouteCard(string id, Guid? machine)
    {
        if (AgentBoardChrome.CardOnBoard(_current, id))
        {
            RouteRequested?.Invoke(id, machine);
        }
    }

    /// <summary>Hands a card's click up only while its task is still on the open board.</summary>
    private void SelectCard(string id)
    {
        if (AgentBoardChrome.CardOnBoard(_current, id))
        {
            CardSelected?.Invoke(id);
        }
    }

    /// <summary>Hands a card's expand request up only while its task is still on the open board.</summary>
    private void ExpandCard(string id)
    {
        if (AgentBoardChrome.CardOnBoard(_current, id))
        {
            CardExpandRequested?.Invoke(id);
        }
    }

    /// <summary>
    /// Hands a picked window up only while the open frame still offers it. A pick off a frame
    /// where the option is gone makes the title check back to what is applied, so it never
    /// keeps a stranded selection.
    /// </summary>
    private void ChooseDoneWindow(AgentDoneWindow window)
    {
        if (AgentBoardChrome.WindowOffered(_current, window))
        {
            DoneWindowChosen?.Invoke(window);
        }
        else
        {
            _doneTitle.CheckApplied();
        }
    }

    private void HideBanner()
    {
        _banner.Visibility = Visibility.Collapsed;
        // Clearing the text matters. When the same wording returns after the banner was hidden,
        // the comparison in ShowReady sees a change and announces it again.
        _bannerText.Text = string.Empty;
    }

    private void Say(string? spoken)
    {
        if (spoken is null)
        {
            _spoken.Visibility = Visibility.Collapsed;
            // Emptied for the same reason: a later prompt with the old words still counts as new.
            _spoken.Text = string.Empty;
            return;
        }
        // The announcement fires on a change of words or when the prompt becomes
        // visible again with identical words.
        var announce = _spoken.Text != spoken || _spoken.Visibility != Visibility.Visible;
        _spoken.Visibility = Visibility.Visible;
        _spoken.Text = spoken;
        if (announce)
        {
            Chrome.Announce(_spoken);
        }
    }
}
