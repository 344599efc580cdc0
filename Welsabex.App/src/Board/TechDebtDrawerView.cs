using System.Collections.Immutable;
using Welsabex.App.Agents;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI.ViewManagement;

namespace Welsabex.App.Board;

/// <summary>
/// One board window's Tech Debt drawer, slid in at the right edge. Each row is a task kept
/// outside the sprints, with a Pull into Sprint button, or a menu of sprints when there are any.
/// </summary>
internal sealed class TechDebtDrawerView
{
    /// <summary>
    /// The panel's widest width and also the offset that tucks it away.
    /// </summary>
    private const double DrawerWidth = 400;

    private static readonly TimeSpan SlideTime = TimeSpan.FromMilliseconds(180);

    private readonly Grid _root;
    private readonly Border _panel;
    private readonly TranslateTransform _slide = new();
    private readonly StackPanel _rows;
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _empty;
    private readonly Button _close;
    private readonly Flyout _aboutFlyout;

    /// <summary>The running tuck or lift; a new tuck stops it first.</summary>
    private Storyboard? _running;

    /// <summary>
    /// Each visible row's pull button, keyed by task id, in display order.
    /// </summary>
    private readonly List<(string TaskId, Button Button)> _pulls = [];

    /// <summary>
    /// The data last rendered, so an unchanged update doesn't tear the rows down and rebuild
    /// them, which would strand any focus on them. Immutable arrays; structural equality
    /// rebuilds exactly when the snapshot changed.
    /// </summary>
    private ImmutableArray<TechDebtRow> _rowsDrawn = ImmutableArray<TechDebtRow>.Empty;
    private ImmutableArray<SprintMenuEntry> _choicesDrawn = ImmutableArray<SprintMenuEntry>.Empty;

    public TechDebtDrawerView()
    {
        TextBlock heading = new()
        {
            Text = "Tech Debt",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexInk"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);

        /// What the drawer is for.
        _aboutFlyout = new Flyout { Content = new TextBlock
        {
            Text = "Outside the sprints. Agents put findings here; pull one in when there’s room. "
                 + "To move a task here, choose Move to Tech Debt on its card.",
            TextWrapping = TextWrapping.Wrap,
            Width = 300,
            FontSize = 13,
        } };

        Button about = new()
        {
            Content = new FontIcon { Glyph = "\uE946", FontSize = 14, Foreground = Palette.Brush("WelsabexInkSoft") },
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center,
            Flyout = _aboutFlyout,
        };
        Chrome.Clear(about, null, null);
        AutomationProperties.SetName(about, "About Tech Debt");
        /// The close X: a round WelsabexInset chip.
        _close = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 12, Foreground = Palette.Brush("WelsabexInk") },
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Palette.Brush("WelsabexInset"),
            BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetName(_close, "Close Tech Debt");
        ToolTipService.SetToolTip(_close, "Close Tech Debt");
        _close.Click += (_, _) => CloseRequested?.Invoke();

        Grid header = new() { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(about, 1);
        Grid.SetColumn(_close, 3);
        header.Children.Add(heading);
        header.Children.Add(about);
        header.Children.Add(_close);

        _empty = new TextBlock
        {
            Text = "Nothing in Tech Debt.",
            FontSize = 13,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };

        _rows = new StackPanel { Spacing = 10 };
        _scroll = new ScrollViewer
        {
            Content = _rows,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Visibility = Visibility.Collapsed,
        };

        Grid contents = new() { RowSpacing = 16 };
        contents.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contents.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contents.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_empty, 1);
        Grid.SetRow(_scroll, 2);
        contents.Children.Add(header);
        contents.Children.Add(_empty);
        contents.Children.Add(_scroll);

        /// The drawer is one named element to assistive technology.
        AutomationGroup panelContents = new()
        {
            Padding = new Thickness(22, 28, 22, 22),
            Background = Palette.Brush("WelsabexQuiet"),
        };
        panelContents.Children.Add(contents);
        AutomationProperties.SetName(panelContents, "Tech Debt");

        _panel = new Border
        {
            Child = panelContents,
            Width = DrawerWidth,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Palette.Brush("WelsabexCanvas"),
            /// A hairline on the canvas's own ink: never a second literal.
            BorderBrush = Chrome.Wash("WelsabexInk", .12),
            BorderThickness = new Thickness(1, 1, 0, 1),
            RenderTransform = _slide,
        };

        /// The panel's width follows the frame's (capped at the drawer width), and the matching
        /// clip hides the tucked panel.
        _root = new Grid { Visibility = Visibility.Collapsed };
        _root.Children.Add(_panel);
        _root.SizeChanged += (_, args) =>
        {
            // A frame narrower than the drawer gets a panel as wide as itself, for example 320 for
            // a 320-wide frame.
            _panel.Width = Math.Min(DrawerWidth, args.NewSize.Width);
            // The clip matches the root's current size, so the panel translated past the right
            // edge stays hidden.
            _root.Clip = new RectangleGeometry { Rect = new Rect(0, 0, args.NewSize.Width, args.NewSize.Height) };
        };
    }

    internal FrameworkElement Root => _root;

    internal bool IsOpen { get; private set; }

    internal event Action? CloseRequested;

    /// <summary>
    /// A null filter comes from the plain button shown when no sprint choices are offered.
    /// </summary>
    internal event Action<string, SprintFilter?>? PullRequested;

    /// <summary>
    /// Closing moved focus off the drawer; the owner takes it.
    /// </summary>
    internal event Action? FocusLeft;

    internal void Update(BoardSprintStrip strip)
    {
        ArgumentNullException.ThrowIfNull(strip);

        // Rows redraw only while open. A closing drawer keeps its last rows for the slide out. On
        // the opening update DrawRows runs while IsOpen is still false, so it restores no focus;
        // Open focuses the close X instead.
        if (strip.TechDebtOpen)
        {
            DrawRows(strip);
            SetBusy(strip.Busy);
        }

        // IsOpen changes before Open or Close runs, so focus moves already queued by FocusSoon see
        // the new state, and a close cancels them.
        if (strip.TechDebtOpen != IsOpen)
        {
            IsOpen = strip.TechDebtOpen;
            if (IsOpen) { Open(); } else { Close(); }
        }
    }

    /// <summary>
    /// Hides this drawer's menus: the about flyout and each row's sprint menu.
    /// </summary>
    internal void HideMenus()
    {
        _aboutFlyout.Hide();
        // Only a DropDownButton carries a menu; plain pull buttons have none to hide.
        foreach ((_, Button button) in _pulls)
        {
            if (button is DropDownButton { Flyout: { } flyout })
            {
                flyout.Hide();
            }
        }
    }

    /// <summary>
    /// While busy the pull buttons are disabled; focus standing on one moves to the close X first.
    /// </summary>
    private void SetBusy(bool busy)
    {
        // Focus leaves before the buttons are disabled, because a disabled button can't keep it.
        if (busy && FocusedPull() is not null)
        {
            _close.Focus(FocusState.Programmatic);
        }

        foreach ((_, Button button) in _pulls)
        {
            button.IsEnabled = !busy;
        }
    }

    private string? FocusedPull() =>
        _root.XamlRoot is { } root && FocusManager.GetFocusedElement(root) is Button focused
            ? _pulls.FirstOrDefault(pull => ReferenceEquals(pull.Button, focused)).TaskId
            : null;

    private void DrawRows(BoardSprintStrip strip)
    {
        /// An unchanged snapshot leaves the rows, and any focus on them, alone.
        ImmutableArray<TechDebtRow> drawer = strip.Drawer.IsDefault ? ImmutableArray<TechDebtRow>.Empty : strip.Drawer;
        ImmutableArray<SprintMenuEntry> choices = strip.PullChoices.IsDefault ? ImmutableArray<SprintMenuEntry>.Empty : strip.PullChoices;
        bool same = _rowsDrawn.SequenceEqual(drawer) && _choicesDrawn.SequenceEqual(choices);
        if (same)
        {
            return;
        }

        /// Remember which pull button had focus: the rebuild strands it otherwise.
        string? focusedPull = FocusedPull();

        (_rowsDrawn, _choicesDrawn) = (drawer, choices);
        // Flyouts of buttons about to be removed are closed first, so no menu outlives its row.
        HideMenus();
        _rows.Children.Clear();
        _pulls.Clear();
        foreach (TechDebtRow row in drawer)
        {
            _rows.Children.Add(Card(row, choices));
        }

        // A default or empty list shows the empty note in place of the scroller.
        _empty.Visibility = strip.Drawer.IsDefaultOrEmpty ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = strip.Drawer.IsDefaultOrEmpty ? Visibility.Collapsed : Visibility.Visible;

        if (focusedPull is not null && IsOpen)
        {
            // While busy every pull is disabled, so focus goes to the close X. It also goes there
            // when the focused task's row is gone.
            Button target = strip.Busy
                ? _close
                : _pulls.FirstOrDefault(pull => pull.TaskId == focusedPull).Button ?? _close;
            FocusSoon(target);
        }
    }

    private Border Card(TechDebtRow row, ImmutableArray<SprintMenuEntry> choices)
    {
        StackPanel stack = new() { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = row.Title,
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        });
        /// The summary, clipped to two lines.
        if (row.Summary is { } summary)
        {
            stack.Children.Add(new TextBlock
            {
                Text = summary,
                FontSize = 12.5,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Palette.Brush("WelsabexInkSoft"),
            });
        }

        /// The pull action, at the card's right.
        Button pull = PullButton(row.Id, choices);
        // Recorded in display order, so focus restore and busy toggling reach every row's button.
        pull.HorizontalAlignment = HorizontalAlignment.Right;
        _pulls.Add((row.Id, pull));
        stack.Children.Add(pull);

        return new Border
        {
            Child = stack,
            Padding = new Thickness(14),
            Background = Palette.Brush("WelsabexInset"),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexCardRadius")),
        };
    }

    /// With no sprint choices the button pulls straight away; otherwise it opens a menu of sprints.
    private Button PullButton(string taskId, ImmutableArray<SprintMenuEntry> choices)
    {
        if (choices.IsDefaultOrEmpty)
        {
            Button button = new() { Content = "Pull into Sprint" };
            PaintPull(button);
            button.Click += (_, _) => PullRequested?.Invoke(taskId, null);
            return button;
        }

        MenuFlyout flyout = new();
        DropDownButton host = new() { Content = "Pull into Sprint", Flyout = flyout };
        PaintPull(host);
        // An item click can make the strip busy and disable this button while its menu is open.
        // Focus then needs a new home once the menu closes.
        flyout.Closed += (_, _) =>
        {
            /// A disabled button can't keep focus: land on the close X.
            if (!host.IsEnabled)
            {
                FocusSoon(_close);
            }
        };

        // A disabled heading item; only the items below it raise PullRequested.
        flyout.Items.Add(new MenuFlyoutItem { Text = "Pull into which sprint?", IsEnabled = false });
        foreach (SprintMenuEntry choice in choices)
        {
            MenuFlyoutItem item = new() { Text = choice.Label };
            SprintFilter? filter = choice.Filter;
            item.Click += (_, _) => PullRequested?.Invoke(taskId, filter);
            flyout.Items.Add(item);
        }

        return host;
    }

    private static void PaintPull(Button button)
    {
        button.FontSize = 13;
        button.Padding = new Thickness(12, 4, 12, 4);
        button.CornerRadius = new CornerRadius(8);
        Chrome.RepaintButton(button, Chrome.Wash("WelsabexInk", .12), Palette.Brush("WelsabexInk"), Chrome.Wash("WelsabexInk", .20));
    }

    private void Open()
    {
        // Close turned hit testing off so the sliding panel ignores clicks; reopening turns it
        // back on.
        _panel.IsHitTestVisible = true;
        // Only a fully collapsed, idle drawer starts from the tucked spot. Reopening during a
        // close reverses from the current offset instead of jumping.
        if (_running is null && _root.Visibility == Visibility.Collapsed)
        {
            // Always a full DrawerWidth, even when the panel is narrower. A 320-wide panel shifted
            // 400 still sits wholly past the clip.
            _slide.X = DrawerWidth;
        }

        _root.Visibility = Visibility.Visible;
        SlideTo(0, null);
        FocusSoon(_close);
    }

    private void Close()
    {
        // Measured before menus close and the panel stops taking input, so it reflects where focus
        // stood when the close began. FocusLeft fires only then.
        bool hadFocus = FocusIsInside();

        HideMenus();
        _panel.IsHitTestVisible = false;
        // Collapse waits for the slide to finish. With animations off it happens at once.
        SlideTo(DrawerWidth, () => _root.Visibility = Visibility.Collapsed);
        if (hadFocus)
        {
            FocusLeft?.Invoke();
        }
    }

    /// <summary>
    /// Slides the panel to <paramref name="x"/>, animated unless the system turns animations
    /// off, then runs <paramref name="then"/>.
    /// </summary>
    private void SlideTo(double x, Action? then)
    {
        // Read before Stop, because stopping a storyboard drops the property back to its base
        // value; a slide reversed midway then starts where the interrupted one stood.
        double from = _slide.X;
        _running?.Stop();
        _running = null;
        // The base value is set to the target up front. Both animations use FillBehavior.Stop, so
        // when one ends the panel stays at x, and the no-animation path lands there directly.
        _slide.X = x;

        // Read on every slide, so a change to the system setting applies to the next open or
        // close.
        if (!new UISettings().AnimationsEnabled)
        {
            then?.Invoke();
            return;
        }

        DoubleAnimation move = new()
        {
            From = from,
            To = x,
            Duration = SlideTime,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.Stop,
        };
        Storyboard.SetTarget(move, _slide);
        Storyboard.SetTargetProperty(move, "X");

        Storyboard story = new() { FillBehavior = FillBehavior.Stop };
        story.Children.Add(move);
        story.Completed += (_, _) =>
        {
            /// Only if nothing superseded this run.
            if (ReferenceEquals(_running, story))
            {
                _running = null;
                then?.Invoke();
            }
        };
        _running = story;
        story.Begin();
    }

    /// <summary>
    /// Focuses <paramref name="target"/> once the queue is idle, if the drawer is still open.
    /// </summary>
    private void FocusSoon(Control target)
    {
        // Low priority lets layout settle first, so newly shown or rebuilt controls can take
        // focus. IsOpen is checked when the callback runs, not when it is queued.
        _root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (IsOpen)
            {
                target.Focus(FocusState.Programmatic);
            }
        });
    }

    private bool FocusIsInside()
    {
        if (_root.XamlRoot is not { } xamlRoot)
        {
            return false;
        }

        DependencyObject? parent = FocusManager.GetFocusedElement(xamlRoot) as DependencyObject;
        // Walks visual parents up from the focused element; true only when _panel is an ancestor.
        while (parent is not null)
        {
            if (ReferenceEquals(parent, _panel))
            {
                return true;
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        return false;
    }
}
