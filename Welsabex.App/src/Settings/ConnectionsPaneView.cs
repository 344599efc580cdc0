/*
 * Builds and refreshes the connections settings panel in code, with no markup. The constructor
 * assembles one fixed element tree: a heading, a quiet line with a retry link, and a bordered box
 * that puts a fixed-width row list and toolbar beside either a detail grid or an empty state.
 * Update takes each presentation from the presenter, keeps it in _shown, switches visibility,
 * rebuilds row buttons only when rows or selection change, and refills the detail fields. User
 * input never changes the view directly. It raises events that Wire routes to the presenter, and
 * the view changes only on the next Update.
 */
using Welsabex.App.Shell;
using Welsabex.SharedApi;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace Welsabex.App.Settings;

/// <summary>
/// The Connections panel: the apps that may report work into Welsabex and their handoff
/// prompts.
///
/// A quiet heading says what the panel is for in plain words. One soft box holds every
/// connection; the selected one's detail sits to the right.
/// </summary>
internal sealed class ConnectionsPaneView
{
    /// <summary>
    /// Holds the heading, the quiet line and the box in that order; Root hands this element to
    /// whoever hosts the panel.
    /// </summary>
    private readonly StackPanel _root;

    private readonly StackPanel _heading;
    private readonly TextBlock _headingTitle;
    private readonly StackPanel _quiet;
    private readonly TextBlock _quietLine;
    private readonly Button _retry;

    private readonly Border _box;
    private readonly StackPanel _rows;
    private readonly Button _connect;
    private readonly Button _disconnectSelected;
    private readonly Grid _detail;
    private readonly TextBlock _detailTile;
    private readonly TextBlock _detailTitle;
    private readonly TextBlock _reportsTo;
    private readonly Ellipse _dot;
    private readonly TextBlock _status;
    private readonly Button _action;
    private readonly TextBlock _lastUsed;
    private readonly TextBlock _connected;
    private readonly TextBlock _capabilities;
    private readonly TextBlock _error;
    private readonly Button _disconnect;
    private readonly Button _copy;
    private readonly StackPanel _empty;
    private readonly Button _connectAnApp;
    /// <summary>
    /// The last presentation given to Update, null until the first call. Update compares against it
    /// to skip repeat draws and to decide on rebuilding rows. The arrow-key handler checks it for
    /// rows, and Act reads the selected id from it.
    /// </summary>
    private ConnectionsPanelPresentation? _shown;

    /// <summary>
    /// Each event only reports what the user asked for and never changes the view itself.
    /// </summary>
    internal event Action? RetryRequested;
    internal event Action<Guid>? RowSelected;
    /// <summary>
    /// Carries -1 for the Up arrow and +1 for the Down arrow.
    /// </summary>
    internal event Action<int>? StepRequested;
    /// <summary>
    /// Raised only after the connect menu has closed, with the kind chosen in it.
    /// </summary>
    internal event Action<AgentConnectionClientKind>? ConnectRequested;
    internal event Action? DisconnectSelectedRequested;
    internal event Action<Guid>? ActionRequested;
    internal event Action<Guid>? DisconnectRequested;
    internal event Action<Guid>? CopyRequested;

    internal FrameworkElement Root => _root;

    internal ConnectionsPaneView()
    {
        _headingTitle = new TextBlock
        {
            FontSize = 14.0,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        // Exposes the title to screen readers as a level-two heading.
        AutomationProperties.SetHeadingLevel(_headingTitle, AutomationHeadingLevel.Level2);
        _heading = new StackPanel
        {
            Spacing = 3.0,
            Children =
            {
                _headingTitle,
                Soft("Let AI apps report the work you ask them to track. Approve once in your browser; access then renews itself.", 13.0),
            },
        };

        // Stays empty until Show fills it for the Quiet or Failed state.
        _quietLine = Soft(string.Empty, 13.0);
        _retry = LinkButton("Retry");
        _retry.Click += (_, _) => RetryRequested?.Invoke();
        _quiet = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10.0,
            Children = { _quietLine, _retry },
        };

        // The rows, scrolling on their own when there are too many to show, and
        // an arrow key moving between them from anywhere inside.
        _rows = new StackPanel { Spacing = 2.0, Padding = new Thickness(6) };
        AutomationProperties.SetName(_rows, "Connections");
        var rowsScroll = new ScrollViewer
        {
            Content = _rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // PreviewKeyDown sees the key before the focused row button does, so Up and Down step the
        // selection from any element inside. Handled is set only when a step is raised, so other
        // keys, and arrows while there are no rows, go on to other handlers.
        rowsScroll.PreviewKeyDown += (_, args) =>
        {
            // Down gives +1 and Up gives -1. Any other key gives 0 and is ignored below.
            var by = args.Key switch
            {
                VirtualKey.Up => -1,
                VirtualKey.Down => 1,
                _ => 0,
            };
            // Before the first Update _shown is null, so arrows do nothing.
            if (by != 0 && _shown?.Rows is { Count: > 0 })
            {
                args.Handled = true;
                StepRequested?.Invoke(by);
            }
        };

        _connect = ToolbarButton("\uE710", "Connect an app");
        // Each ConnectMenu call builds its own flyout. This one opens above the toolbar button,
        // and the empty-state button gets a second one that opens below.
        _connect.Flyout = ConnectMenu(FlyoutPlacementMode.TopEdgeAlignedLeft);
        _disconnectSelected = ToolbarButton("\uE738", "Disconnect the selected connection");
        _disconnectSelected.Click += (_, _) => DisconnectSelectedRequested?.Invoke();

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2.0,
            Padding = new Thickness(6, 4, 6, 4),
            Children =
            {
                _connect,
                new Rectangle
                {
                    Width = 1,
                    Height = 16,
                    Fill = Chrome.Wash("WelsabexInk", 0.12),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                _disconnectSelected,
            },
        };

        // The star row gives the rows whatever height is left, so the rule and toolbar stay pinned
        // at the bottom of the list while the rows scroll.
        var list = new Grid { Width = 280 };
        list.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rule = Rule(horizontal: true);
        Grid.SetRow(rowsScroll, 0);
        Grid.SetRow(rule, 1);
        Grid.SetRow(toolbar, 2);
        list.Children.Add(rowsScroll);
        list.Children.Add(rule);
        list.Children.Add(toolbar);

        // The detail.
        _detailTile = new TextBlock();
        _detailTitle = new TextBlock
        {
            FontSize = 19.0,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        _reportsTo = Soft(string.Empty, 13.0);
        // Tile sets the size, weight, alignment and colour of _detailTile itself, which is why it
        // was created bare.
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14.0,
            Children =
            {
                Tile(_detailTile, 48.0, onAccent: false),
                new StackPanel
                {
                    Spacing = 3.0,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { _detailTitle, _reportsTo },
                },
            },
        };

        _dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        // Raw view keeps the dot out of the automation tree, because the status text beside it
        // already carries the meaning.
        AutomationProperties.SetAccessibilityView(_dot, AccessibilityView.Raw);
        _status = Ink(string.Empty);
        _action = LinkButton(string.Empty);
        // Act looks up the id in _shown at click time, so the click reports the connection
        // currently in the detail.
        _action.Click += (_, _) => Act(id => ActionRequested?.Invoke(id));
        _lastUsed = Ink(string.Empty);
        _connected = Ink(string.Empty);
        _capabilities = Ink(string.Empty);

        // The labels get a fixed 96-wide column. Field adds one auto row per call, so the four
        // calls below create rows 0 to 3.
        var facts = new Grid { ColumnSpacing = 16.0, RowSpacing = 10.0 };
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Field(facts, 0, "Status", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7.0,
            Children = { _dot, _status, _action },
        });
        Field(facts, 1, "Last used", _lastUsed);
        Field(facts, 2, "Connected", _connected);
        Field(facts, 3, "Can", _capabilities);

        _error = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexCritical"),
            Visibility = Visibility.Collapsed,
        };
        // Polite lets screen readers announce a new error text without cutting off what they are
        // reading.
        AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Polite);

        _disconnect = new Button { Content = "Disconnect…", FontSize = 13.0, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")) };
        Chrome.Paint(_disconnect, "WelsabexCritical", "WelsabexQuiet", "WelsabexCriticalWash");
        _disconnect.Click += (_, _) => Act(id => DisconnectRequested?.Invoke(id));
        _copy = new Button { FontSize = 13.0, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")) };
        Chrome.Paint(_copy, "WelsabexInk", "WelsabexQuiet", "WelsabexAccentWash");
        _copy.Click += (_, _) => Act(id => CopyRequested?.Invoke(id));
        // The columns are auto, star and auto. This pushes Disconnect to the left edge and Copy to
        // the right edge, with the star column as the gap.
        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_disconnect, 0);
        Grid.SetColumn(_copy, 2);
        actions.Children.Add(_disconnect);
        actions.Children.Add(_copy);

        _detail = new Grid
        {
            RowSpacing = 20.0,
            Padding = new Thickness(28.0, 24.0, 28.0, 24.0),
        };
        // Six rows: header, facts, privacy note, error, an empty star row, and actions. Row 4
        // takes up the leftover height of the 460-high box, so the actions sit at its bottom.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            _detail.RowDefinitions.Add(new RowDefinition { Height = height });
        var privacy = Soft("It reports only when you say “Track this work in Welsabex”. Disconnecting removes its access to this project straight away; tasks it reported stay as they are.", 12.0);
        AddAt(_detail, header, 0);
        AddAt(_detail, facts, 1);
        AddAt(_detail, privacy, 2);
        AddAt(_detail, _error, 3);
        AddAt(_detail, actions, 5);

        _connectAnApp = new Button
        {
            Content = "Connect an App…",
            FontSize = 13.0,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 6, 14, 6),
            CornerRadius = new CornerRadius(7.0),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Flyout = ConnectMenu(FlyoutPlacementMode.BottomEdgeAlignedLeft),
        };
        // Gives the empty-state button an accent background with white text, the same treatment as
        // the selected row.
        Chrome.RepaintButton(_connectAnApp, Palette.Brush("WelsabexAccent"), new SolidColorBrush(Colors.White));
        var noneHeading = new TextBlock
        {
            Text = "No AI apps connected to this project yet",
            FontSize = 17.0,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        var noneLine = Soft("Connect Claude, ChatGPT or Codex, and it can report the work you ask it to track here.", 13.0);
        noneLine.TextAlignment = TextAlignment.Center;
        noneLine.MaxWidth = 340.0;
        _empty = new StackPanel
        {
            Spacing = 10.0,
            Padding = new Thickness(32.0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { noneHeading, noneLine, _connectAnApp },
        };

        // The box: the list, the rule, and the detail or, with nothing selected,
        // the empty state.
        var content = new Grid { Height = 460.0 };
        // The three columns are the list, the 1-wide vertical rule, and a shared third column.
        // _detail and _empty both sit in that third column, and Update makes exactly one of them
        // visible.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var vertical = Rule(horizontal: false);
        Grid.SetColumn(list, 0);
        Grid.SetColumn(vertical, 1);
        Grid.SetColumn(_detail, 2);
        Grid.SetColumn(_empty, 2);
        content.Children.Add(list);
        content.Children.Add(vertical);
        content.Children.Add(_detail);
        content.Children.Add(_empty);
        _box = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(12.0),
            Background = Palette.Brush("WelsabexSettingsBox"),
            BorderBrush = HighContrastBrushes.BoxStroke,
            BorderThickness = new Thickness(1.0),
        };

        // All three children stay in the tree; Update decides which are visible.
        _root = new StackPanel
        {
            Spacing = 12.0,
            Children = { _heading, _quiet, _box },
        };
    }

    /// <summary>Wires the panel to the shell presenter.</summary>
    internal static void Wire(ConnectionsPaneView view, ShellPresenter presenter)
    {
        // Both arguments are checked before any handler is attached, so a null never leaves the
        // view half wired.
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(presenter);

        view.RetryRequested += presenter.RequestConnectionsRefresh;
        view.RowSelected += presenter.SelectConnection;
        view.StepRequested += by => presenter.StepConnectionSelection(by);
        view.ConnectRequested += kind => presenter.OpenConnectSheet(kind);
        // The toolbar path passes no id and leaves the choice of connection to the presenter. The
        // detail's Disconnect path below passes the id of the shown detail.
        view.DisconnectSelectedRequested += () => presenter.AskToDisconnectConnection();
        view.ActionRequested += presenter.PerformConnectionAction;
        view.DisconnectRequested += id => presenter.AskToDisconnectConnection(id);
        view.CopyRequested += id => presenter.CopyConnectionHandoffAsync(id);
    }

    /// <summary>Draws what the presenter last said.</summary>
    internal void Update(ConnectionsPanelPresentation pane)
    {
        ArgumentNullException.ThrowIfNull(pane);
        // Getting the presentation already drawn, as == decides, returns before anything is
        // touched.
        if (pane == _shown) return;
        // The previous presentation is kept only to decide below whether the rows must be rebuilt.
        var previous = _shown;
        _shown = pane;

        // The heading leads when there is something to lead; the quiet state
        // stands on its own and the box does not appear.
        _heading.Visibility = pane.Heading is null ? Visibility.Collapsed : Visibility.Visible;
        _headingTitle.Text = pane.Heading ?? string.Empty;
        // Quiet and Failed both go through Show and hide the box, and only Failed reveals Retry.
        // List hides the quiet line and shows the box.
        switch (pane.Pane)
        {
            case ConnectionsPaneState.Quiet quiet:
                Show(quiet.Line, retry: false);
                break;

            case ConnectionsPaneState.Failed failed:
                Show(failed.Line, retry: true);
                break;

            case ConnectionsPaneState.List:
                _quiet.Visibility = Visibility.Collapsed;
                _box.Visibility = Visibility.Visible;
                break;

            default:
                throw new InvalidOperationException($"Not a pane state this build draws: {pane.Pane}.");
        }

        // These flags are set on every update in every state, even while the box is hidden, so
        // they are already right when it reappears.
        _connect.IsEnabled = pane.CanConnect;
        _connectAnApp.IsEnabled = pane.CanConnect;
        _disconnectSelected.IsEnabled = pane.CanDisconnectSelected;

        // Rows are rebuilt on the first draw, when Rows differs by Equals, or when Selected
        // changes. A change to the detail alone leaves the row buttons, and any focus inside them,
        // untouched. Picking another connection changes Selected, so every row is rebuilt and the
        // highlight moves.
        if (previous is null || !previous.Rows.Equals(pane.Rows) || previous.Selected != pane.Selected)
            RenderRows(pane);

        // Nothing selected, nothing to show: the panel says so instead of going blank.
        _empty.Visibility = pane.Detail is null ? Visibility.Visible : Visibility.Collapsed;
        _detail.Visibility = pane.Detail is null ? Visibility.Collapsed : Visibility.Visible;
        // With no detail the fields keep their last values but stay hidden behind the empty state.
        if (pane.Detail is { } detail)
            RenderDetail(detail);
    }

    /// <summary>
    /// Puts the panel in its one-line state: the given text, Retry only when asked for, and the box
    /// hidden.
    /// </summary>
    private void Show(string quiet, bool retry)
    {
        _quietLine.Text = quiet;
        _retry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        _quiet.Visibility = Visibility.Visible;
        _box.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces every row button from the presentation, since buttons carry their selected styling
    /// from creation and are never restyled.
    /// </summary>
    private void RenderRows(ConnectionsPanelPresentation pane)
    {
        // Clearing the rows drops keyboard focus; when a row had it, it goes back
        // to the selected row.
        var root = _rows.XamlRoot;
        // XamlRoot is null while the panel is not in a live tree, and then no focus is restored.
        // Otherwise focus counts only if it sits on a button that is a direct child of the row
        // panel.
        var hadFocus = root is not null
            && FocusManager.GetFocusedElement(root) is Button focusedButton
            && _rows.Children.Contains(focusedButton);
        _rows.Children.Clear();
        Button? focused = null;
        foreach (var row in pane.Rows)
        {
            var made = Row(row, isSelected: row.Id == pane.Selected);
            _rows.Children.Add(made);
            // Ends as the button whose id equals Selected. If no row matches, it stays null and
            // focus is not moved; if ids repeat, the last match wins.
            if (row.Id == pane.Selected) focused = made;
        }
        // The new buttons may not be loaded yet, so focus waits for Loaded when needed.
        if (hadFocus && focused is not null) FocusWhenLoaded(focused);
    }

    /// <summary>
    /// Copies every field of the detail onto the existing controls; no elements are created here.
    /// </summary>
    private void RenderDetail(ConnectionDetailPresentation detail)
    {
        var shown = detail.Shown;
        _detailTile.Text = detail.Monogram;
        _detailTitle.Text = shown.AppTitle;
        _reportsTo.Text = detail.ReportsTo;

        // Maps the tone to the dot's colour. An unknown tone throws instead of drawing an
        // uncoloured dot.
        _dot.Fill = Palette.Brush(shown.Tone switch
        {
            ConnectionTone.Working => "WelsabexPositive",
            ConnectionTone.NeedsAttention => "WelsabexWarning",
            ConnectionTone.Idle => "WelsabexInkFaint",
            _ => throw new ArgumentOutOfRangeException(nameof(shown), shown.Tone, "Not a tone this build knows."),
        });
        _status.Text = shown.Status;
        // Only NeedsAttention recolours the status text; every other tone keeps ink.
        _status.Foreground = Palette.Brush(shown.Tone == ConnectionTone.NeedsAttention ? "WelsabexWarning" : "WelsabexInk");

        // A null ActionTitle hides the link. Content and automation name are set together so the
        // accessible name matches the visible text.
        _action.Visibility = detail.ActionTitle is null ? Visibility.Collapsed : Visibility.Visible;
        _action.Content = detail.ActionTitle ?? string.Empty;
        _action.IsEnabled = detail.ActionEnabled;
        AutomationProperties.SetName(_action, detail.ActionTitle ?? string.Empty);

        _lastUsed.Text = shown.LastUsed;
        _connected.Text = shown.Connected;
        _capabilities.Text = shown.Capabilities;

        // Error text and visibility follow Error together, so the Polite live setting fires only
        // when text really appears or changes.
        _error.Text = detail.Error ?? string.Empty;
        _error.Visibility = detail.Error is null ? Visibility.Collapsed : Visibility.Visible;

        _disconnect.IsEnabled = detail.CanDisconnect;
        // The copy button's title, enabled state, help text and tooltip all come from the
        // presentation on each render.
        _copy.Content = detail.Copy.Title;
        _copy.IsEnabled = detail.Copy.IsEnabled;
        AutomationProperties.SetName(_copy, detail.Copy.Title);
        AutomationProperties.SetHelpText(_copy, detail.Copy.Help);
        ToolTipService.SetToolTip(_copy, detail.Copy.Help);
    }

    /// <summary>
    /// With nothing shown or no detail the click does nothing. Otherwise the handler is raised with
    /// the detail's id.
    /// </summary>
    private void Act(Action<Guid> raise)
    {
        if (_shown?.Detail is { } detail)
            raise(detail.Id);
    }

    /// <summary>
    /// Builds one row button. A selected row gets an accent fill, a white tile on the accent and
    /// translucent white status text; other rows use ink with an accent wash.
    /// </summary>
    private Button Row(ConnectionRowPresentation row, bool isSelected)
    {
        var tile = Tile(new TextBlock { Text = row.Monogram }, 30.0, onAccent: isSelected);
        // Dimmed rows draw their tile at 55% opacity, but a selected row is always at full
        // opacity, dimmed or not.
        tile.Opacity = row.IsDimmed && !isSelected ? 0.55 : 1.0;
        var name = new TextBlock
        {
            Text = row.Title,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
        };
        var status = new TextBlock
        {
            Text = row.Status,
            FontSize = 12.0,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        if (isSelected)
            status.Foreground = new SolidColorBrush(Colors.White) { Opacity = 0.85 };
        else
            status.Foreground = Palette.Brush("WelsabexInkSoft");

        var body = new Grid { ColumnSpacing = 10.0 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var names = new StackPanel { Spacing = 2.0, VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(name);
        names.Children.Add(status);
        Grid.SetColumn(tile, 0);
        Grid.SetColumn(names, 1);
        body.Children.Add(tile);
        body.Children.Add(names);

        var button = new Button
        {
            Content = body,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(7.0),
        };
        if (isSelected)
            Chrome.RepaintButton(button, Palette.Brush("WelsabexAccent"), new SolidColorBrush(Colors.White));
        else
            Chrome.Paint(button, "WelsabexInk", null, "WelsabexAccentWash");
        // Selection is shown only by colour, so automation also gets the row's accessible name and
        // a "Selected" item status.
        AutomationProperties.SetName(button, row.AccessibleName);
        AutomationProperties.SetItemStatus(button, isSelected ? "Selected" : string.Empty);
        // The id is copied into a local so each button's handler raises its own row's id.
        var id = row.Id;
        button.Click += (_, _) => RowSelected?.Invoke(id);
        return button;
    }

    /// <summary>
    /// Builds a flyout with one button per offered app kind, placed as asked.
    /// </summary>
    private Flyout ConnectMenu(FlyoutPlacementMode placement)
    {
        var menu = new StackPanel { Spacing = 2.0, MinWidth = 160.0 };
        var flyout = new Flyout
        {
            Content = menu,
            Placement = placement,
            FlyoutPresenterStyle = MenuPresenterStyle(),
        };
        // The choice is remembered instead of raised from the click, and raised
        // once the menu has closed, so the sheet opens after the menu has finished.
        AgentConnectionClientKind? chosen = null;
        // Closed fires however the menu closes, including a click outside or Escape. chosen is set
        // only by an item click, so a plain dismissal raises nothing. It is cleared before raising
        // so a later close cannot repeat the request.
        flyout.Closed += (_, _) =>
        {
            if (chosen is { } kind)
            {
                chosen = null;
                ConnectRequested?.Invoke(kind);
            }
        };

        // Items follow the order of Offered, one per entry.
        foreach (var (kind, title) in ConnectionsPanelPresentation.Offered)
        {
            var item = new Button
            {
                Content = new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.Medium },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(10.0),
            };
            Chrome.Paint(item, "WelsabexInk", null, "WelsabexAccentWash");
            AutomationProperties.SetName(item, title);
            // A click only records the kind and hides the menu; the Closed handler above raises
            // the request.
            item.Click += (_, _) =>
            {
                chosen = kind;
                flyout.Hide();
            };
            menu.Children.Add(item);
        }
        return flyout;
    }

    /// <summary>
    /// Creates a new style on each call, so each of the two menus gets its own instance.
    /// </summary>
    private static Style MenuPresenterStyle()
    {
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Palette.Brush("WelsabexCanvas")));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8.0)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(14.0)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Chrome.Wash("WelsabexInkFaint", 0.35)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1.0)));
        // Sets the presenter's minimum width to zero so that only the menu's own 160 minimum
        // applies.
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0.0));
        return style;
    }

    /// <summary>
    /// Builds a small icon-only button. Since it shows no text, the name is used both as the
    /// automation name and as the tooltip.
    /// </summary>
    private static Button ToolbarButton(string glyph, string name)
    {
        var icon = new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 12.0 };
        var button = new Button
        {
            Content = icon,
            Width = 28.0,
            Height = 24.0,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(5.0),
        };
        Chrome.Paint(button, "WelsabexInk", null, "WelsabexAccentWash");
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, name);
        return button;
    }

    /// <summary>
    /// MinHeight 0 and zero vertical padding let the link sit level with 13-point text, as Retry
    /// and the detail action do.
    /// </summary>
    private static Button LinkButton(string title)
    {
        var button = new Button
        {
            Content = title,
            FontSize = 13.0,
            Padding = new Thickness(4.0, 0.0, 4.0, 0.0),
            MinHeight = 0.0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Chrome.Paint(button, "WelsabexAccent", null, "WelsabexAccentWash");
        return button;
    }

    /// <summary>
    /// Styles the given TextBlock in place and wraps it in a square border. The font is 38% of the
    /// size and the corner 23%: size 48 gives 18.24 and 11.04, and size 30 gives 11.4 and 6.9. On
    /// the accent, the letters are white over a 20% white fill.
    /// </summary>
    private static Border Tile(TextBlock letters, double size, bool onAccent)
    {
        letters.FontSize = size * 0.38;
        letters.FontWeight = FontWeights.Bold;
        letters.HorizontalAlignment = HorizontalAlignment.Center;
        letters.VerticalAlignment = VerticalAlignment.Center;
        letters.Foreground = onAccent ? new SolidColorBrush(Colors.White) : Palette.Brush("WelsabexInk");
        var tile = new Border
        {
            Width = size,
            Height = size,
            Child = letters,
            CornerRadius = new CornerRadius(size * 0.23),
            Background = onAccent ? new SolidColorBrush(Colors.White) { Opacity = 0.20 } : (Brush)Palette.Brush("WelsabexQuiet"),
            BorderBrush = Chrome.Wash("WelsabexInk", 0.08),
            BorderThickness = new Thickness(1.0),
        };
        // The tile is hidden from automation, because the row's accessible name and the detail
        // title already say who it is.
        AutomationProperties.SetAccessibilityView(tile, AccessibilityView.Raw);
        return tile;
    }

    /// <summary>
    /// Adds one auto row definition per call, so calls must come in row order 0, 1, 2 and so on for
    /// the row index to land on its own definition.
    /// </summary>
    private static void Field(Grid grid, int row, string title, FrameworkElement value)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = Soft(title, 13.0);
        Grid.SetRow(label, row);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        grid.Children.Add(label);
        grid.Children.Add(value);
    }

    private static void AddAt(Grid grid, FrameworkElement child, int row)
    {
        Grid.SetRow(child, row);
        grid.Children.Add(child);
    }

    /// <summary>
    /// NaN means auto, so the line stretches across its cell along one axis and is 1 wide along the
    /// other.
    /// </summary>
    private static Rectangle Rule(bool horizontal)
    {
        var line = new Rectangle { Fill = Chrome.Wash("WelsabexInk", 0.08) };
        line.Height = horizontal ? 1.0 : double.NaN;
        line.Width = horizontal ? double.NaN : 1.0;
        return line;
    }

    /// <summary>
    /// Secondary text: wrapping, vertically centred, in the soft ink colour, at the size given.
    /// </summary>
    private static TextBlock Soft(string text, double size) =>
        new()
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkSoft"),
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// Primary text at 13 points, used for the detail's fact values.
    /// </summary>
    private static TextBlock Ink(string text) =>
        new()
        {
            Text = text,
            FontSize = 13.0,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// Focuses at once if the control is loaded. Otherwise it waits for the first Loaded and then
    /// unsubscribes, so later reloads do not pull focus again.
    /// </summary>
    private static void FocusWhenLoaded(Control target)
    {
        if (target.IsLoaded)
        {
            target.Focus(FocusState.Keyboard);
            return;
        }

        void OnLoaded(object sender, RoutedEventArgs args)
        {
            target.Loaded -= OnLoaded;
            target.Focus(FocusState.Keyboard);
        }
        target.Loaded += OnLoaded;
    }
}
