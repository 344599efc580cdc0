using Welsabex.App.Agents;
using Welsabex.App.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using global::Welsabex.Boundary;

namespace Welsabex.App.HeadsUp;

/// <summary>
/// Heads Up — the decision inbox. One reading column of sentences beside the
/// workspace's own profile word for word; the viewer's kind
/// filter and the workspace's hand-assigned order are the entire sorting story.
///
/// Held local and nothing
/// more: which row the detail shows and where the text sits are
/// presentation, and a sign-out or a deleted database takes the view tree
/// with them. Repainting the same rows must not jump the
/// page back to the top, so the list is rebuilt in place and the scroll offset
/// never moves.
///
/// Thin, and it stays thin: this view builds what it is asked for, sends the
/// gesture upward, and decides nothing. Which commands exist, which ones this
/// viewer may take, the fixed verbs' order and disabled reasons, and what the
/// repository said are the shell's, read again on every model publication, so
/// this view cannot be held to yesterday's answer about any of it (BB).
/// </summary>
internal sealed class HeadsUpView
{
    private readonly HeadsUpDetailView _detail = new();
    private readonly TextBlock _count;
    private readonly TextBlock _viewer;
    private readonly StackPanel _chips;
    private readonly StackPanel _rows;
    private readonly StackPanel _empty;
    private readonly TextBlock _emptyTitle;
    private readonly TextBlock _emptyDetail;
    private readonly AgentActionNoticeView _notice = new(new AgentBoardInk(), "DropRequestNotice");
    /// <summary>
    /// Mirrors detail.Key from the latest Update. It is used to highlight the matching card and to
    /// remember which row was answered.
    /// </summary>
    private HeadsUpRef? _selectedKey;
    /// <summary>
    /// The last reveal token acted on. Compared in Update so the same token never scrolls twice.
    /// </summary>
    private long _revealed;

    internal HeadsUpView()
    {
        _count = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.Brush("WelsabexInk")
        };
        _viewer = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkMeta")
        };
        _chips = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(_chips, "Filter by kind");

        _rows = new StackPanel { Spacing = 12 };
        AutomationProperties.SetName(_rows, "Waiting on you");

        _emptyTitle = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk")
        };
        _emptyDetail = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = Palette.Brush("WelsabexInkMeta")
        };
        _empty = new StackPanel
        {
            Spacing = 8,
            Visibility = Visibility.Collapsed,
            Children = { _emptyTitle, _emptyDetail }
        };

        var filters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children = { _count, _chips }
        };

        var header = new StackPanel
        {
            Spacing = 4,
            Children = { filters, _viewer }
        };

        var reading = new Grid
        {
            RowSpacing = 18
        };
        reading.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        reading.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Three rows: header, empty-state message, then the list and detail, which take the
        // remaining height.
        reading.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _notice.DismissRequested += () => DropRequestNoticeDismissed?.Invoke();
        _notice.FocusAfterDismiss = HandFocusOn;

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Spacing = 12, Children = { _notice.Root, _rows } }
        };

        // The inspector rejoins the reading pane as a docked column beside the
        // list, never a panel. Its content keeps a fixed width rather than
        // stretching — it projects a record, it does not fill a reading
        // column.
        var content = new Grid { ColumnSpacing = 16 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _detail.Root.Width = Chrome.Metric("WelsabexInspectorWidth");
        _detail.Root.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetColumn(scroll, 0);
        Grid.SetColumn(_detail.Root, 1);
        content.Children.Add(scroll);
        content.Children.Add(_detail.Root);

        Grid.SetRow(header, 0);
        Grid.SetRow(_empty, 1);
        Grid.SetRow(content, 2);

        reading.Children.Add(header);
        reading.Children.Add(_empty);
        reading.Children.Add(content);
        Root = reading;

        _detail.DecisionAnswered += AnswerDecision;
        // When the detail gives focus up, it goes back to the list instead of being dropped.
        _detail.DropRequestLeftWithFocus += how => HandFocusOn(how);
        _detail.ProposalLeftWithFocus += how => HandFocusOn(how);
    }

    internal FrameworkElement Root { get; }

    internal event Action<HeadsUpItemKind?>? FilterChosen;

    internal event Action<HeadsUpRow>? RowSelected;

    internal event Action<string>? OpenRequested
    {
        add => _detail.OpenRequested += value;
        remove => _detail.OpenRequested -= value;
    }

    internal event Action<string>? ClearBlockerRequested
    {
        add => _detail.ClearBlockerRequested += value;
        remove => _detail.ClearBlockerRequested -= value;
    }

    internal event Action<string>? CreateToUnblockRequested
    {
        add => _detail.CreateToUnblockRequested += value;
        remove => _detail.CreateToUnblockRequested -= value;
    }

    internal FrameworkElement? TourAnchorFor(string itemId, HeadsUpTourAnchor anchor) =>
        _detail.AnchorFor(itemId, anchor);

    /// <summary>
    /// Heard where a plain sentence names an item — the blocker chain, a
    /// decision row, a resend — and carries on the same way every other run
    /// of the surface does it. The row finds the one item of the page it
    /// named and the shell opens it; ids that are not on the page open
    /// nowhere rather than falling back to a viewer's own.
    /// </summary>
    internal event Action<string>? OpenAgentRequested
    {
        add => _detail.OpenAgentRequested += value;
        remove => _detail.OpenAgentRequested -= value;
    }

    internal event Action<HeadsUpDecisionAnswer, string?>? DecisionAnswered;

    internal event Action? ResendRequested
    {
        add => _detail.ResendRequested += value;
        remove => _detail.ResendRequested -= value;
    }

    internal event Action<AgentReleaseAnswer>? DropRequestAnswered
    {
        add => _detail.DropRequestAnswered += value;
        remove => _detail.DropRequestAnswered -= value;
    }

    internal event Action<ProposalAnswer>? ProposalAnswered
    {
        add => _detail.ProposalAnswered += value;
        remove => _detail.ProposalAnswered -= value;
    }

    internal event Action? ProposalRetried
    {
        add => _detail.ProposalRetried += value;
        remove => _detail.ProposalRetried -= value;
    }

    internal event Action? DropRequestNoticeDismissed;

    /// <summary>
    /// Receiving keyboard focus is a walk arriving, not an activation: a row
    /// takes intent only through an explicit DO-press.
    /// </summary>
    private bool HandFocusOn(FocusState how) => HandFocusOn(how, null);

    private bool HandFocusOn(FocusState how, HeadsUpRef? preferredRow)
    {
        // The root and the focused element are captured now so the queued callback can tell
        // whether anything moved in between.
        var root = Root.XamlRoot;
        var current = root is null ? null : FocusManager.GetFocusedElement(root);
        // The lookup runs later on the dispatcher, after the current Update has finished adding
        // the rebuilt rows. The result says only whether the work was queued, not whether focus
        // landed anywhere.
        return _rows.DispatcherQueue.TryEnqueue(() =>
        {
            if (preferredRow is not null)
            {
                // Give up if the window changed or focus moved while this waited in the queue, so
                // a newer user move is never overridden by a stale request.
                if (root is null || Root.XamlRoot != root || !ReferenceEquals(current, FocusManager.GetFocusedElement(root)))
                    return;
                // Rows are matched by the key stored in each button's Tag, so focus returns to the
                // same item even though its button is a new instance.
                if (_rows.Children.OfType<Button>()
                        .FirstOrDefault(button => button.Tag is HeadsUpRef row && row == preferredRow)
                        ?.Focus(how) == true)
                    return;
            }

            // Fallback order: first focusable row, then the detail pane. An empty list with
            // nothing focusable in the detail ends here.
            if (FocusManager.FindFirstFocusableElement(_rows) is UIElement row && row.Focus(how))
                return;
            if (FocusManager.FindFirstFocusableElement(_detail.Root) is UIElement answer && answer.Focus(how))
                return;
            // Chips are the last resort only on the answered-row path. The plain path, after a
            // notice dismissal or the detail giving up focus, stops at the detail pane.
            if (preferredRow is not null && FocusManager.FindFirstFocusableElement(_chips) is UIElement chip)
                chip.Focus(how);
        });
    }

    /// <summary>
    /// An explicit answer interrupts the walk. When DO had keyboard focus,
    /// return it to the row that was answered; where the mouse owned focus,
    /// HandFocusOn deliberately takes no speculative move.
    /// </summary>
    private void AnswerDecision(HeadsUpDecisionAnswer answer, string? text, bool hadKeyboardFocus)
    {
        // Read the key before raising the event: a handler that republishes through Update
        // replaces _selectedKey with the next item's key.
        var answered = _selectedKey;
        DecisionAnswered?.Invoke(answer, text);
        if (hadKeyboardFocus && answered is not null)
            HandFocusOn(FocusState.Keyboard, answered);
    }

    private HeadsUpRef? FocusedRow()
    {
        // Only a keyboard-focused row button that is still in the list counts. Mouse or pointer
        // focus yields null, so a repaint never pulls focus back.
        if (Root.XamlRoot is { } root &&
            FocusManager.GetFocusedElement(root) is Button { FocusState: FocusState.Keyboard } button &&
            button.Tag is HeadsUpRef key &&
            _rows.Children.Contains(button))
            return key;
        return null;
    }

    internal void Update(
        HeadsUpPresentation inbox,
        HeadsUpDetail detail,
        bool acceptsGesture,
        long reveal = 0,
        AgentNoticePresentation? notice = null)
    {
        ArgumentNullException.ThrowIfNull(inbox);
        ArgumentNullException.ThrowIfNull(detail);

        // This must run before the children are cleared below. Once the focused button leaves the
        // tree, there is nothing left to identify.
        var focusedRow = FocusedRow();

        _notice.Update(notice);
        _detail.Update(detail, acceptsGesture);
        _selectedKey = detail.Key;
        // Every publication starts from an empty list, empty chips and a hidden viewer line, so no
        // branch below inherits the previous state.
        _rows.Children.Clear();
        _chips.Children.Clear();
        _viewer.Text = string.Empty;
        Show(_viewer, false);

        inbox.Match(
            closed: () =>
            {
                _count.Text = string.Empty;
                // Closed shows nothing at all: no count, no empty message, and the rows are
                // already cleared.
                Show(_empty, false);
                return 0;
            },
            noPeople: () =>
            {
                _count.Text = string.Empty;
                Fill(
                    "Welsabex doesn't know who you are yet",
                    "Heads Up shows what is waiting on you, so it needs somebody to be. "
                    + "This workspace has no people in it yet — adding one is what fills this in.");
                return 0;
            },
            outranged: () =>
            {
                _count.Text = string.Empty;
                Fill(
                    "Heads Up could not be read",
                    "This copy of Welsabex does not recognise the answer the workspace gave. "
                    + "Nothing is wrong with the workspace; this build cannot show its decision inbox.");
                return 0;
            },
            waiting: waiting =>
            {
                // The count uses AllRows, so it shows the full total even while a kind filter
                // narrows the list.
                _count.Text = $"Needs you · {waiting.AllRows.Count}";
                // Speaking the resolution aloud is the whole point of walking
                // into a viewer you only walked into (BB): a sample stand-in
                // has to say so, or it reads as the sign-in being wrong.
                _viewer.Text = waiting.ResolvedBy == ViewerResolution.SampleFallback
                    ? $"Showing what is waiting on {waiting.Viewer.Name}, Welsabex's sample viewer."
                    : $"Showing what is waiting on {waiting.Viewer.Name}.";
                // With an empty name the sentence would read as a dangling phrase, so the line
                // stays hidden.
                Show(_viewer, waiting.Viewer.Name.Length > 0);
                BuildChips(waiting);

                var rows = waiting.Rows;
                if (rows.Count == 0)
                {
                    // Tells apart a filter that matched nothing from a queue that is truly empty.
                    // Only the first case points at clearing the filter.
                    if (waiting.IsFilteredToNothing)
                        Fill(
                            "Nothing of this kind is waiting",
                            "Other decisions are still waiting on you — clear the filter to see them.");
                    else
                        Fill(
                            "Nothing’s waiting on you",
                            HeadsUpInboxWords.QueueEmptyDetail(waiting.KindOptions.Select(option => option.Kind)));
                    return 0;
                }

                Show(_empty, false);

                FrameworkElement? picked = null;
                foreach (var row in rows)
                {
                    var element = Card(row);
                    _rows.Children.Add(element);
                    if (row.Key == _selectedKey) picked = element;
                }

                // Scrolling happens only for a new reveal token. A repaint with the same token,
                // including the default 0 against the initial 0, leaves the offset alone. When the
                // selected row is absent, the token is not recorded, so the reveal still fires
                // once the row appears.
                if (reveal != _revealed && picked is not null)
                {
                    _revealed = reveal;
                    // Queued because the card was only just added and has not been laid out yet.
                    picked.DispatcherQueue.TryEnqueue(() => picked.StartBringIntoView());
                }
                return 0;
            });

        // Keyboard focus goes back to the same item after the rebuild. If that item is gone,
        // HandFocusOn falls back to the first row.
        if (focusedRow is not null)
            HandFocusOn(FocusState.Keyboard, focusedRow);
    }

    private void BuildChips(HeadsUpPresentation.Waiting waiting)
    {
        _chips.Children.Add(Chip("All", null, waiting));
        foreach (var option in waiting.KindOptions)
            _chips.Children.Add(Chip(option.Title, option.Kind, waiting));
    }

    private Button Chip(string title, HeadsUpItemKind? kind, HeadsUpPresentation.Waiting waiting)
    {
        // A null kind is the All chip, so a null Filter marks All as selected.
        var selected = waiting.Filter == kind;
        var count = waiting.CountOf(kind);
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = HeadsUpInboxWords.Chip(title, count),
                FontSize = 12.5,
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = Palette.Brush(selected ? "WelsabexAccent" : "WelsabexInkSoft")
            },
            Background = Palette.Brush(selected ? "WelsabexAccentWash" : "WelsabexQuiet"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12, 6, 12, 6)
        };
        // The spoken name pairs title and count, for example "All, 3".
        AutomationProperties.SetName(button, $"{title}, {count}");
        button.Click += (_, _) => FilterChosen?.Invoke(kind);
        return button;
    }

    private FrameworkElement Card(HeadsUpRow row)
    {
        var title = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk")
        };
        foreach (var fragment in row.Runs)
            title.Inlines.Add(new Run
            {
                Text = fragment.Text,
                FontWeight = fragment.Strong ? FontWeights.SemiBold : FontWeights.Normal
            });

        var stack = new StackPanel
        {
            Spacing = 6,
            Children = { title }
        };
        if (row.Prompt is { Length: > 0 } prompt)
            stack.Children.Add(new TextBlock
            {
                Text = prompt,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkSoft")
            });
        if (row.Detail is { Length: > 0 } detail)
            stack.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkMeta")
            });
        if (row.MetaFragments.Count > 0)
            stack.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", row.MetaFragments),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkMeta")
            });

        var selected = row.Key == _selectedKey;
        var card = new Border
        {
            Background = Palette.Brush(selected ? "WelsabexCardHover" : "WelsabexCard"),
            BorderBrush = selected
                ? Chrome.Wash("WelsabexAccent", 0.35)
                : Palette.Brush("WelsabexInkFaint"),
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexCardRadius")),
            Padding = new Thickness(16, 14, 16, 14),
            Child = stack
        };
        AutomationProperties.SetName(card, row.AccessibilityText);
        AutomationProperties.SetAccessibilityView(stack, AccessibilityView.Raw);

        // Tag carries the row key that FocusedRow and HandFocusOn use to find this button again
        // after a rebuild.
        var button = new Button
        {
            Content = card,
            Tag = row.Key,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(button, row.AccessibilityText);
        // The card and its inner stack are hidden from automation, so a screen reader announces
        // the button's name once rather than every nested text block.
        AutomationProperties.SetAccessibilityView(card, AccessibilityView.Raw);
        button.Click += (_, _) => RowSelected?.Invoke(row);
        ToolTipService.SetToolTip(button, "Show this beside the list");
        return button;
    }

    private void Fill(string title, string detail)
    {
        _emptyTitle.Text = title;
        _emptyDetail.Text = detail;
        Show(_empty, true);
    }

    private static void Show(UIElement element, bool visible) =>
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
}
