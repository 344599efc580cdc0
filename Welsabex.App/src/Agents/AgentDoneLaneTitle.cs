/*
 * Builds the Done lane's header row: a title, a count that is shown only when there is one, and a
 * chip whose radio menu picks a Done window. Update takes each lane snapshot. It writes the title,
 * count and chip text, rebuilds the menu only when the options or selection changed, then rechecks
 * the stored radio and repaints. Five flags (row hover, chip hover, chip focus, menu open, screen
 * reader) are set from pointer, focus, flyout and SetScreenReader calls, and every change funnels
 * into Paint. Clicking a radio raises Chosen with that option's value.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using Windows.UI;

namespace Welsabex.App.Agents;

// The Done lane's own title, with a chip whose menu picks how far back Done shows.
internal sealed class AgentDoneLaneTitle
{
	/// <summary>
	/// Serves as both the chip's automation name and the text of the menu's disabled header item.
	/// </summary>
	internal const string ChipName = "Done shows";

	internal const string ChipHelp = "How far back Done shows";

	private readonly AgentBoardInk _ink;
	private readonly Grid _root;

	private readonly TextBlock _title;
	private readonly TextBlock _count;
	private readonly NamedButton _chip;
	private readonly Border _chipFace;
	private readonly TextBlock _chipText;
	private readonly TextBlock _chipChevron;
	private readonly MenuFlyout _menu;

	/// <summary>
	/// Inputs to Paint only; each setter below writes one flag and repaints at once.
	/// </summary>
	private bool _rowHovered;
	private bool _chipHovered;
	private bool _chipFocused;
	private bool _menuOpen;
	private bool _screenReader;

	// The choice the menu was last built from, so the menu can be left alone while it is
	// unchanged.
	private AgentDoneWindowChoice? _shownChoice;

	internal AgentDoneLaneTitle(AgentBoardInk ink)
	{
		_ink = ink;

		_title = AgentLaneTitle.TitleText(ink);
		_count = AgentLaneTitle.CountText(ink);

		_chipText = new()
		{
			FontSize = 12,
		};

		_chipText.VerticalAlignment = VerticalAlignment.Center;

		_chipChevron = new()
		{
			Text = AgentGlyphs.Chevron,
			FontFamily = AgentGlyphs.Icons,
			FontSize = 9,
			FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
		};

		_chipChevron.VerticalAlignment = VerticalAlignment.Center;
		_chipChevron.Margin = new(0, 2, 0, 0);

		StackPanel chipContent = new()
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4,
		};

		chipContent.Children.Add(_chipText);
		chipContent.Children.Add(_chipChevron);

		_chipFace = new()
		{
			Child = chipContent,
			Height = 22,
			Padding = new(6, 0, 6, 0),
			CornerRadius = new(7),
		};

		_menu = new()
		{
			Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
		};

		// The open flag is set and painted before focus is sent into the menu, so Paint's reveal
		// decision already counts the menu as open.
		_menu.Opened += (_, _) =>
		{
			SetMenuOpen(true);
			FocusApplied();
		};
		_menu.Closed += (_, _) => SetMenuOpen(false);

		_chip = new()
		{
			Content = _chipFace,
			Flyout = _menu,
			Padding = new(0),
			CornerRadius = new(7),
			BorderThickness = new(0),
			VerticalAlignment = VerticalAlignment.Center,
		};

		Chrome.Clear(_chip, null, null);

		ToolTipService.SetToolTip(_chip, ChipHelp);
		AutomationProperties.SetName(_chip, ChipName);
		_chip.PointerEntered += (_, _) => SetChipHovered(true);
		_chip.PointerExited += (_, _) => SetChipHovered(false);
		_chip.GotFocus += (_, _) => SetChipFocused(true);
		_chip.LostFocus += (_, _) => SetChipFocused(false);

		// A transparent brush, unlike a null background, lets the whole row receive the pointer
		// events that drive the row hover flag, including over empty space.
		Grid root = new()
		{
			ColumnSpacing = 8,
			MinHeight = 22,
			Background = Chrome.Transparent,
		};

		_root = root;

		// The title takes the leftover width in the default column 0, while the chip and the count
		// size to their content, so the chip sits between them.
		_root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		_root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		_root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

		Grid.SetColumn(_chip, 1);
		Grid.SetColumn(_count, 2);

		_root.Children.Add(_title);
		_root.Children.Add(_chip);
		_root.Children.Add(_count);

		// The count is already spoken as part of the title's name.
		AutomationProperties.SetAccessibilityView(_count, AccessibilityView.Raw);

		_root.PointerEntered += (_, _) => SetRowHovered(true);
		_root.PointerExited += (_, _) => SetRowHovered(false);

		Paint();
	}

	internal FrameworkElement Root => _root;

	// The window picked in the chip's menu.
	internal event Action<AgentDoneWindow>? Chosen;

	internal void Update(AgentDoneLane lane)
	{
		ArgumentNullException.ThrowIfNull(lane);

		AgentLaneTitleText title = AgentBoardChrome.LaneTitle(lane.Title, lane.Count, false);

		_title.Text = title.Drawn;
		AutomationProperties.SetName(_title, title.Name);

		// A null count clears the text and collapses the element, so it takes no column width.
		_count.Text = title.Count ?? string.Empty;
		_count.Visibility = title.Count is null ? Visibility.Collapsed : Visibility.Visible;

		AgentDoneWindowChoice choice = lane.DoneWindow;
		// A null window title leaves the chip and its help text empty, but the chip is still made
		// visible.
		string window = AgentBoardChrome.DoneWindowTitle(choice) ?? string.Empty;

		_chipText.Text = window;
		AutomationProperties.SetHelpText(_chip, window);

		_chip.Visibility = Visibility.Visible;

		// Compares the selection and the options in order. If the options are the same but the
		// selection moved, the menu is still rebuilt; CheckApplied then marks the new value.
		if (!SameMenu(_shownChoice, choice))
		{
			Rebuild(choice);
		}

		// Stored after any rebuild, so CheckApplied and a later FocusApplied read the choice the
		// menu now holds.
		_shownChoice = choice;
		CheckApplied();
		Paint();
	}

	private static bool SameMenu(AgentDoneWindowChoice? shown, AgentDoneWindowChoice next)
		=> shown is not null && shown.Selected == next.Selected && shown.Options.SequenceEqual(next.Options);

	/// <summary>
	/// Layout: a disabled header, a separator, then one radio per option in a shared group. Each
	/// radio's Tag holds its value for CheckApplied to compare.
	/// </summary>
	private void Rebuild(AgentDoneWindowChoice choice)
	{
		_menu.Items.Clear();

		_menu.Items.Add(new MenuFlyoutItem { Text = ChipName, IsEnabled = false });
		_menu.Items.Add(new MenuFlyoutSeparator());

		foreach (AgentDoneWindowOption option in choice.Options)
		{
			RadioMenuFlyoutItem item = new()
			{
				Text = option.Title,
				GroupName = "agentDoneWindow",
				Tag = option.Value,
			};

			// Each item's handler raises the value of its own option.
			AgentDoneWindow value = option.Value;
			item.Click += (_, _) => Chosen?.Invoke(value);

			_menu.Items.Add(item);
		}
	}

	/// <summary>
	/// Runs on each menu open. It indexes radios only, so the header and separator don't shift
	/// positions. An index past the last radio finds nothing and leaves focus alone.
	/// </summary>
	private void FocusApplied()
	{
		AgentDoneWindowChoice? choice = _shownChoice;

		if (choice is null)
		{
			return;
		}

		// The radio carrying the stored value; FocusState.Keyboard paints the menu's focus ring.
		if (_menu.Items.OfType<RadioMenuFlyoutItem>().ElementAtOrDefault(AgentBoardChrome.FocusedWindowIndex(choice)) is not { } item)
		{
			return;
		}

		// Deferred through the item's dispatcher queue instead of being called inside the Opened
		// handler.
		item.DispatcherQueue.TryEnqueue(() => item.Focus(FocusState.Keyboard));
	}

	private void SetRowHovered(bool value)
	{
		_rowHovered = value;
		Paint();
	}

	private void SetChipHovered(bool value)
	{
		_chipHovered = value;
		Paint();
	}

	private void SetChipFocused(bool value)
	{
		_chipFocused = value;
		Paint();
	}

	private void SetMenuOpen(bool value)
	{
		_menuOpen = value;
		Paint();
	}

	/// <summary>
	/// Opacity 0 hides the chip face but keeps it in layout and hit testing. The chip can therefore
	/// still be hovered, focused and clicked while unrevealed.
	/// </summary>
	private void Paint()
	{
		bool revealed = AgentBoardChrome.RevealsDoneChip(
			_rowHovered,
			_chipFocused,
			_menuOpen,
			_screenReader);

		_chipFace.Opacity = revealed ? 1 : 0;

		// Hovering lights the chip only while it is revealed; an unrevealed hovered chip stays
		// transparent with soft text.
		bool lit = revealed && _chipHovered;
		_chipFace.Background = lit ? _ink[AgentInkRole.ChipWash] : Chrome.Transparent;

		Brush text = _ink[lit ? AgentInkRole.Ink : AgentInkRole.Soft];
		_chipText.Foreground = text;
		_chipChevron.Foreground = text;
	}

	// The menu marks only its stored choice.
	internal void CheckApplied()
	{
		foreach (RadioMenuFlyoutItem item in _menu.Items.OfType<RadioMenuFlyoutItem>())
		{
			// With no stored choice, or a Tag that isn't an AgentDoneWindow, the item ends up
			// unchecked, so at most the radios carrying the stored value are checked.
			item.IsChecked = _shownChoice is { } shown && item.Tag is AgentDoneWindow value && value == shown.Selected;
		}
	}

	// The pane was hidden; the reveal restarts from rest.
	internal void Hidden()
	{
		// Only hover and focus reset; the menu-open and screen-reader flags keep their values.
		_rowHovered = false;
		_chipHovered = false;
		_chipFocused = false;
		Paint();
	}

	internal void SetScreenReader(bool running)
	{
		_screenReader = running;
		Paint();
	}
}
