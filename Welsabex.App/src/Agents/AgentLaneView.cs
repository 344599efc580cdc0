/*
 * Draws one board lane: a bordered column with the title above a vertical-only scroller around a
 * StackPanel. ShowCards, ShowNote and ShowPlaceholders each build the list of elements wanted and
 * hand it to Reconcile, which rearranges the panel's children in place. Card views are cached in
 * _cards across ShowCards calls so they keep their identity; the note and placeholder modes clear
 * that cache, so cards shown afterward are new views. Each card view's events are forwarded out of
 * the lane with the card's id.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Agents;

// One lane of the board: a scrolling list of cards under the lane's title. The list
// reconciles its cards by identity and moves them in place.
internal sealed class AgentLaneView
{
	internal const double Width = 318;
	internal const double Inset = 16;

	private const double ListPadding = 2;

	private readonly AgentBoardInk _ink;
	private readonly Border _root;
	private readonly StackPanel _list;
	private readonly ScrollViewer _scroll;
	private readonly TextBlock _note;
	/// <summary>
	/// Keyed by card id, with an occurrence suffix for repeats, compared ordinally.
	/// </summary>
	private readonly Dictionary<string, AgentCardView> _cards = new(StringComparer.Ordinal);
	/// <summary>
	/// Grows to the largest count ever asked for and is reused; it is never trimmed.
	/// </summary>
	private readonly List<FrameworkElement> _placeholders = [];

	internal AgentLaneView(AgentBoardInk ink, FrameworkElement title)
	{
		_ink = ink;

		_note = new()
		{
			FontSize = 13,
			Foreground = ink[AgentInkRole.Soft],
			HorizontalAlignment = HorizontalAlignment.Stretch,
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Center,
			Margin = new(18),
		};

		_list = new()
		{
			Spacing = 10,
			Padding = new(ListPadding),
		};

		_scroll = new()
		{
			Content = _list,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollMode = ScrollMode.Disabled,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
		};

		Grid content = new()
		{
			RowSpacing = 12,
		};

		content.RowDefinitions.Add(new() { Height = GridLength.Auto });
		content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });

		Grid.SetRow(_scroll, 1);

		content.Children.Add(title);
		content.Children.Add(_scroll);

		_root = new()
		{
			Child = content,
			Width = Width,
			Padding = new(Inset),
			CornerRadius = new(Chrome.Metric("WelsabexContainerRadius")),
			Background = ink[AgentInkRole.LaneFill],
			BorderBrush = ink[AgentInkRole.Rim],
			BorderThickness = new(1),
			VerticalAlignment = VerticalAlignment.Stretch,
		};
	}

	internal FrameworkElement Root => _root;

	internal event Action<string>? CardInvoked;

	internal event Action<string>? CardExpandRequested;

	internal event Action<string>? CardMoveToTechDebtRequested;

	internal event Action<string, Guid?>? CardRouteRequested;

	// The list holds exactly these cards, in order, without tearing any other card out:
	// matching cards keep their identity and move in one collection op each.
	internal void ShowCards(
		IReadOnlyList<(AgentCard Card, AgentEvidence Evidence)> cards,
		string? selected,
		Func<DateTimeOffset, string?> age,
		Func<AgentCard, AgentCardBrief> brief)
	{
		List<FrameworkElement> wanted = new(cards.Count);

		// A card served more than once in its lane takes one view per occurrence, and the
		// occurrence's index joins its key, so no two members of one list share a key.
		HashSet<string> kept = new(StringComparer.Ordinal);
		Dictionary<string, int> served = new(StringComparer.Ordinal);

		foreach ((AgentCard card, AgentEvidence evidence) in cards)
		{
			// For ids A, B, A, the occurrences come out 0, 0, 1 and the keys "A", "B" and "A\0"
			// followed by 1. The first occurrence keeps the bare id.
			int occurrence = served[card.Id] = served.GetValueOrDefault(card.Id, -1) + 1;
			string key = occurrence is 0 ? card.Id : $"{card.Id}\0{occurrence}";

			if (!_cards.TryGetValue(key, out AgentCardView? view))
			{
				// Built with the card id rather than the key, so events from every occurrence
				// report the same id.
				view = new(_ink, card.Id);
				view.Invoked += id => CardInvoked?.Invoke(id);
				view.ExpandRequested += id => CardExpandRequested?.Invoke(id);
				view.MoveToTechDebtRequested += id => CardMoveToTechDebtRequested?.Invoke(id);
				view.RouteRequested += (id, machine) => CardRouteRequested?.Invoke(id, machine);

				_cards[key] = view;
			}

			view.Update(
				card,
				evidence,
				selected is not null && string.Equals(card.Id, selected, StringComparison.Ordinal),
				age(card.LastReportAt),
				brief(card));

			kept.Add(key);
			wanted.Add(view.Root);
		}

		// The keys are copied with ToList before removal, because removing from the dictionary
		// while enumerating its keys would throw.
		foreach (string stale in _cards.Keys.Where(id => !kept.Contains(id)).ToList())
		{
			_cards.Remove(stale);
		}

		// Undoes the Raw view ShowPlaceholders may have set, so cards are exposed to assistive
		// tools again.
		AutomationProperties.SetAccessibilityView(_scroll, AccessibilityView.Content);

		Reconcile(wanted);
	}

	internal void ShowNote(string note)
	{
		_note.Text = note;

		_cards.Clear();

		AutomationProperties.SetAccessibilityView(_scroll, AccessibilityView.Content);
		Reconcile([_note]);
	}

	internal void ShowPlaceholders(int count)
	{
		while (_placeholders.Count < count)
		{
			_placeholders.Add(Placeholder());
		}

		_cards.Clear();

		// The silhouettes are a loading stand-in, not this lane's items.
		AutomationProperties.SetAccessibilityView(_scroll, AccessibilityView.Raw);

		// Only the first count silhouettes are wanted; Reconcile drops any extra ones still in the
		// panel.
		Reconcile([.. _placeholders.Take(count)]);
	}

	// Matching children move into place by a single collection operation; nothing is torn
	// out and rebuilt.
	private void Reconcile(IReadOnlyList<FrameworkElement> wanted)
	{
		UIElementCollection children = _list.Children;

		for (int index = 0; index < wanted.Count; index++)
		{
			FrameworkElement element = wanted[index];

			if (index < children.Count && ReferenceEquals(children[index], element))
			{
				continue;
			}

			int current = children.IndexOf(element);

			if (current >= 0)
			{
				children.Move((uint)current, (uint)index);
			}
			else
			{
				children.Insert(index, element);
			}
		}

		// Anything still here was not wanted, because every wanted element was placed ahead of it.
		while (children.Count > wanted.Count)
		{
			children.RemoveAt(children.Count - 1);
		}
	}

	/// <summary>
	/// A card-sized silhouette with two bars, 180 and 120 wide, hidden from assistive tools.
	/// </summary>
	private FrameworkElement Placeholder()
	{
		Border Line(double width, AgentInkRole role) => new()
		{
			Width = width,
			Height = 10,
			CornerRadius = new(5),
			Background = _ink[role],
			HorizontalAlignment = HorizontalAlignment.Left,
		};

		StackPanel lines = new()
		{
			Spacing = 8,
			VerticalAlignment = VerticalAlignment.Center,
		};

		lines.Children.Add(Line(180, AgentInkRole.Placeholder));
		lines.Children.Add(Line(120, AgentInkRole.PlaceholderSoft));

		Border placeholder = new()
		{
			Child = lines,
			MinHeight = 64,
			Padding = new(Inset, 0, Inset, 0),
			CornerRadius = new(Chrome.Metric("WelsabexControlRadius")),
			Background = _ink[AgentInkRole.Card],
			BorderBrush = _ink[AgentInkRole.CardRing],
			BorderThickness = new(1),
		};

		AutomationProperties.SetAccessibilityView(placeholder, AccessibilityView.Raw);

		return placeholder;
	}
}
