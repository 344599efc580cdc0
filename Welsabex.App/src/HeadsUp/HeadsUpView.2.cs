/*
 * Renders the Heads Up page: a header with a count, kind-filter chips and a viewer line, an
 * empty-state notice, and a body holding a scrolling list of cards beside a `HeadsUpDetailView`.
 * Each `Update` passes the detail to the pane, records the selected key, clears chips and cards,
 * and rebuilds them from whichever of four presentation cases `Match` selects. Chip and card
 * clicks only raise `FilterChosen` or `RowSelected`, and the page changes only when the caller
 * calls `Update` again. The open, clear-blocker and create-to-unblock events are passed straight
 * through to the detail view.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.HeadsUp;

// The Heads Up inbox page: every open request waiting on the signed-in
// person, with a count-plus-kind filter.
//
// It owns no rules and guesses nothing — what the block means is
// HeadsUpPresentation in Welsabex.App.Shell. This file only renders that plan
// beside the detail pane and forwards the filter choice and the row
// selection.

internal sealed class HeadsUpView
{
    private readonly TextBlock _count;
    private readonly TextBlock _viewer;
    private readonly StackPanel _chips;
    private readonly StackPanel _rows;
    private readonly StackPanel _empty;
    /// <summary>
    /// Set in `Update` before any card is built; `Card` compares each row's key to it to pick the
    /// highlighted style.
    /// </summary>
    private HeadsUpRef? _selectedKey;
    private readonly TextBlock _emptyTitle;
    private readonly TextBlock _emptyDetail;
    /// <summary>
    /// Created with the page; its `Root` becomes the fixed-width right column of the body.
    /// </summary>
    private readonly HeadsUpDetailView _detail = new HeadsUpDetailView();

    internal HeadsUpView()
    {
        _count = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        _viewer = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        _chips = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_chips, "Filter by kind");
        _rows = new StackPanel { Spacing = 12 };
        AutomationProperties.SetName(_rows, "Waiting on you");

        _emptyTitle = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        _emptyDetail = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        // Starts collapsed; only `Fill` makes it visible, and `Update` hides it again in the
        // branches that do not fill it.
        _empty = new StackPanel
        {
            Spacing = 8,
            Visibility = Visibility.Collapsed,
            Children = { _emptyTitle, _emptyDetail },
        };

        var header = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new StackPanel
                {
                    // The count and the chips share one horizontal line, and the viewer sentence
                    // sits under them.
                    Orientation = Orientation.Horizontal,
                    Spacing = 16,
                    Children = { _count, _chips },
                },
                _viewer,
            },
        };
        // Horizontal scrolling is disabled so cards are measured at the viewer's width and their
        // text wraps instead of running off to the side.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _rows,
        };

        // The list takes the Star width; the detail pane's column is Auto and gets its width from
        // the `WelsabexInspectorWidth` metric below.
        var body = new Grid { ColumnSpacing = 16 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _detail.Root.Width = Chrome.Metric("WelsabexInspectorWidth");
        _detail.Root.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetColumn(scroller, 0);
        Grid.SetColumn(_detail.Root, 1);
        body.Children.Add(scroller);
        body.Children.Add(_detail.Root);

        // Rows are header, empty notice, then body. The body stays in place even when the notice
        // shows, so the detail pane remains visible.
        var root = new Grid { RowSpacing = 18 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(header, 0);
        Grid.SetRow(_empty, 1);
        Grid.SetRow(body, 2);
        root.Children.Add(header);
        root.Children.Add(_empty);
        root.Children.Add(body);
        Root = root;
    }

    internal FrameworkElement Root { get; }

    internal event Action<HeadsUpItemKind?>? FilterChosen;

    internal event Action<HeadsUpRow>? RowSelected;

    /// <summary>
    /// These accessors hand each subscription to `_detail`, so handlers attach to the detail view's
    /// own events and this class never raises them itself.
    /// </summary>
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

    /// <summary>
    /// The item id and anchor are passed through unchanged; the detail view decides which element
    /// to return.
    /// </summary>
    internal FrameworkElement TourAnchorFor(string itemId, HeadsUpTourAnchor anchor) =>
        _detail.AnchorFor(itemId, anchor);

    internal void Update(HeadsUpPresentation inbox, HeadsUpDetail detail, bool acceptsGesture)
    {
        ArgumentNullException.ThrowIfNull(inbox);
        ArgumentNullException.ThrowIfNull(detail);

        // The pane is updated and the selected key stored before any card is built, so the
        // highlighted card matches the item the pane shows.
        _detail.Update(detail, acceptsGesture);
        _selectedKey = detail.Key;
        // Chips and cards are rebuilt from nothing on every call, so no element or click handler
        // from an earlier call stays in the panels.
        _rows.Children.Clear();
        _chips.Children.Clear();
        // The viewer line is reset and hidden here; only the waiting branch fills it and shows it
        // again.
        _viewer.Text = string.Empty;
        Show(_viewer, false);

        // The four lambdas are matched to the presentation's cases by position. Each returns 0
        // only because `Match` needs a result type, and the value is discarded.
        inbox.Match<int>(
            () =>
            {
                // In this case the count is blank and the empty notice is hidden, so the list is
                // empty with no message and only the detail pane shows content.
                _count.Text = string.Empty;
                Show(_empty, false);
                return 0;
            },
            () =>
            {
                _count.Text = string.Empty;
                Fill(
                    "Welsabex doesn't know who you are yet",
                    "Heads Up shows what is waiting on you, so it needs somebody to be. This workspace has no people in it yet — adding one is what fills this in.");
                return 0;
            },
            () =>
            {
                // A workspace can answer with something this build does not
                // know. Presenting it anyway would misstate the work.
                _count.Text = string.Empty;
                Fill(
                    "Heads Up could not be read",
                    "This copy of Welsabex does not recognise the answer the workspace gave. Nothing is wrong with the workspace; this build cannot show its decision inbox.");
                return 0;
            },
            waiting =>
            {
                // The count uses `AllRows`, not the filtered `Rows`. With 5 items waiting and a
                // filter that leaves 2, the header still reads "Needs you · 5" while 2 cards are
                // shown.
                _count.Text = $"Needs you · {waiting.AllRows.Count}";
                _viewer.Text = waiting.ResolvedBy == ViewerResolution.Sample
                    ? "Showing what is waiting on " + waiting.Viewer.Name + ", Welsabex's sample viewer."
                    : "Showing what is waiting on " + waiting.Viewer.Name + ".";
                // The line is shown only when the viewer has a name; otherwise the sentence would
                // end with no name in it.
                Show(_viewer, waiting.Viewer.Name.Length > 0);
                BuildChips(waiting);

                // `Rows` is the filtered set, so an empty list here can come from the filter as
                // well as from an empty queue.
                var rows = waiting.Rows;
                if (rows.Count == 0)
                {
                    // `IsFilteredToNothing` separates "the filter excluded everything" from
                    // "nothing is waiting", and each gets its own message.
                    if (waiting.IsFilteredToNothing)
                    {
                        Fill(
                            "Nothing of this kind is waiting",
                            "The queue is not empty — clear the filter to see the rest of it.");
                    }
                    else
                    {
                        Fill(
                            "Nothing's waiting on you",
                            "When someone raises an assumption that tags you, or a blocker that names you, it lands here so work can keep moving.");
                    }
                    return 0;
                }

                // A notice filled by an earlier `Update` would otherwise stay visible above the
                // new cards, because the start of `Update` does not reset `_empty`.
                Show(_empty, false);
                foreach (var row in rows)
                {
                    _rows.Children.Add(Card(row));
                }
                return 0;
            });
    }

    private void BuildChips(HeadsUpPresentation.Waiting waiting)
    {
        // The "All" chip passes a null kind. `Chip` compares that null to `waiting.Filter` and
        // passes it to `CountOf`, and a click reports null as the choice.
        _chips.Children.Add(Chip("All", null, waiting));
        foreach (var choice in waiting.KindOptions)
        {
            _chips.Children.Add(Chip(choice.Title, choice.Kind, waiting));
        }
    }

    /// <summary>
    /// A chip is chosen when `waiting.Filter` equals its kind, so "All" is chosen exactly when no
    /// filter is set. Its label joins the title and count, for example "All 5".
    /// </summary>
    private Button Chip(string title, HeadsUpItemKind? kind, HeadsUpPresentation.Waiting waiting)
    {
        var chosen = waiting.Filter == kind;
        var count = waiting.CountOf(kind);
        var chip = new Button
        {
            Content = new TextBlock
            {
                Text = $"{title} {count}",
                FontSize = 12.5,
                FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = Palette.Brush(chosen ? "WelsabexAccent" : "WelsabexInkSoft"),
            },
            Background = Palette.Brush(chosen ? "WelsabexAccentWash" : "WelsabexQuiet"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12, 6, 12, 6),
        };
        // The comma puts a pause between title and count when a screen reader reads the name, for
        // example "All, 5".
        AutomationProperties.SetName(chip, $"{title}, {count}");
        // The click only reports the kind; the chosen styling moves only when the next `Update`
        // rebuilds the chips.
        chip.Click += (_, _) => FilterChosen?.Invoke(kind);
        return chip;
    }

    private FrameworkElement Card(HeadsUpRow row)
    {
        var sentence = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        // Each run becomes its own inline in one wrapping sentence, and `Strong` runs are drawn
        // semibold.
        foreach (var run in row.Runs)
        {
            sentence.Inlines.Add(new Run
            {
                Text = run.Text,
                FontWeight = run.Strong ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }

        var content = new StackPanel { Spacing = 6, Children = { sentence } };
        var prompt = row.Prompt;
        // The `{ Length: > 0 }` pattern skips both a null and an empty prompt; the same test
        // guards the detail below.
        if (prompt is { Length: > 0 })
        {
            content.Children.Add(new TextBlock
            {
                Text = prompt,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkSoft"),
            });
        }
        var detail = row.Detail;
        if (detail is { Length: > 0 })
        {
            content.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkMeta"),
            });
        }
        // Fragments are joined with " · ", so two fragments "a" and "b" show as "a · b", and an
        // empty list adds no line at all.
        if (row.MetaFragments.Count > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", row.MetaFragments),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkMeta"),
            });
        }

        // The card gets the hover background and a thicker accent-washed border only when its key
        // equals the one stored from the detail.
        var selected = row.Key == _selectedKey;
        var card = new Border
        {
            Background = Palette.Brush(selected ? "WelsabexCardHover" : "WelsabexCard"),
            BorderBrush = selected ? Chrome.Wash("WelsabexAccent", 0.35) : Palette.Brush("WelsabexInkFaint"),
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexCardRadius")),
            Padding = new Thickness(16, 14, 16, 14),
            Child = content,
        };
        AutomationProperties.SetName(card, row.AccessibilityText);
        // Marking the content Raw keeps its text blocks from being read one by one; the card's
        // name, taken from `AccessibilityText`, stands for them.
        AutomationProperties.SetAccessibilityView(content, AccessibilityView.Raw);

        // A transparent, borderless, zero-padding button that stretches to full width makes the
        // whole card clickable while the card provides all of the look.
        var button = new Button
        {
            Content = card,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // The button carries the same name and the card below it is marked Raw as well, so
        // assistive technology meets one named button per row.
        AutomationProperties.SetName(button, row.AccessibilityText);
        AutomationProperties.SetAccessibilityView(card, AccessibilityView.Raw);
        // The row is handed to the caller as is; the card is highlighted only after a later
        // `Update` brings a detail with the matching key.
        button.Click += (_, _) => RowSelected?.Invoke(row);
        ToolTipService.SetToolTip(button, "Show this beside the list");
        return button;
    }

    /// <summary>
    /// Every empty-state message goes through here, which sets both texts and shows the notice.
    /// </summary>
    private void Fill(string title, string detail)
    {
        _emptyTitle.Text = title;
        _emptyDetail.Text = detail;
        Show(_empty, true);
    }

    /// <summary>
    /// `Collapsed` is used instead of hiding, so an unshown element gives up its layout space.
    /// </summary>
    private static void Show(UIElement element, bool visible)
    {
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
