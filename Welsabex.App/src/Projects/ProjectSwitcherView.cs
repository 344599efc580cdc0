using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using Welsabex.App.Shell;

namespace Welsabex.App.Projects;

// The cross-project switcher. A pre-built window-local surface overlaid above the
// window, holding a horizontal row of project cards; the current project is marked by the
// calm accent wash and accent border on its card.
// A tap outside the switcher closes it without selecting anything, and a tap inside the
// panel must not fall through. The switcher also has an explicit close button and Escape.
internal sealed class ProjectSwitcherView
{
    private readonly StackPanel _cards = new()
    {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
        Spacing = 12,
    };
    private readonly TextBlock _loading = new()
    {
        Text = "Loading projects…",
        FontSize = 14,
        Foreground = Palette.Brush("WelsabexInkMeta"),
        Visibility = Visibility.Collapsed,
    };
    private readonly StackPanel _failureSurface;
    private readonly TextBlock _failureTitle;
    private readonly TextBlock _failureBody;
    private readonly Button _failureRetry;
    private readonly Button _close;
    private readonly Border _panel;
    // What shipped last time, so a presentation replay with the same tiles keeps its cards.
    private IReadOnlyList<ProjectTile>? _shownTiles;
    // Where focus was when the modal last opened, restored on close.
    private Control? _focusBeforeOpen;
    private string? _activeProjectId;

    internal event Action<string>? ProjectChosen;
    internal event Action? Dismissed;
    internal event Action? RetryRequested;

    internal ProjectSwitcherView()
    {
        AutomationProperties.SetName(_cards, "Projects");

        _failureTitle = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexCritical"),
        };
        _failureBody = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };
        _failureRetry = new Button { Content = "Try again", Margin = new Thickness(0, 6, 0, 0) };
        // Retry only raises the event. The owner is expected to push a new presentation, for
        // example a loading one, through Update.
        _failureRetry.Click += (_, _) => RetryRequested?.Invoke();
        _failureSurface = new StackPanel
        {
            Spacing = 4,
            Visibility = Visibility.Collapsed,
            Children = { _failureTitle, _failureBody, _failureRetry },
        };

        var title = new TextBlock
        {
            Text = "Projects",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            // The project picker surfaces the near-black wordmark.
            Foreground = Palette.Brush("WelsabexInk"),
        };
        _close = new Button
        {
            Content = new FontIcon
            {
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                Glyph = "\uE711",
                FontSize = 13,
            },
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        AutomationProperties.SetName(_close, "Close");
        _close.Click += (_, _) => Dismissed?.Invoke();

        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(title, 0);
        Grid.SetColumn(_close, 1);
        header.Children.Add(title);
        header.Children.Add(_close);

        // Per-project state lives in the cards, not a shared dialog, so this
        // is a plain modal dialog on the cream dialog sibling surface
        // rather than the Glass accessory plane.
        _panel = new Border
        {
            Background = Palette.Brush("WelsabexCanvas"),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(22),
            Width = 720,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 18,
                Children =
                {
                    header,
                    _loading,
                    _failureSurface,
                    new ScrollViewer
                    {
                        // The cards' keyboard focus ring draws outside the card edge; the
                        // bottom padding keeps it from being clipped by the scroller's edge.
                        Padding = new Thickness(0, 0, 0, 18),
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        HorizontalScrollMode = ScrollMode.Auto,
                        Content = _cards,
                    },
                },
            },
        };
        // A tap inside the panel must not fall through to the dismissal wash behind it.
        _panel.Tapped += (_, args) => args.Handled = true;

        // The wash is black at alpha 0x2E, about 18 percent opacity, and it fills the window
        // behind the centered panel.
        Root = new Grid
        {
            Background = new SolidColorBrush(ColorHelper.FromArgb(0x2E, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            // Tabbing off either edge cycles back inside the switcher.
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
            Children = { _panel },
        };
        // The panel marks its own taps handled, so only taps on the dimmed area around it reach
        // this handler and dismiss.
        Root.Tapped += (_, _) => Dismissed?.Invoke();
        Root.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Escape)
            {
                // Escape only raises Dismissed and does not hide the view itself. The overlay
                // closes when the owner calls Update with null.
                Dismissed?.Invoke();
            }
            else if (args.Key is VirtualKey.Left or VirtualKey.Right
                     && MoveCardFocus(args.Key == VirtualKey.Left ? -1 : 1))
            {
                args.Handled = true;
            }
        };
    }

    // Left and right move through the cards in order while a card holds focus.
    private bool MoveCardFocus(int step)
    {
        if (Root.XamlRoot is not { } xamlRoot)
        {
            return false;
        }

        var focused = FocusManager.GetFocusedElement(xamlRoot);
        var cards = _cards.Children.OfType<Button>().ToList();
        // Left and Right are only taken over while a card itself holds focus. From the close
        // button or retry the keys keep their default behavior.
        var current = cards.FindIndex(card => ReferenceEquals(card, focused));
        if (current < 0)
        {
            return false;
        }

        // Clamping stops at the ends instead of wrapping. At the first or last card the key stays
        // unhandled, and the ScrollViewer or other handlers may still act on it.
        var next = Math.Clamp(current + step, 0, cards.Count - 1);
        return next != current && cards[next].Focus(FocusState.Keyboard);
    }

    internal Grid Root { get; }

    internal void Update(ProjectSwitcherPresentation? switcher)
    {
        // Opening and closing are read from the visibility before it is changed below. A
        // presentation arriving while the switcher is already shown is neither, so focus is not
        // captured or moved again.
        var opening = switcher != null && Root.Visibility == Visibility.Collapsed;
        var closing = switcher == null && Root.Visibility == Visibility.Visible;
        if (opening)
        {
            // Only a Control can be refocused later. If focus was on a non-Control element, or the
            // root is not in a tree yet, nothing is restored on close.
            _focusBeforeOpen = Root.XamlRoot is { } xamlRoot
                ? FocusManager.GetFocusedElement(xamlRoot) as Control
                : null;
        }

        Root.Visibility = switcher == null ? Visibility.Collapsed : Visibility.Visible;
        // Focus returns only after the overlay is collapsed, so it does not land back inside the
        // hidden switcher.
        if (closing && _focusBeforeOpen is { } previouslyFocused)
        {
            previouslyFocused.Focus(FocusState.Programmatic);
            _focusBeforeOpen = null;
        }

        if (switcher == null)
        {
            // Clearing the cached tiles forces a full rebuild on the next open, so stale cards are
            // never reused across sessions.
            _cards.Children.Clear();
            _shownTiles = null;
            _activeProjectId = null;
            return;
        }

        _loading.Visibility = switcher.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        _failureSurface.Visibility = switcher.Failure == null ? Visibility.Collapsed : Visibility.Visible;
        _failureTitle.Text = switcher.Failure?.Title ?? string.Empty;
        _failureBody.Text = switcher.Failure?.Body ?? string.Empty;
        // The retry button is hidden inside a visible failure surface when the failure does not
        // offer retry.
        _failureRetry.Visibility = switcher.Failure is { OffersRetry: true } ? Visibility.Visible : Visibility.Collapsed;

        // Cards are rebuilt only when the tile sequence differs from the last one shown, compared
        // element by element with each tile's own equality. A replay with equal tiles keeps the
        // existing buttons, so keyboard focus and scroll position survive a loading or failure
        // update.
        if (_shownTiles == null
            || !switcher.Projects.SequenceEqual(_shownTiles))
        {
            _cards.Children.Clear();
            // The active id is recomputed from the new tiles. If several are active the last one
            // wins; if none is, initial focus falls back to the first card.
            _activeProjectId = null;
            foreach (var tile in switcher.Projects)
            {
                _cards.Children.Add(Card(tile));
                if (tile.IsActive)
                {
                    _activeProjectId = tile.Id;
                }
            }
            _shownTiles = switcher.Projects;
        }

        if (opening)
        {
            // Focus is set after the cards are built so a freshly opened switcher can target the
            // active card.
            FocusOnOpen();
        }
    }

    // Initial focus lands on the active project card when it is in the set,
    // else the first card, else the close button.
    private void FocusOnOpen()
    {
        var cards = _cards.Children.OfType<Button>().ToList();
        var target = cards.FirstOrDefault(card => card.Tag is string id && id == _activeProjectId)
            ?? cards.FirstOrDefault();
        if (target == null)
        {
            _close.Focus(FocusState.Programmatic);
        }
        else if (target.IsLoaded)
        {
            target.Focus(FocusState.Programmatic);
        }
        else
        {
            // New cards are not in the visual tree until layout runs, and Focus on an unloaded
            // element does nothing, so focusing waits for Loaded.
            target.Loaded += FocusWhenLoaded;
        }
    }

    private void FocusWhenLoaded(object sender, RoutedEventArgs args)
    {
        ((Button)sender).Loaded -= FocusWhenLoaded;
        // Any presentation interleaved before the cards enter the tree may leave the surface
        // hidden -- focusing then would pull real focus out of the app.
        if (Root.Visibility == Visibility.Visible)
        {
            ((Button)sender).Focus(FocusState.Programmatic);
        }
    }

    private Button Card(ProjectTile tile)
    {
        var name = new TextBlock
        {
            Text = tile.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        var detail = new TextBlock
        {
            Text = tile.Detail,
            FontSize = 12.5,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };

        var card = new Button
        {
            Width = 176,
            Height = 116,
            Padding = new Thickness(14),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Bottom,
            Background = Palette.Brush(tile.IsActive ? "WelsabexAccentWash" : "WelsabexInset"),
            BorderBrush = Palette.Brush(tile.IsActive ? "WelsabexAccent" : "WelsabexInkFaint"),
            BorderThickness = new Thickness(tile.IsActive ? 1.5 : 1),
            CornerRadius = new CornerRadius(16),
            Content = new StackPanel
            {
                Spacing = 6,
                Children = { name, detail },
            },
        };
        AutomationProperties.SetName(card, tile.AccessibleName);
        // The tag carries the project id so FocusOnOpen can find the active card without keeping a
        // separate map.
        card.Tag = tile.Id;
        // The id is copied to a local so the click handler does not keep the whole tile alive.
        var id = tile.Id;
        card.Click += (_, _) => ProjectChosen?.Invoke(id);
        return card;
    }
}
