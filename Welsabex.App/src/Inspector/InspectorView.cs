/*
 * Builds a WinUI task editor and keeps it in step with shell state, turning user input into events
 * for the shell. The editor takes one of two shapes: a compact bordered Pane card with an expand
 * button, or a borderless expanded surface. The constructor assembles the control tree once. After
 * that, `UpdateTracking` and `Update` push shell state and a `TaskEditorPresentation` into it,
 * choosing between an empty-state card, an existing task's fields, or the creator sheet through
 * `UpdateCreator`. A `_syncing` flag wraps every programmatic text and lane write, so the change
 * handlers report only real user edits. `_creating` and `_itemId` decide whether those reports go
 * to the creator events or the existing-task events.
 */
namespace Welsabex.App.Inspector;

using System;
using System.Collections.Generic;
using System.Linq;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

/// <summary>
/// The inspector is the Pane's editing surface. Every product gate, field value, signal, footer word,
/// illumination and available control arrives in the shell's `EditorView`; the output never changes a
/// gate. Only native focus witnesses and replacement-invariant focus identity remain here.
/// </summary>
internal sealed class InspectorView
{
    /// <summary>
    /// Glyph shown inside the header button that `BuildExpandButton` creates for the Pane surface.
    /// </summary>
    private const string ExpandGlyph = "\uE740";
    private readonly StackPanel _content;
    /// <summary>
    /// Label and reported value come from `_nextTracking`, set in `UpdateTracking`; the button is
    /// visible only while the selected task is a context task.
    /// </summary>
    private readonly Button _tracking = new Button { Visibility = Visibility.Collapsed };
    private readonly TextBlock _trackingNotice = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    /// <summary>
    /// True means the next click asks to start tracking. It is true when no card is selected or the
    /// selected card is not in `TrackedContextIds`.
    /// </summary>
    private bool _nextTracking;
    /// <summary>
    /// Holds a copy of unsaved title and summary while the shell carries a `ReadOnlyDraft`. It is
    /// read-only so the text can be copied but not edited here.
    /// </summary>
    private readonly TextBox _retainedDraft = new TextBox
    {
        IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        Header = "This task became read-only. Copy your unsaved text before discarding it.",
        Visibility = Visibility.Collapsed,
    };
    private readonly Button _discardDraft = new Button { Content = "Discard unsaved edits", Visibility = Visibility.Collapsed };
    private readonly Button _take = new Button { Content = "Take", Visibility = Visibility.Collapsed };
    /// <summary>
    /// True only on the Pane surface. On the expanded surface `UpdateHandOver` always receives a
    /// null action, so both hand-over controls stay collapsed.
    /// </summary>
    private readonly bool _offersHandOver;
    private readonly Button _handOver = new Button { Content = "Hand to Agents…", Visibility = Visibility.Collapsed };
    /// <summary>
    /// A tab stop so that `UpdateHandOver` can move focus onto the ring when the focused hand-over
    /// button turns busy.
    /// </summary>
    private readonly ProgressRing _handOverBusy = new ProgressRing
    {
        IsActive = false, Width = 18, Height = 18, Visibility = Visibility.Collapsed, IsTabStop = true,
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    // Which task the visible control serves. Two clicks can land anywhere in between the first click's
    // command and this render, so the command carries its target and the block compares that target
    // to this instead of trusting that nothing changed before the click arrived.
    private string? _handOverTask;
    private readonly TextBlock _heading;
    private readonly TextBlock _detail;
    private readonly Button? _expand;
    private readonly ScrollViewer _scroller;
    private readonly StackPanel _empty;
    private readonly TextBlock _emptyTitle;
    private readonly TextBlock _emptyDetail;
    private readonly FontIcon _emptyGlyph;
    private readonly Button _emptyAction;
    private readonly StackPanel _fields;
    private readonly TextBox _title;
    private readonly TextBox _summary;
    private readonly StackPanel _lanePanel;
    private readonly ComboBox _lane;
    /// <summary>
    /// Carries focus state for the column picker from one render to the next; `AtRender` returns
    /// the next value, and `TakeQuietFocus` resets it to default.
    /// </summary>
    private ColumnPickerFocus _columnFocus;
    private readonly StackPanel _signals;
    private readonly TextBlock _explanation;
    private readonly TextBlock _footer;
    private readonly RelationshipsView _relationships;
    private readonly Grid _creatorActions;
    private readonly Button _creatorCancel;
    private readonly Button _creatorSubmit;
    /// <summary>
    /// Set while `Update` and `UpdateCreator` write text and lane selection. Both change handlers
    /// return early while it is set, so those writes never reach the shell as edits.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Id of the existing task being shown, and null in creator mode and when no fields are shown.
    /// While it is null, title submission, text edits, moves and `EditorLeft` are not raised.
    /// </summary>
    private string? _itemId;
    private bool _creating;
    /// <summary>
    /// The lane list last loaded into the picker, compared against each render's list so the items
    /// are rebuilt only when the list differs.
    /// </summary>
    private IReadOnlyList<TaskEditorLane> _lanes = Array.Empty<TaskEditorLane>();
    /// <summary>
    /// True between the title's text-composition start and end events, so an Enter that finishes an
    /// IME composition does not submit the title.
    /// </summary>
    private bool _composing;
    /// <summary>
    /// Recomputed on every `Update`; it decides whether `CreatorRelationshipsAnchor` returns the
    /// relationships region.
    /// </summary>
    private bool _creatorOffersBlockerEditor;

    internal event Action<bool>? TrackingRequested;
    internal event Action? DiscardDraftRequested;
    internal event Action? TakeRequested;
    internal event Action<string>? HandOverRequested;
    /// The hand-over control held focus and vanished for the task that is still shown.
    internal event Action? HandOverLeftWithFocus;

    /// <summary>
    /// Applies shell state to the tracking, notice, take, hand-over and retained-draft controls.
    /// The notice's visibility is set only after both the notice text and the hand-over are
    /// resolved.
    /// </summary>
    internal void UpdateTracking(ShellState state)
    {
        var selected = state.SelectedCardId;
        // Example: if the selected card "a" is already in `TrackedContextIds`, this is false, the
        // label reads "Stop Tracking", and a click reports false.
        _nextTracking = selected is null || !state.TrackedContextIds.Contains(selected);
        _tracking.Content = _nextTracking ? "Track on Board" : "Stop Tracking";
        _tracking.Visibility = state.SelectedTaskIsContext ? Visibility.Visible : Visibility.Collapsed;
        _tracking.IsEnabled = !state.IsTrackingPending;
        var ownerOnly = state.SelectedTaskOwnerOnly;
        // Priority: a tracking error wins; otherwise a context task gets the read-only line, and
        // any other task gets the owner-only sentence or an empty string. An empty notice is
        // collapsed below.
        _trackingNotice.Text = state.TrackingError
            ?? (state.SelectedTaskIsContext ? "Teammate’s task · Read only" : ownerOnly?.Sentence ?? string.Empty);
        _take.Visibility = ownerOnly is not null && ownerOnly.OffersTake ? Visibility.Visible : Visibility.Collapsed;
        _take.IsEnabled = state.AcceptsGesture;
        // Passes the id of the task currently shown, so `UpdateHandOver` can tell whether its
        // earlier target is still on screen.
        UpdateHandOver(_offersHandOver ? HandToAgentsPresentation.For(state) : null, state.EditorView.Fields?.ItemId);
        _trackingNotice.Visibility = _trackingNotice.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var draft = state.ReadOnlyDraft;
        // Title and summary are joined with one blank line between them.
        _retainedDraft.Text = draft is null ? string.Empty : draft.Title + "\n\n" + draft.Summary;
        _retainedDraft.Visibility = draft is null ? Visibility.Collapsed : Visibility.Visible;
        _discardDraft.Visibility = _retainedDraft.Visibility;
    }

    /// <summary>
    /// Shows the ready button, the busy ring, or neither. If one of the two held focus, it moves
    /// focus to whichever replaces it, or reports that focus was lost for the same task.
    /// </summary>
    private void UpdateHandOver(HandToAgentsPresentation? action, string? shownTask)
    {
        // Read before the visibility writes below, because collapsing the focused control would
        // take its focus away.
        var hadFocus = _handOver.FocusState != FocusState.Unfocused || _handOverBusy.FocusState != FocusState.Unfocused;
        // Example: previous target "t1" with shown task "t1" gives true. If the shown task is now
        // "t2", the value is false, so a selection change never raises `HandOverLeftWithFocus`.
        var servedShownTask = _handOverTask is { } previous && previous == shownTask;
        // Replaced on every render; the click handler reads it at click time, so a click always
        // targets the latest rendered task.
        _handOverTask = action?.TaskId;
        // A ready button yields the `Ready` case, a busy state yields only its spoken text for the
        // ring, and the remaining case or a null action yields neither.
        var (ready, spoken) = action is null
            ? ((AgentActionButton.Ready?)null, (string?)null)
            : action.Button.Match<(AgentActionButton.Ready?, string?)>(
                shown => (shown, null),
                busy => (null, busy.Spoken),
                () => (null, null));
        _handOver.Visibility = ready is null ? Visibility.Collapsed : Visibility.Visible;
        _handOver.IsEnabled = ready is not null && ready.Enabled;
        _handOverBusy.Visibility = spoken is null ? Visibility.Collapsed : Visibility.Visible;
        _handOverBusy.IsActive = spoken is not null;
        AutomationProperties.SetName(_handOverBusy, spoken ?? string.Empty);
        // Nothing below runs unless one of the two hand-over controls held focus at entry.
        if (!hadFocus) return;
        // An enabled ready button takes focus first, then the busy ring. A disabled ready button
        // is never focused, so that case falls through with no target.
        Control? target = ready is not null && ready.Enabled ? (Control)_handOver
            : spoken is not null ? _handOverBusy
            : null;
        if (target is not null)
        {
            target.Focus(FocusState.Programmatic);
            return;
        }

        // Raised only when both controls are gone for the same task. A disabled but present ready
        // button raises nothing, because `ready` is not null.
        if (servedShownTask && ready is null && spoken is null) HandOverLeftWithFocus?.Invoke();
    }

    /// <summary>
    /// The parameterless form builds the Pane surface.
    /// </summary>
    internal InspectorView() : this(InspectorSurface.Pane) { }

    /// <summary>
    /// Builds the whole tree once. The expanded flag picks sizes, the presence of the expand
    /// button, hand-over support, the scroller's tab-stop state and the outer Border.
    /// </summary>
    internal InspectorView(InspectorSurface surface)
    {
        var expanded = surface == InspectorSurface.Expanded;
        _heading = new TextBlock
        {
            // The Pane heading is the shell's SectionHeader size and weight (17.5px semibold), with
            // its small negative tracking. The expanded surface keeps its larger detail-page size.
            FontSize = expanded ? 24 : 17.5, FontWeight = FontWeights.SemiBold,
            CharacterSpacing = expanded ? 0 : -29, TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"), VerticalAlignment = VerticalAlignment.Center,
        };
        // The detail line exists only on the Pane surface; the expanded surface keeps it
        // collapsed.
        _detail = new TextBlock
        {
            FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Visibility = expanded ? Visibility.Collapsed : Visibility.Visible,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };
        _emptyTitle = new TextBlock
        {
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInkSoft"),
        };
        _emptyDetail = new TextBlock
        {
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        _emptyGlyph = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 26, Foreground = Palette.Brush("WelsabexInkFaint"),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 2),
        };
        // Visible only when the presentation supplies `EmptyActionTitle`; a click raises
        // `CreateRequested`.
        _emptyAction = Chrome.PrimaryButton();
        _emptyAction.HorizontalAlignment = HorizontalAlignment.Left;
        _emptyAction.Margin = new Thickness(0, 6, 0, 0);
        _emptyAction.Padding = new Thickness(16, 10, 16, 10);
        _emptyAction.Click += (_, _) => CreateRequested?.Invoke();
        _empty = new StackPanel
        {
            Spacing = 6, Visibility = Visibility.Collapsed,
            Children = { _emptyGlyph, _emptyTitle, _emptyDetail, _emptyAction },
        };
        // Title and summary share one handler, which reports both texts together whichever box
        // changed.
        _title = Field("Title", multiline: false, minHeight: 0);
        _title.PlaceholderText = "Short task name";
        _title.TextChanged += OnTextChanged;
        _summary = Field("Summary", multiline: true, minHeight: expanded ? 220 : 92);
        _summary.PlaceholderText = "What is happening?";
        _summary.TextChanged += OnTextChanged;
        _lane = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(_lane, "Column");
        _lane.SelectionChanged += OnLaneChanged;
        // Kept as a field so each render can hide the whole labelled picker when
        // `OffersLanePicker` is false.
        _lanePanel = Labelled("Column", _lane);
        _signals = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12, Visibility = Visibility.Collapsed,
        };
        _explanation = new TextBlock
        {
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed, Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        _footer = new TextBlock
        {
            FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        _relationships = new RelationshipsView();
        _creatorCancel = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        _creatorCancel.Click += (_, _) => CreateCancelled?.Invoke();
        _creatorSubmit = Chrome.PrimaryButton();
        _creatorSubmit.Click += (_, _) => CreateSubmitted?.Invoke();
        // Two equal star columns, so cancel and submit always take half the width each.
        _creatorActions = new Grid { Visibility = Visibility.Collapsed, ColumnSpacing = 8 };
        _creatorActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _creatorActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_creatorCancel, 0); Grid.SetColumn(_creatorSubmit, 1);
        _creatorActions.Children.Add(_creatorCancel); _creatorActions.Children.Add(_creatorSubmit);
        _fields = new StackPanel
        {
            Spacing = 12, Visibility = Visibility.Collapsed,
            Children =
            {
                Labelled("Title", _title), Labelled("Summary", _summary), _lanePanel,
                _signals, _explanation, _relationships.Root, _footer,
            },
        };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_heading, 0); header.Children.Add(_heading);
        // `_nextTracking` is read at click time, so the click reports whatever the last
        // `UpdateTracking` decided.
        _tracking.Click += (_, _) => TrackingRequested?.Invoke(_nextTracking);
        _discardDraft.Click += (_, _) => DiscardDraftRequested?.Invoke();
        _take.Click += (_, _) => TakeRequested?.Invoke();
        // The expanded surface never offers hand-over.
        _offersHandOver = !expanded;
        // A click with no current target does nothing.
        _handOver.Click += (_, _) => { var task = _handOverTask; if (task is not null) HandOverRequested?.Invoke(task); };
        if (!expanded)
        {
            // Compact card header: a small detail control in the header's trailing cell.
            _expand = BuildExpandButton();
            Grid.SetColumn(_expand, 1);
            header.Children.Add(_expand);
        }

        // Display order of every row; each row's visibility is set later by the update methods.
        _content = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                header,
                _detail,
                _tracking,
                _trackingNotice,
                _take,
                _handOver,
                _handOverBusy,
                _retainedDraft,
                _discardDraft,
                _empty,
                _fields,
            },
        };
        // Only the expanded surface keeps the scroller as a resting tab stop with focus visuals.
        // The Pane scroller becomes focusable only through `TakeColumnFocusMove` or
        // `TakeQuietFocus`.
        var scroller = new ScrollViewer
        {
            Content = _content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsTabStop = expanded,
            UseSystemFocusVisuals = expanded,
        };
        _scroller = scroller;
        // Once the scroller itself gives up focus, it returns to its surface's resting tab-stop state.
        scroller.LostFocus += (_, args) =>
        {
            // LostFocus bubbles up from children. The scroller is reset only when it was the
            // element that lost focus and focus did not land back on it; this undoes the temporary
            // tab stop that `TakeColumnFocusMove` sets.
            if (args.OriginalSource == scroller && FocusedElement() != scroller)
            {
                scroller.IsTabStop = expanded;
                scroller.UseSystemFocusVisuals = expanded;
            }
        };
        // Creator actions sit in an auto row beneath the star row holding the scroller, so they
        // stay in place while the fields scroll.
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _creatorActions.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(scroller, 0); Grid.SetRow(_creatorActions, 1);
        panel.Children.Add(scroller); panel.Children.Add(_creatorActions);
        FrameworkElement root;
        // The Pane surface wraps the panel in a padded, rounded card border; the expanded surface
        // uses the panel itself as Root.
        if (!expanded)
        {
            root = new Border
            {
                Background = Chrome.Wash("WelsabexQuiet", 0.9),
                BorderBrush = Chrome.Wash("WelsabexInk", 0.08),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(Chrome.Metric("WelsabexContainerRadius")),
                Padding = new Thickness(18),
                Child = panel,
            };
        }
        else
        {
            root = panel;
        }

        Root = root;
        // Root and scroller share one accessible name, so either element announces the same
        // editor.
        var accessibleName = expanded ? "Expanded task editor" : "Task editor";
        AutomationProperties.SetName(Root, accessibleName);
        AutomationProperties.SetName(_scroller, accessibleName);
        _title.KeyDown += OnTitleKeyDown;
        _title.TextCompositionStarted += (_, _) => _composing = true;
        _title.TextCompositionEnded += (_, _) => _composing = false;
        // Bubbling LostFocus from any child reaches this handler, which filters for focus that
        // truly left Root.
        Root.LostFocus += OnLostFocus;
    }

    /// Focus left the whole editor for another element of the window.
    internal event Action? EditorLeft;
    /// Enter committed the task's title through the shell's pending save.
    internal event Action? TitleSubmitted;
    /// <summary>
    /// Enter submits only for an existing task outside creator mode and outside IME composition.
    /// </summary>
    private void OnTitleKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != Windows.System.VirtualKey.Enter || _composing || _creating || _itemId is null) return;
        TitleSubmitted?.Invoke();
    }

    /// Leaving the Root reports only when the exact focused element has left it. Creator mode and an
    /// empty inspector therefore report nothing. Native focus is the one witness here.
    private void OnLostFocus(object sender, RoutedEventArgs args)
    {
        // Returns when the editor is not in a XamlRoot, when that root has no content, or when no
        // focused element can be found.
        if (_creating || _itemId is null || Root.XamlRoot is not { Content: { } tree }
            || Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(Root.XamlRoot) as DependencyObject is not { } focused) return;
        // Walks up from the newly focused element. Reaching Root first means focus is still
        // inside, so nothing is raised; reaching the window content first raises `EditorLeft`. A
        // chain that reaches neither raises nothing.
        for (var element = focused; element is not null; element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element))
        {
            if (ReferenceEquals(element, Root)) return;
            if (ReferenceEquals(element, tree)) { EditorLeft?.Invoke(); return; }
        }
    }

    /// An expand affordance in the card header in a wash rest state.
    private Button BuildExpandButton()
    {
        // A fixed 28×28 icon button with no padding or border, aligned to the top of the header
        // row.
        var button = new Button
        {
            Content = new FontIcon
            {
                FontFamily = new FontFamily("Segoe Fluent Icons"), Glyph = ExpandGlyph, FontSize = 12,
            },
            Width = 28, Height = 28, MinWidth = 0, Padding = new Thickness(0), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Top,
            Foreground = Palette.Brush("WelsabexAccent"),
            Background = Chrome.Wash("WelsabexInset", 0.9),
        };
        Chrome.Clear(button, Chrome.Wash("WelsabexInset", 0.9), Palette.Brush("WelsabexInkFaint"));
        // The same text serves as the accessible name and the tooltip.
        AutomationProperties.SetName(button, "Expand selected task");
        ToolTipService.SetToolTip(button, "Expand selected task");
        button.Click += (_, _) => ExpandRequested?.Invoke();
        return button;
    }

    internal FrameworkElement Root { get; }
    /// The Pane's empty row CTA. The shell opens the one creator; no row exists and no task is written.
    internal event Action? CreateRequested;
    internal event Action? ExpandRequested;
    /// A committed edit (focus leaving a field) is the product save point.
    internal event Action<string, string>? TextEdited;
    internal event Action<string, WorkLane>? MoveRequested;
    /// Creator-mode entries report through these, and never through `TextEdited`/`MoveRequested`,
    /// which describe a task that already exists.
    internal event Action<string, string>? CreatorTextEdited;
    internal event Action<WorkLane>? CreatorLaneChosen;
    internal event Action? CreateSubmitted;
    internal event Action? CreateCancelled;
    /// The title field, present only while the creator is mounted. `NewTaskCreator` resolves its
    /// placement anchor from these three instead of guessing at the shell's layout, and rests
    /// centred on this surface when a mounted anchor is absent.
    internal FrameworkElement? CreatorTitleAnchor => _creating ? _title : null;
    /// The relationships region, present only while the creator offers its blocker editor.
    internal FrameworkElement? CreatorRelationshipsAnchor =>
        _creating && _creatorOffersBlockerEditor ? _relationships.Root : null;
    /// The bottom-most mounted actions control in creator mode.
    internal FrameworkElement? CreatorSubmitAnchor => _creating ? _creatorSubmit : null;
    internal RelationshipsView Relationships => _relationships;

    /// Focus primers target the deliberate quiet `ScrollViewer` over programmatic input-focus
    /// movement.
    internal bool TakeQuietFocus()
    {
        // Resets the column-picker focus state, so the next render starts from default rather than
        // restoring picker focus.
        _columnFocus = default;
        // Focus the quiet inspector region without invoking any control.
        return _scroller.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Applies one presentation in a fixed order. Shared chrome and the empty card come first; then
    /// the creator sheet, if present, returns early; then a missing field set clears the text and
    /// returns; otherwise the existing task's fields are synced.
    /// </summary>
    internal void Update(TaskEditorPresentation editor, InspectorGates gates, bool isSaving)
    {
        ArgumentNullException.ThrowIfNull(editor);
        _heading.Text = editor.Heading;
        _detail.Text = editor.Detail;
        // On the Pane surface, the expand button is enabled only while the presentation is
        // editing.
        if (_expand is not null) _expand.IsEnabled = editor.IsEditing;
        _empty.Visibility = editor.ShowsFields ? Visibility.Collapsed : Visibility.Visible;
        _emptyTitle.Text = editor.EmptyTitle ?? string.Empty;
        _emptyDetail.Text = editor.EmptyDetail ?? string.Empty;
        // Absent glyph/action rows are one blank line between the protected title and detail on the
        // shared card; an empty FontIcon's Glyph is still a rectangle box, so collapse, don't blank.
        _emptyGlyph.Glyph = editor.EmptyGlyph ?? string.Empty;
        _emptyGlyph.Visibility = editor.EmptyGlyph is null ? Visibility.Collapsed : Visibility.Visible;
        _emptyAction.Content = editor.EmptyActionTitle ?? string.Empty;
        _emptyAction.Visibility = editor.EmptyActionTitle is null ? Visibility.Collapsed : Visibility.Visible;
        _fields.Visibility = editor.ShowsFields ? Visibility.Visible : Visibility.Collapsed;
        _creatorActions.Visibility = editor.IsCreating ? Visibility.Visible : Visibility.Collapsed;
        // Not gated on the manifest: the discovered-people section itself can be absent (empty
        // store) while the quiet self/manual relationship affordance still needs a home.
        _relationships.Root.Visibility = Visibility.Visible;
        // Only a creator sheet turns this on.
        _creatorOffersBlockerEditor = editor.Creator?.OffersBlockerEditor == true;
        // A creator sheet takes precedence over any field set in the same presentation.
        if (editor.Creator is { } creator)
        {
            UpdateCreator(creator);
            return;
        }

        // With neither creator nor fields, only the ids and the two texts are reset. Lanes,
        // signals and other controls keep their last values, and the writes happen under
        // `_syncing` so no edit is reported.
        if (editor.Fields is not { } fields)
        {
            _itemId = null;
            _creating = false;
            _syncing = true;
            try { SetText(_title, string.Empty); SetText(_summary, string.Empty); }
            finally { _syncing = false; }
            return;
        }

        // Computed before `SyncLanes` can clear and rebuild the picker's items, so it sees focus
        // where the user left it.
        var columnFocusMove = TakeColumnFocusMove(fields, gates);
        _syncing = true;
        try
        {
            _itemId = fields.ItemId;
            _creating = false;
            SetText(_title, fields.Title);
            SetText(_summary, fields.Summary);
            SyncLanes(fields.Lanes, fields.Lane);
        }
        finally { _syncing = false; }
        _lanePanel.Visibility = fields.OffersLanePicker ? Visibility.Visible : Visibility.Collapsed;
        // A read-only row leaves no enabled native picker behind to capture any later keyboard
        // command as though it were an edit.
        _lane.IsEnabled = gates.MovesTask;
        // Apply or retain the quiet picker's initial focus wherever `_fields` mounts this body.
        if (columnFocusMove == ColumnPickerFocusMove.PickerReady) _lane.Focus(FocusState.Programmatic);
        SyncSignals(fields);
        _explanation.Visibility = fields.ShowsExplanation ? Visibility.Visible : Visibility.Collapsed;
        _explanation.Text = fields.Explanation;
        // Both text boxes follow the single `TakesEdits` gate.
        _title.IsReadOnly = !gates.TakesEdits;
        _summary.IsReadOnly = !gates.TakesEdits;
        // Relationships receive the item id plus gesture and edit gates, so their controls follow
        // the same permissions as the fields.
        _relationships.Update(fields.ItemId, fields.Relationships, gates.AcceptsGesture, gates.TakesEdits, fields.UnsavedNote);
        _footer.Text = Footer(fields, isSaving);
    }

    /// <summary>
    /// Classifies current focus as the scroller, the picker (including one of its own items), or
    /// elsewhere. It then asks `_columnFocus` for the next state, given the item id and whether the
    /// picker is both offered and movable.
    /// </summary>
    private ColumnPickerFocusMove TakeColumnFocusMove(TaskEditorFields fields, InspectorGates gates)
    {
        var focused = FocusedElement();
        var at = ReferenceEquals(focused, _scroller) ? ColumnPickerFocusAt.Scroller
            : ReferenceEquals(focused, _lane) || (focused as ComboBoxItem is { } item && _lane.Items.Contains(item)) ? ColumnPickerFocusAt.Picker
            : ColumnPickerFocusAt.Elsewhere;
        (_columnFocus, var move) = _columnFocus.AtRender(fields.ItemId, fields.OffersLanePicker && gates.MovesTask, at);
        if (move == ColumnPickerFocusMove.RestoreScroller)
        {
            // Makes the Pane scroller a tab stop without focus visuals, then focuses it. The
            // scroller's LostFocus handler puts its resting state back afterwards.
            _scroller.IsTabStop = true;
            _scroller.UseSystemFocusVisuals = false;
            _scroller.Focus(FocusState.Programmatic);
        }
        return move;
    }

    /// <summary>
    /// Null until Root is attached to a XamlRoot.
    /// </summary>
    private object? FocusedElement() =>
        Root.XamlRoot is { } root ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root) : null;

    /// <summary>
    /// Renders the creator sheet. It clears `_itemId`, so all edits go to the creator events, and
    /// it disables every input once `IsSubmitted` is set.
    /// </summary>
    private void UpdateCreator(TaskCreatorFields creator)
    {
        // True only on the first creator render after a non-creator render; the title is focused
        // once on that render, not on every refresh.
        var entering = !_creating;
        _syncing = true;
        try
        {
            _itemId = null;
            _creating = true;
            SetText(_title, creator.Title);
            SetText(_summary, creator.Summary);
            SyncLanes(creator.Lanes, creator.Lane);
        }
        finally { _syncing = false; }
        _lanePanel.Visibility = creator.OffersLanePicker ? Visibility.Visible : Visibility.Collapsed;
        _lane.IsEnabled = !creator.IsSubmitted;
        _signals.Visibility = Visibility.Collapsed;
        _explanation.Visibility = Visibility.Collapsed;
        _title.IsReadOnly = creator.IsSubmitted;
        _summary.IsReadOnly = creator.IsSubmitted;
        // The creator has no task yet, so relationships get an empty id, always accept gestures,
        // and carry a fixed unsaved note.
        _relationships.Update(string.Empty, creator.Relationships, acceptsGesture: true, takesEdits: !creator.IsSubmitted, unsavedNote: "Not saved yet. Changes autosave as you type.");
        _footer.Text = creator.FooterText;
        _creatorCancel.Content = creator.CancelTitle;
        _creatorSubmit.Content = creator.SubmitTitle;
        _creatorSubmit.IsEnabled = creator.CanSubmit;
        // Cancel stays enabled even after submission, while submit follows `CanSubmit`.
        _creatorCancel.IsEnabled = true;
        if (entering) _title.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Example: while `isSaving` is true the footer reads "Saving…" whatever `FooterNote` says;
    /// otherwise it shows the note.
    /// </summary>
    private static string Footer(TaskEditorFields fields, bool isSaving)
    {
        if (isSaving) return "Saving…";
        return fields.FooterNote;
    }

    /// <summary>
    /// Rebuilds the picker's items only when the incoming list differs from `_lanes` by
    /// `SequenceEqual`, then always reselects. Both callers hold `_syncing`, so the resulting
    /// SelectionChanged is ignored.
    /// </summary>
    private void SyncLanes(IReadOnlyList<TaskEditorLane> lanes, WorkLane selected)
    {
        if (!_lanes.SequenceEqual(lanes))
        {
            _lanes = lanes;
            _lane.Items.Clear();
            foreach (var lane in _lanes) _lane.Items.Add(new ComboBoxItem { Content = lane.Title, Tag = lane.Lane });
        }

        // Example: lanes [A, B, C] with B selected gives index 1. A lane absent from the list
        // leaves index at -1, which clears the selection.
        var index = -1;
        for (var current = 0; current < _lanes.Count; current++)
        {
            if (_lanes[current].Lane == selected)
            {
                index = current;
                break;
            }
        }
        _lane.SelectedIndex = index;
    }

    /// <summary>
    /// Clears and rebuilds every signal row on each call. The rows are built even when
    /// `ShowsSignals` hides the panel.
    /// </summary>
    private void SyncSignals(TaskEditorFields fields)
    {
        _signals.Visibility = fields.ShowsSignals ? Visibility.Visible : Visibility.Collapsed;
        _signals.Children.Clear();
        foreach (var signal in fields.Signals)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            // Only signals that ask for a glyph get one, coloured by the signal's tone; the label
            // always follows it.
            if (signal.ShowsGlyph)
            {
                panel.Children.Add(new TextBlock
                {
                    FontFamily = new FontFamily("Segoe Fluent Icons"), Text = signal.Glyph, FontSize = 13,
                    Foreground = Palette.Brush(SignalTonePalette.Foreground(signal.Tone)),
                });
            }

            panel.Children.Add(new TextBlock
            {
                Text = signal.Label, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkSoft"),
            });
            // The row's accessible name is the label alone, so the glyph is not announced.
            AutomationProperties.SetName(panel, signal.Label);
            _signals.Children.Add(panel);
        }
    }

    /// <summary>
    /// Writes only when the text differs ordinally, so an unchanged value leaves the box and the
    /// user's caret untouched.
    /// </summary>
    private static void SetText(TextBox box, string text)
    {
        if (!string.Equals(box.Text, text, StringComparison.Ordinal)) box.Text = text;
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Programmatic writes are dropped first; creator mode then reports through the creator
        // event, and an existing task through `TextEdited`. With neither, nothing is raised.
        if (_syncing) return;
        if (_creating) { CreatorTextEdited?.Invoke(_title.Text, _summary.Text); return; }
        if (_itemId is null) return;
        TextEdited?.Invoke(_title.Text, _summary.Text);
    }

    private void OnLaneChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores synced selections, and also a cleared selection, where `SelectedItem` is null
        // after index -1.
        if (_syncing || _lane.SelectedItem is not ComboBoxItem { Tag: WorkLane lane }) return;
        if (_creating) { CreatorLaneChosen?.Invoke(lane); return; }
        // Reports the lane taken from the item's Tag, alongside the shown task's id.
        if (_itemId is { } itemId) MoveRequested?.Invoke(itemId, lane);
    }

    /// <summary>
    /// Builds a stretched text box with the given accessible name. Only the multiline form accepts
    /// Return and wraps.
    /// </summary>
    private static TextBox Field(string name, bool multiline, double minHeight)
    {
        var box = new TextBox
        {
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = minHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>
    /// Exposes the same labelled layout to other views.
    /// </summary>
    internal static StackPanel Caption(string label, FrameworkElement control) => Labelled(label, control);

    private static StackPanel Labelled(string label, FrameworkElement control)
    {
        var caption = new TextBlock
        {
            // The same label voice as the filter captions (`FilterBarView.Caption`), so the
            // card matches the shell's edit language rather than WinUI's default form header.
            Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        // The caption is set to the Raw accessibility view so assistive tools do not read it
        // separately; each labelled control carries its own accessible name.
        AutomationProperties.SetAccessibilityView(caption, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return new StackPanel { Spacing = 5, Children = { caption, control } };
    }

}
