/*
 * Lays out the lane board: an available-count pill, a horizontally scrolling row of lane columns,
 * and a celebration overlay spanning both rows. Update refreshes the pill, rebuilds column views
 * only when the lane sequence changes, then updates each column between arming and playing the
 * celebration. Column events are re-raised unchanged, and a clear request first records whether
 * celebrating is allowed. CardStrip keeps a panel of card views aligned with the last card list by
 * applying reconciliation edits, reporting each leaving card before removing it.
 */
using Windows.UI.ViewManagement;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App.Board;

/// <summary>The lane board.</summary>
internal sealed class BoardView
{
    private readonly StackPanel _columns;
    private readonly Border _available;
    private readonly TextBlock _availableText;
    private readonly ScrollViewer _scroll;
    private readonly List<BoardColumnView> _views = [];
    private readonly DoneClearCelebrationView _celebration = new();
    /// <summary>
    /// Set when a column raises ClearRequested, from the settings at that moment; Update arms the
    /// celebration only if this is true and a done clear is expected.
    /// </summary>
    private bool _celebrationAllowed;
    private bool _celebrateDoneClear = true;

    internal BoardView()
    {
        _columns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = BoardColumnMetrics.Spacing,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _availableText = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexPositive"),
        };
        _available = new Border
        {
            Child = _availableText,
            Padding = new Thickness(10, 5, 10, 5),
            Background = Palette.Brush("WelsabexPositiveWash"),
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(999),
            Visibility = Visibility.Collapsed,
        };

        _scroll = new ScrollViewer
        {
            Content = _columns,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 0, 12),
        };
        // Column widths depend on the viewport width, so they are recomputed on every size change
        // as well as after each rebuild.
        _scroll.SizeChanged += (_, _) => FitColumns();

        var grid = new Grid { RowSpacing = 10 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_available, 0);
        Grid.SetRow(_scroll, 1);
        grid.Children.Add(_available);
        grid.Children.Add(_scroll);
        // Spanning both rows lets the celebration cover the pill and the columns; added last, it
        // draws above them.
        Grid.SetRow(_celebration.Root, 0);
        Grid.SetRowSpan(_celebration.Root, 2);
        grid.Children.Add(_celebration.Root);
        Root = grid;
    }

    internal FrameworkElement Root { get; }

    internal event Action<string, WorkLane>? MoveRequested;
    internal event Action<WorkLane>? CreateRequested;
    internal event Action? ClearRequested;
    internal event Action<string>? DeleteRequested;
    internal event Action<string>? CardSelected;
    internal event Action<string>? CardActivated;
    internal event Action<string>? CapsuleActionInvoked;

    internal void Update(
        BoardPresentation board,
        string? selectedCardId,
        bool acceptsGesture,
        int? availableCount,
        bool celebrateDoneClear,
        bool doneClearExpected)
    {
        ArgumentNullException.ThrowIfNull(board);
        _celebrateDoneClear = celebrateDoneClear;
        RenderAvailable(availableCount);
        // Must precede the loop: it leaves _views with one view per board column in the same lane
        // order, so _views[column] is valid.
        SyncColumnControls(board);
        // Arm comes before the column updates, which can hand cards leaving the Done lane to
        // _celebration.Collect; Play comes after them.
        _celebration.Arm(doneClearExpected && _celebrationAllowed);
        for (var column = 0; column < board.Columns.Count; column++)
        {
            _views[column].Update(board.Columns[column], selectedCardId, acceptsGesture);
        }
        _celebration.Play(doneClearExpected);
    }

    internal void StandDown() => _celebration.StandDown();

    /// <summary>
    /// Both the caller's setting and the system animation setting must allow it; with animations
    /// off this is false even when celebrateDoneClear is true.
    /// </summary>
    private bool ShouldCelebrate() => _celebrateDoneClear &&
        new UISettings().AnimationsEnabled;

    private void RenderAvailable(int? count)
    {
        // Null hides the pill; zero still shows it as "0 available".
        if (count is not { } available)
        {
            _available.Visibility = Visibility.Collapsed;
            return;
        }

        _available.Visibility = Visibility.Visible;
        _availableText.Text = $"{available} available";
        // The spoken name adds the noun and its plural: 1 gives "1 available task", 3 gives "3
        // available tasks" while the visible text reads "3 available".
        AutomationProperties.SetName(_available,
            available == 1 ? "1 available task" : $"{available} available tasks");
    }

    private void SyncColumnControls(BoardPresentation board)
    {
        var lanes = board.Columns.Select(column => column.Lane).ToList();
        // The same lanes in the same order keep the existing views; any difference, even a reorder
        // of the same lanes, rebuilds every column.
        if (_views.Count == lanes.Count &&
            _views.Select(view => view.Lane).SequenceEqual(lanes))
        {
            return;
        }

        _celebration.StandDown();
        _columns.Children.Clear();
        _views.Clear();
        foreach (var lane in lanes)
        {
            var view = new BoardColumnView(lane);
            view.MoveRequested += (cardId, targetLane) => MoveRequested?.Invoke(cardId, targetLane);
            view.CreateRequested += targetLane => CreateRequested?.Invoke(targetLane);
            view.ClearRequested += () =>
            {
                // Sampled before the request is forwarded, so the flag is already set when
                // ClearRequested is raised.
                _celebrationAllowed = ShouldCelebrate();
                ClearRequested?.Invoke();
            };
            // Only the Done column hands leaving cards to the celebration; other lanes get null.
            view.OfferLeavingCardsTo(lane == WorkLane.Done ? _celebration.Collect : null);
            view.DeleteRequested += cardId => DeleteRequested?.Invoke(cardId);
            view.CardSelected += cardId => CardSelected?.Invoke(cardId);
            view.CardActivated += cardId => CardActivated?.Invoke(cardId);
            view.CapsuleActionInvoked += cardId => CapsuleActionInvoked?.Invoke(cardId);
            _columns.Children.Add(view.Root);
            _views.Add(view);
        }

        FitColumns();
    }

    private void FitColumns()
    {
        // Before first layout ActualWidth is 0; the SizeChanged handler reapplies widths once the
        // real width is known.
        var width = BoardColumnMetrics.ColumnWidth(_scroll.ActualWidth, _views.Count);
        foreach (var view in _views) view.Root.Width = width;
    }
}

/// <summary>A reusable keyed card list.</summary>
internal sealed class CardStrip
{
    private readonly StackPanel _panel;
    /// <summary>
    /// _cards, _views and the panel's children stay index-aligned: every edit below changes all
    /// three at the same index.
    /// </summary>
    private readonly List<CardPresentation> _cards = [];
    private readonly List<BoardCardView> _views = [];

    internal CardStrip()
    {
        _panel = new StackPanel { Spacing = 12 };
    }

    internal FrameworkElement Root => _panel;
    internal event Action<string>? CardSelected;
    internal event Action<string>? CardActivated;
    internal event Action<string>? CapsuleActionInvoked;
    internal Action<string, FrameworkElement>? CardLeaving { get; set; }

    internal void Update(IReadOnlyList<CardPresentation> next, string? selectedCardId)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Edits are applied in order, each index referring to the lists as the earlier edits left
        // them.
        foreach (var edit in CardListReconciliation.Between(_cards, next))
        {
            edit.Match(
                removed: index =>
                {
                    // The leaving card is reported while its element is still in the panel, before
                    // it is removed.
                    CardLeaving?.Invoke(_cards[index].Id, _views[index].Root);
                    _panel.Children.RemoveAt(index);
                    _views.RemoveAt(index);
                    _cards.RemoveAt(index);
                    // Match needs a result, so each branch returns 0.
                    return 0;
                },
                added: (index, card) =>
                {
                    var view = new BoardCardView(card);
                    view.Selected += OnCardSelected;
                    view.Activated += OnCardActivated;
                    view.CapsuleActionInvoked += OnCapsuleAction;
                    _panel.Children.Insert(index, view.Root);
                    _views.Insert(index, view);
                    _cards.Insert(index, card);
                    return 0;
                },
                mutated: (index, card) =>
                {
                    // A changed card updates its existing view in place instead of replacing it.
                    _views[index].Update(card);
                    _cards[index] = card;
                    return 0;
                });
        }

        // Selection is reapplied to every card after the edits, which also clears it on cards that
        // are no longer selected.
        for (var index = 0; index < _views.Count; index++)
            _views[index].SetSelected(_cards[index].Id == selectedCardId);
    }

    private void OnCardSelected(string cardId) => CardSelected?.Invoke(cardId);
    private void OnCardActivated(string cardId) => CardActivated?.Invoke(cardId);
    private void OnCapsuleAction(string cardId) => CapsuleActionInvoked?.Invoke(cardId);
}
