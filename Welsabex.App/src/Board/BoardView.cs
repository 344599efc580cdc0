using Welsabex.App.Agents;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Linq;
using Windows.UI.ViewManagement;

namespace Welsabex.App.Board;

// The working desk: an ordered strip of lane columns that fills the window, scrolling
// sideways only when more panels exist than fit. Every column keeps moving cards in *and*
// out — a panel is a way to look at work, never a way to hold it, and nothing is parked
// in a separate drawer off-screen where nobody can reach it.
internal sealed class BoardView
{
    private readonly StackPanel _columns;
    private readonly ScrollViewer _scroll;
    private readonly Grid _stack;
    private readonly List<BoardColumnView> _views = [];
    private readonly DoneClearCelebrationView _celebration = new();
    private readonly AgentActionNoticeView _handOverNotice = new(new AgentBoardInk(), "HandOverNotice");
    private bool _celebrateDoneClear = true;
    private bool _celebrationAllowed;

    internal event Action<string, WorkLane>? MoveRequested;
    internal event Action<WorkLane>? CreateRequested;
    internal event Action? ClearRequested;
    internal event Action<string>? DeleteRequested;
    internal event Action<string>? CardSelected;
    internal event Action<string>? CardPressed;
    internal event Action<string>? CardActivated;
    internal event Action<string>? CapsuleActionInvoked;
    internal event Action<CardBriefChoice>? BriefChosen;
    internal event Action? HandOverNoticeDismissed;
    internal event Action? ShowOnAgentsBoardRequested;

    internal BoardView()
    {
        // Vertical scrolling is off so each column stretches to the window height and only the
        // strip scrolls sideways.
        _columns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = BoardColumnMetrics.Spacing, VerticalAlignment = VerticalAlignment.Stretch };
        _scroll = new ScrollViewer
        {
            Content = _columns,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 0, 12),
        };
        // Column widths depend on the viewport width, so every resize refits them.
        _scroll.SizeChanged += (_, _) => FitColumns();

        var overlay = new StackPanel { Spacing = 8 };
        overlay.Children.Add(_handOverNotice.Root);
        _handOverNotice.DismissRequested += () => HandOverNoticeDismissed?.Invoke();
        _handOverNotice.ShowRequested += () => ShowOnAgentsBoardRequested?.Invoke();
        // Returns false when the columns are hidden or hold nothing focusable.
        _handOverNotice.FocusAfterDismiss = how =>
            _scroll.Visibility == Visibility.Visible
            && FocusManager.FindFirstFocusableElement(_scroll) is UIElement root
            && root.Focus(how);

        var stack = new Grid();
        _stack = stack;
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(overlay, 0);
        Grid.SetRow(_scroll, 1);
        stack.Children.Add(overlay);
        stack.Children.Add(_scroll);
        // Spanning both rows and added last, the celebration draws over the notice and the columns
        // alike.
        Grid.SetRow(_celebration.Root, 0);
        Grid.SetRowSpan(_celebration.Root, 2);
        stack.Children.Add(_celebration.Root);

        Root = stack;
    }

    internal Microsoft.UI.Xaml.FrameworkElement Root { get; }

    internal void FocusHandOverNotice() { _handOverNotice.FocusDismiss(); }

    internal void Update(BoardPresentation board, string? selectedCardId, bool acceptsGesture, bool celebrateDoneClear, bool doneClearExpected, AgentNoticePresentation? handOverNotice = null)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Kept for the next clear request, which decides then whether a celebration is allowed.
        _celebrateDoneClear = celebrateDoneClear;
        _handOverNotice.Update(handOverNotice);
        // The gap is only wanted when a notice sits above the columns.
        _stack.RowSpacing = handOverNotice is null ? 0 : 10;
        SyncColumnControls(board);
        // The chance to celebrate closes the instant the reality disagrees: a cancelled
        // escape or a clear that bulk removal refused leaves no cards to collect, so nothing
        // may still be armed to read it as having worked.
        _celebration.Arm(doneClearExpected && _celebrationAllowed);
        // SyncColumnControls has just made _views match board.Columns one-for-one and in order, so
        // index i addresses the same lane in both.
        for (var i = 0; i < board.Columns.Count; i++)
        {
            _views[i].Update(board.Columns[i], selectedCardId, acceptsGesture);
        }
        // Last, because only the rebuilt panels know where the Done lane is this time round —
        // and because this alone knows whether the clear happened: on a cancelled escape the
        // panels are unchanged, so captured cards must be let back, not left to vanish.
        _celebration.Play(doneClearExpected);
    }

    // Blank at once — closing the desk while the cards are still flying must not leave the
    // coaster stranded where nobody looked.
    internal void StandDown() { _celebration.StandDown(); }

    /// <summary>
    /// A fresh UISettings reads the system animation setting as it is now, so turning animations
    /// off takes effect at the next clear.
    /// </summary>
    private bool ShouldCelebrate() => _celebrateDoneClear && new UISettings().AnimationsEnabled;

    // Columns are rebuilt only when the lane set changes — on every tick their width,
    // scroll and any in-flight drag would otherwise be thrown away by the reconciliation.
    private void SyncColumnControls(BoardPresentation board)
    {
        var lanes = board.Columns.Select(column => column.Lane).ToList();
        // The count check lets a lane added or removed skip the sequence walk.
        if (_views.Count == lanes.Count && _views.Select(v => v.Lane).SequenceEqual(lanes))
        {
            return;
        }

        // The cards being collected go with the panels they were collected from.
        _celebration.StandDown();
        _columns.Children.Clear();
        _views.Clear();
        foreach (var lane in lanes)
        {
            var view = new BoardColumnView(lane);
            view.MoveRequested += (cardId, target) => MoveRequested?.Invoke(cardId, target);
            view.CreateRequested += target => CreateRequested?.Invoke(target);
            view.ClearRequested += () =>
            {
                // Captured when the clear is asked for, not when it lands, so Update arms the
                // celebration only if it was allowed at that moment.
                _celebrationAllowed = ShouldCelebrate();
                ClearRequested?.Invoke();
            };
            // Only the Done lane hands its leaving cards to the celebration; every other lane gets
            // null.
            view.OfferLeavingCardsTo(lane is WorkLane.Done ? _celebration.Collect : null);
            view.DeleteRequested += cardId => DeleteRequested?.Invoke(cardId);
            view.CardSelected += cardId => CardSelected?.Invoke(cardId);
            view.CardPressed += cardId => CardPressed?.Invoke(cardId);
            view.CardActivated += cardId => CardActivated?.Invoke(cardId);
            view.CapsuleActionInvoked += cardId => CapsuleActionInvoked?.Invoke(cardId);
            view.BriefChosen += choice => BriefChosen?.Invoke(choice);
            _columns.Children.Add(view.Root);
            _views.Add(view);
        }
        FitColumns();
    }

    // Recomputed whenever the window or the strip is resized.
    private void FitColumns()
    {
        // Width is derived from the visible width and the number of lanes, so both changes must
        // come through here.
        var width = BoardColumnMetrics.ColumnWidth(_scroll.ActualWidth, _views.Count);
        foreach (var view in _views)
        {
            view.Root.Width = width;
        }
    }
}
