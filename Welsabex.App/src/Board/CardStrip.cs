/*
 * Keeps a vertical panel of card views in step with a list of card presentations. Update applies
 * the edits from CardListReconciliation.Between to three parallel lists (the panel's children, the
 * views and the cards), so index i in each refers to the same card, and then marks the selected
 * one. Events from each card view are passed on through the strip's own events.
 */
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Board;

// The My Day strip.
internal sealed class CardStrip
{
    private readonly StackPanel _panel;
    private readonly List<CardPresentation> _cards = [];
    private readonly List<BoardCardView> _views = [];

    internal CardStrip()
    {
        _panel = new StackPanel { Spacing = 12 };
    }

    internal FrameworkElement Root => _panel;

    internal event Action<string>? CardSelected;
    internal event Action<string>? CardPressed;
    internal event Action<string>? CardActivated;
    internal event Action<string>? CapsuleActionInvoked;
    internal event Action<CardBriefChoice>? BriefChosen;

    // Told about every card that leaves the strip, together with its view.
    internal Action<string, FrameworkElement>? CardLeaving { get; set; }

    internal void Update(IReadOnlyList<CardPresentation> next, string? selectedCardId)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Each edit is applied to all three lists at the same index, which keeps them aligned for
        // the next edit.
        foreach (var edit in CardListReconciliation.Between(_cards, next))
        {
            edit.Match(
                remove: index =>
                {
                    // Raised before the removal, so the handler receives the view while it is
                    // still in the panel.
                    CardLeaving?.Invoke(_cards[index].Id, _views[index].Root);
                    _panel.Children.RemoveAt(index);
                    _views.RemoveAt(index);
                    _cards.RemoveAt(index);
                    // Match needs a result; the zero is ignored.
                    return 0;
                },
                insert: (index, card) =>
                {
                    var view = new BoardCardView(card);
                    view.Selected += OnCardSelected;
                    view.Pressed += OnCardPressed;
                    view.Activated += OnCardActivated;
                    view.CapsuleActionInvoked += OnCapsuleAction;
                    view.BriefChosen += choice => BriefChosen?.Invoke(choice);
                    _panel.Children.Insert(index, view.Root);
                    _views.Insert(index, view);
                    _cards.Insert(index, card);
                    return 0;
                },
                replace: (index, card) =>
                {
                    // The existing view is updated in place rather than rebuilt.
                    _views[index].Update(card);
                    _cards[index] = card;
                    return 0;
                });
        }
        // Selection is set again on every card after the edits, so only a card whose id equals
        // selectedCardId is highlighted, and none is when it is null.
        for (var i = 0; i < _views.Count; i++)
        {
            _views[i].SetSelected(_cards[i].Id == selectedCardId);
        }
    }

    private void OnCardSelected(string cardId) => CardSelected?.Invoke(cardId);

    private void OnCardPressed(string cardId) => CardPressed?.Invoke(cardId);

    private void OnCardActivated(string cardId) => CardActivated?.Invoke(cardId);

    private void OnCapsuleAction(string cardId) => CapsuleActionInvoked?.Invoke(cardId);
}
