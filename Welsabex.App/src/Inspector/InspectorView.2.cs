/*
 * Builds a task inspector in code from WinUI controls, showing an empty-state prompt, an editor
 * for an existing task, or a form for creating one. Callers push state in through UpdateTracking
 * (from ShellState) and Update (from a TaskEditorPresentation plus gates). The view only renders
 * that state and raises events such as TextEdited, MoveRequested, CreatorTextEdited and
 * TrackingRequested; it never changes task data itself. The _syncing flag mutes those events while
 * the view writes into its own controls, and _itemId and _creating decide which event an edit
 * becomes. The surface chosen at construction sets layout, fonts and whether an expand button
 * exists.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Welsabex.App.Inspector;

internal sealed class InspectorView
{
    /// <summary>
    /// Code point shown in the expand button's FontIcon, which renders with Segoe Fluent Icons.
    /// </summary>
    private const string ExpandGlyph = "\uE740";

    private readonly StackPanel _content;
    private readonly Button _tracking;
    private readonly TextBlock _trackingNotice;
    /// <summary>
    /// Value sent with TrackingRequested when the tracking button is clicked; true asks to start
    /// tracking. UpdateTracking recomputes it from the current selection.
    /// </summary>
    private bool _nextTracking;
    private readonly TextBox _retainedDraft;
    private readonly Button _discardDraft;
    private readonly Button _take;
    private readonly TextBlock _heading;
    private readonly TextBlock _detail;
    private readonly Button? _expand;
    private readonly ScrollViewer _scroller;
    private readonly StackPanel _empty;
    internal event Action<bool>? TrackingRequested;
    internal event Action? DiscardDraftRequested;
    internal event Action? TakeRequested;
    private readonly TextBlock _emptyTitle;
    private readonly TextBlock _emptyDetail;
    private readonly FontIcon _emptyGlyph;
    private readonly Button _emptyAction;
    private readonly StackPanel _fields;
    private readonly TextBox _title;
    private readonly TextBox _summary;
    private readonly StackPanel _lanePanel;
    private readonly ComboBox _lane;
    private readonly StackPanel _signals;
    private readonly TextBlock _explanation;
    private readonly TextBlock _footer;
    private readonly RelationshipsView _relationships;
    private readonly Grid _creatorActions;
    private readonly Button _creatorCancel;
    private readonly Button _creatorSubmit;
    /// <summary>
    /// True while Update or UpdateCreator write into the text boxes and lane picker. OnTextChanged
    /// and OnLaneChanged ignore changes made during that time, so pushed state is not echoed back
    /// as a user edit or move.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Id of the existing task being edited; null while creating or when no fields are shown.
    /// TextEdited, MoveRequested, TitleSubmitted and EditorLeft all require it to be non-null.
    /// </summary>
    private string? _itemId;
    /// <summary>
    /// True while the creator form is shown. Edits are then routed to the Creator events, and
    /// UpdateCreator reads the previous value to focus the title only when creation starts.
    /// </summary>
    private bool _creating;
    /// <summary>
    /// Lane list last loaded into the combo box, kept so SyncLanes can skip rebuilding items when
    /// the list has not changed.
    /// </summary>
    private IReadOnlyList<TaskEditorLane> _lanes;
    /// <summary>
    /// True between the title box's TextCompositionStarted and TextCompositionEnded, so an Enter
    /// pressed during IME composition does not submit the title.
    /// </summary>
    private bool _composing;
    /// <summary>
    /// Set on every Update from the creator's OffersBlockerEditor; it decides whether
    /// CreatorRelationshipsAnchor returns the relationships control.
    /// </summary>
    private bool _creatorOffersBlockerEditor;

    /// <summary>
    /// With no selected card, _nextTracking is true and the label reads "Track on Board". If the
    /// selected id is in TrackedContextIds, it is false and the label reads "Stop Tracking". The
    /// button is shown only for context tasks and is disabled while a tracking request is pending.
    /// </summary>
    internal void UpdateTracking(ShellState state)
    {
        var selected = state.SelectedCardId;
        _nextTracking = selected == null || !state.TrackedContextIds.Contains(selected);
        _tracking.Content = _nextTracking ? "Track on Board" : "Stop Tracking";
        _tracking.Visibility = state.SelectedTaskIsContext
            ? Visibility.Visible
            : Visibility.Collapsed;
        _tracking.IsEnabled = !state.IsTrackingPending;

        var ownerOnly = state.SelectedTaskOwnerOnly;
        // Precedence: a tracking error wins. Otherwise a non-context task shows its owner-only
        // sentence, or empty text when there is none, and a context task shows the fixed read-only
        // line. Visibility follows below from whether the resulting text is empty.
        _trackingNotice.Text = state.TrackingError
            ?? (!state.SelectedTaskIsContext ? ownerOnly?.Sentence ?? string.Empty : "Teammate’s task · Read only");
        // Take appears only when owner-only info exists and offers taking; whether it can be
        // pressed follows AcceptsGesture separately.
        _take.Visibility = ownerOnly is { OffersTake: true }
            ? Visibility.Visible
            : Visibility.Collapsed;
        _take.IsEnabled = state.AcceptsGesture;
        _trackingNotice.Visibility = _trackingNotice.Text.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        var draft = state.ReadOnlyDraft;
        // Title and summary are joined with a blank line so the user can copy both from one
        // read-only box.
        _retainedDraft.Text = draft == null ? string.Empty : $"{draft.Title}\n\n{draft.Summary}";
        _retainedDraft.Visibility = draft == null
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The discard button is shown exactly when the retained draft is.
        _discardDraft.Visibility = _retainedDraft.Visibility;
    }

    /// <summary>
    /// Parameterless form that builds the Pane surface.
    /// </summary>
    internal InspectorView()
        : this(InspectorSurface.Pane)
    {
    }

    /// <summary>
    /// Every control is created once here; Update and UpdateTracking later change only text,
    /// visibility, enabled state and lane or signal items. _expand stays null on the Expanded
    /// surface.
    /// </summary>
    internal InspectorView(InspectorSurface surface)
    {
        _tracking = new Button { Visibility = Visibility.Collapsed };
        _trackingNotice = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _retainedDraft = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Header = "This task became read-only. Copy your unsaved text before discarding it.",
        };
        _discardDraft = new Button
        {
            Content = "Discard unsaved edits",
            Visibility = Visibility.Collapsed,
        };
        _take = new Button { Content = "Take", Visibility = Visibility.Collapsed };
        _lanes = [];
        // The Expanded surface uses a larger heading with no tightened spacing, hides the detail
        // line, uses a taller summary (220 versus 92), makes the scroller a tab stop, has no
        // expand button, and uses the grid directly as Root.
        var expanded = surface == InspectorSurface.Expanded;
        _heading = new TextBlock
        {
            FontSize = expanded ? 24.0 : 17.5,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = expanded ? 0 : -29,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _detail = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Visibility = expanded ? Visibility.Collapsed : Visibility.Visible,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };
        _emptyTitle = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };
        _emptyDetail = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        _emptyGlyph = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 26,
            Foreground = Palette.Brush("WelsabexInkFaint"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 2),
        };
        _emptyAction = Chrome.PrimaryButton();
        _emptyAction.HorizontalAlignment = HorizontalAlignment.Left;
        _emptyAction.Margin = new Thickness(0, 6, 0, 0);
        _emptyAction.Padding = new Thickness(16, 10, 16, 10);
        // The empty-state action raises CreateRequested; Update sets its label and hides it when
        // no action title is given.
        _emptyAction.Click += (_, _) => CreateRequested?.Invoke();
        _empty = new StackPanel
        {
            Spacing = 6,
            Visibility = Visibility.Collapsed,
            Children = { _emptyGlyph, _emptyTitle, _emptyDetail, _emptyAction },
        };
        // Field gives each box an automation name, and Labelled adds a visible caption that is
        // hidden from automation, so assistive tools do not get the label twice.
        _title = Field("Title", multiline: false, minHeight: 0);
        _title.PlaceholderText = "Short task name";
        _title.TextChanged += OnTextChanged;
        _summary = Field("Summary", multiline: true, minHeight: expanded ? 220 : 92);
        _summary.PlaceholderText = "What is happening?";
        _summary.TextChanged += OnTextChanged;
        _lane = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(_lane, "Column");
        _lane.SelectionChanged += OnLaneChanged;
        // The labelled panel is kept so Update can hide the caption and picker together when no
        // lane picker is offered.
        _lanePanel = Labelled("Column", _lane);
        _signals = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Visibility = Visibility.Collapsed,
        };
        _explanation = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        _footer = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        _relationships = new RelationshipsView();
        _creatorCancel = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        _creatorCancel.Click += (_, _) => CreateCancelled?.Invoke();
        _creatorSubmit = Chrome.PrimaryButton();
        _creatorSubmit.Click += (_, _) => CreateSubmitted?.Invoke();
        // Two equal star columns give Cancel and Submit the same width. The grid sits in the
        // bottom auto row outside the scroller, so it stays in view while the fields scroll.
        _creatorActions = new Grid
        {
            Visibility = Visibility.Collapsed,
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        Grid.SetColumn(_creatorCancel, 0);
        Grid.SetColumn(_creatorSubmit, 1);
        _creatorActions.Children.Add(_creatorCancel);
        _creatorActions.Children.Add(_creatorSubmit);
        _fields = new StackPanel
        {
            Spacing = 12,
            Visibility = Visibility.Collapsed,
            Children =
            {
                Labelled("Title", _title),
                Labelled("Summary", _summary),
                _lanePanel,
                _signals,
                _explanation,
                _relationships.Root,
                _footer,
            },
        };

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        Grid.SetColumn(_heading, 0);
        header.Children.Add(_heading);
        // The lambda reads _nextTracking when clicked, so it sends whatever the last
        // UpdateTracking computed.
        _tracking.Click += (_, _) => TrackingRequested?.Invoke(_nextTracking);
        _discardDraft.Click += (_, _) => DiscardDraftRequested?.Invoke();
        _take.Click += (_, _) => TakeRequested?.Invoke();
        if (!expanded)
        {
            _expand = BuildExpandButton();
            Grid.SetColumn(_expand, 1);
            header.Children.Add(_expand);
        }
        // Children order is the top-to-bottom display order: header, detail, tracking controls,
        // draft recovery, empty state, then the fields.
        _content = new StackPanel
        {
            Spacing = 14,
            Children = { header, _detail, _tracking, _trackingNotice, _take, _retainedDraft, _discardDraft, _empty, _fields },
        };
        var scroller = new ScrollViewer
        {
            Content = _content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsTabStop = expanded,
        };
        _scroller = scroller;
        // Row 0 (star) holds the scroller and row 1 (auto) the creator actions, so the fields take
        // all height the actions leave.
        var column = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        _creatorActions.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(scroller, 0);
        Grid.SetRow(_creatorActions, 1);
        column.Children.Add(scroller);
        column.Children.Add(_creatorActions);
        // On the Pane surface the column is wrapped in a bordered, rounded card with 18 padding;
        // the Expanded surface uses the column as Root directly.
        Root = expanded
            ? column
            : new Border
            {
                Background = Chrome.Wash("WelsabexQuiet", 0.9),
                BorderBrush = Chrome.Wash("WelsabexInk", 0.08),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(Chrome.Metric("WelsabexContainerRadius")),
                Padding = new Thickness(18),
                Child = column,
            };
        AutomationProperties.SetName(Root, expanded ? "Expanded task editor" : "Task editor");

        _title.KeyDown += OnTitleKeyDown;
        _title.TextCompositionStarted += (_, _) => _composing = true;
        _title.TextCompositionEnded += (_, _) => _composing = false;
        // LostFocus is a routed event, so it bubbles up from any inner control; OnLostFocus then
        // checks where focus went.
        Root.LostFocus += OnLostFocus;
    }

    internal event Action? EditorLeft;
    internal event Action? TitleSubmitted;

    /// <summary>
    /// Enter submits the title only for an existing task, outside IME composition and outside
    /// creator mode. The key event is not marked handled.
    /// </summary>
    private void OnTitleKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != Windows.System.VirtualKey.Enter || _composing || _creating
            || _itemId == null)
        {
            return;
        }
        TitleSubmitted?.Invoke();
    }

    /// <summary>
    /// Skipped while creating, with no item, or when the root or focused element cannot be found.
    /// Otherwise the walk goes up from the newly focused element: reaching Root first means focus
    /// stayed inside the editor, and reaching the window content first raises EditorLeft. If the
    /// walk ends without meeting either, no event is raised.
    /// </summary>
    private void OnLostFocus(object sender, RoutedEventArgs args)
    {
        if (_creating || _itemId == null
            || Root.XamlRoot is not { Content: { } source }
            || Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(Root.XamlRoot)
                is not DependencyObject target)
        {
            return;
        }
        // Root is checked before source because the editor sits inside the window content; testing
        // source first would report every move within the editor as leaving it.
        for (DependencyObject? element = target; element != null;
             element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element))
        {
            if (element == Root)
            {
                return;
            }
            if (element == source)
            {
                EditorLeft?.Invoke();
                return;
            }
        }
    }

    /// <summary>
    /// Builds the 28 by 28 icon-only button that raises ExpandRequested, with matching automation
    /// name and tooltip.
    /// </summary>
    private Button BuildExpandButton()
    {
        var button = new Button
        {
            Content = new FontIcon
            {
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                Glyph = ExpandGlyph,
                FontSize = 12,
            },
            Width = 28,
            Height = 28,
            MinWidth = 0,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = Palette.Brush("WelsabexAccent"),
            Background = Chrome.Wash("WelsabexInset", 0.9),
        };
        Chrome.Clear(button, Chrome.Wash("WelsabexInset", 0.9), Palette.Brush("WelsabexInkFaint"));
        AutomationProperties.SetName(button, "Expand selected task");
        ToolTipService.SetToolTip(button, "Expand selected task");
        button.Click += (_, _) => ExpandRequested?.Invoke();
        return button;
    }

    internal FrameworkElement Root { get; }

    internal event Action? CreateRequested;
    internal event Action? ExpandRequested;
    internal event Action<string, string>? TextEdited;
    internal event Action<string, WorkLane>? MoveRequested;
    internal event Action<string, string>? CreatorTextEdited;
    internal event Action<WorkLane>? CreatorLaneChosen;
    internal event Action? CreateSubmitted;
    internal event Action? CreateCancelled;
    /// <summary>
    /// These anchors return controls only in creator mode and null otherwise; the relationships
    /// anchor also requires the creator to offer the blocker editor.
    /// </summary>
    internal FrameworkElement? CreatorTitleAnchor => _creating ? _title : null;
    internal FrameworkElement? CreatorRelationshipsAnchor => _creating && _creatorOffersBlockerEditor
        ? _relationships.Root
        : null;
    internal FrameworkElement? CreatorSubmitAnchor => _creating ? _creatorSubmit : null;
    internal RelationshipsView Relationships => _relationships;

    /// <summary>
    /// Returns whether the programmatic focus request on the scroller succeeded.
    /// </summary>
    internal bool TakeQuietFocus() => _scroller.Focus(FocusState.Programmatic);

    /// <summary>
    /// Shared header and empty-state parts are set first. Then one of three branches runs: creator
    /// data goes to UpdateCreator; no fields clears the ids and text; fields load an existing task.
    /// In the no-fields branch, lane items, signals and relationships keep their earlier contents.
    /// </summary>
    internal void Update(
        TaskEditorPresentation editor,
        InspectorGates gates,
        bool isSaving)
    {
        ArgumentNullException.ThrowIfNull(editor);
        _heading.Text = editor.Heading;
        _detail.Text = editor.Detail;
        // Only the Pane surface has this button, and it is enabled only while a task is being
        // edited.
        if (_expand is { } expand)
        {
            expand.IsEnabled = editor.IsEditing;
        }
        _empty.Visibility = editor.ShowsFields ? Visibility.Collapsed : Visibility.Visible;
        _emptyTitle.Text = editor.EmptyTitle ?? string.Empty;
        _emptyDetail.Text = editor.EmptyDetail ?? string.Empty;
        _emptyGlyph.Glyph = editor.EmptyGlyph ?? string.Empty;
        _emptyGlyph.Visibility = editor.EmptyGlyph == null
            ? Visibility.Collapsed
            : Visibility.Visible;
        _emptyAction.Content = editor.EmptyActionTitle ?? string.Empty;
        _emptyAction.Visibility = editor.EmptyActionTitle == null
            ? Visibility.Collapsed
            : Visibility.Visible;
        _fields.Visibility = editor.ShowsFields ? Visibility.Visible : Visibility.Collapsed;
        _creatorActions.Visibility = editor.IsCreating
            ? Visibility.Visible
            : Visibility.Collapsed;
        _relationships.Root.Visibility = Visibility.Visible;
        // Computed before branching so it falls back to false whenever no creator is present.
        _creatorOffersBlockerEditor = editor.Creator?.OffersBlockerEditor == true;
        if (editor.Creator is { } creator)
        {
            UpdateCreator(creator);
            return;
        }
        if (editor.Fields is not { } fields)
        {
            _itemId = null;
            _creating = false;
            // Clearing text under _syncing keeps OnTextChanged from reporting it; finally restores
            // the flag even if a setter throws.
            _syncing = true;
            try
            {
                SetText(_title, string.Empty);
                SetText(_summary, string.Empty);
            }
            finally
            {
                _syncing = false;
            }
            return;
        }

        // SyncLanes runs inside the guard because setting SelectedIndex raises SelectionChanged,
        // which would otherwise send a MoveRequested for a lane that was only being displayed.
        _syncing = true;
        try
        {
            _itemId = fields.ItemId;
            _creating = false;
            SetText(_title, fields.Title);
            SetText(_summary, fields.Summary);
            SyncLanes(fields.Lanes, fields.Lane);
        }
        finally
        {
            _syncing = false;
        }

        _lanePanel.Visibility = fields.OffersLanePicker ? Visibility.Visible : Visibility.Collapsed;
        // Moving and editing are gated separately: the picker follows MovesTask and both text
        // boxes become read-only unless TakesEdits.
        _lane.IsEnabled = gates.MovesTask;
        SyncSignals(fields);
        _explanation.Visibility = fields.ShowsExplanation ? Visibility.Visible : Visibility.Collapsed;
        _explanation.Text = fields.Explanation;
        _title.IsReadOnly = !gates.TakesEdits;
        _summary.IsReadOnly = !gates.TakesEdits;
        _relationships.Update(
            fields.ItemId,
            fields.Relationships,
            gates.AcceptsGesture,
            gates.TakesEdits,
            fields.UnsavedNote);
        _footer.Text = Footer(fields, isSaving);
    }

    /// <summary>
    /// taking is true only on the first update after entering creator mode, so the title gets focus
    /// once and later updates made while the user types do not move focus. The form is always
    /// editable, and relationships get an empty item id and a fixed unsaved note.
    /// </summary>
    private void UpdateCreator(TaskCreatorFields creator)
    {
        var taking = !_creating;
        _syncing = true;
        try
        {
            _itemId = null;
            _creating = true;
            SetText(_title, creator.Title);
            SetText(_summary, creator.Summary);
            SyncLanes(creator.Lanes, creator.Lane);
        }
        finally
        {
            _syncing = false;
        }
        _lanePanel.Visibility = creator.OffersLanePicker ? Visibility.Visible : Visibility.Collapsed;
        _lane.IsEnabled = true;
        _signals.Visibility = Visibility.Collapsed;
        _explanation.Visibility = Visibility.Collapsed;
        _title.IsReadOnly = false;
        _summary.IsReadOnly = false;
        _relationships.Update(
            string.Empty,
            creator.Relationships,
            isAvailable: true,
            isEditable: true,
            unsavedNote: "Not saved yet. Changes autosave as you type.");
        _footer.Text = creator.FooterText;
        _creatorCancel.Content = creator.CancelTitle;
        _creatorSubmit.Content = creator.SubmitTitle;
        _creatorSubmit.IsEnabled = creator.CanSubmit;
        _creatorCancel.IsEnabled = true;
        if (taking)
        {
            _title.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// While saving, "Saving…" replaces the task's footer note.
    /// </summary>
    private static string Footer(TaskEditorFields fields, bool isSaving)
    {
        if (isSaving)
        {
            return "Saving…";
        }
        return fields.FooterNote;
    }

    /// <summary>
    /// Items are rebuilt only when the list differs element by element, and each item's Tag holds
    /// its WorkLane for OnLaneChanged. The first lane equal to selected is then chosen: lanes [A,
    /// B, C] with B selects index 1; a lane not in the list gives -1, which clears the selection.
    /// </summary>
    private void SyncLanes(IReadOnlyList<TaskEditorLane> lanes, WorkLane selected)
    {
        if (!_lanes.SequenceEqual(lanes))
        {
            _lanes = lanes;
            _lane.Items.Clear();
            foreach (var lane in _lanes)
            {
                _lane.Items.Add(new ComboBoxItem { Content = lane.Title, Tag = lane.Lane });
            }
        }
        var index = -1;
        for (var i = 0; i < _lanes.Count; i++)
        {
            if (_lanes[i].Lane == selected)
            {
                index = i;
                break;
            }
        }
        _lane.SelectedIndex = index;
    }

    /// <summary>
    /// All signal chips are rebuilt on every Update, even when the row is hidden. Each chip has an
    /// optional glyph coloured by its tone, then the label, and the label also serves as the chip's
    /// automation name.
    /// </summary>
    private void SyncSignals(TaskEditorFields fields)
    {
        _signals.Visibility = fields.ShowsSignals ? Visibility.Visible : Visibility.Collapsed;
        _signals.Children.Clear();
        foreach (var signal in fields.Signals)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            if (signal.ShowsGlyph)
            {
                panel.Children.Add(new TextBlock
                {
                    FontFamily = new FontFamily("Segoe Fluent Icons"),
                    Text = signal.Glyph,
                    FontSize = 13,
                    Foreground = Palette.Brush(SignalTonePalette.Foreground(signal.Tone)),
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = signal.Label,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkSoft"),
            });
            AutomationProperties.SetName(panel, signal.Label);
            _signals.Children.Add(panel);
        }
    }

    /// <summary>
    /// Assigning only when the text differs means an update that echoes the user's own typing back
    /// does not reassign the box.
    /// </summary>
    private static void SetText(TextBox box, string text)
    {
        if (box.Text != text)
        {
            box.Text = text;
        }
    }

    /// <summary>
    /// Both boxes share this handler, so an edit to either reports the current title and summary
    /// together. It does nothing while syncing, or when neither creating nor editing a task.
    /// </summary>
    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }
        if (_creating)
        {
            CreatorTextEdited?.Invoke(_title.Text, _summary.Text);
            return;
        }
        if (_itemId == null)
        {
            return;
        }
        TextEdited?.Invoke(_title.Text, _summary.Text);
    }

    private void OnLaneChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (index -1) leaves SelectedItem null, and items without a WorkLane
        // tag are ignored, so neither raises an event.
        if (_syncing || _lane.SelectedItem is not ComboBoxItem { Tag: WorkLane lane })
        {
            return;
        }
        if (_creating)
        {
            CreatorLaneChosen?.Invoke(lane);
        }
        else if (_itemId is { } itemId)
        {
            MoveRequested?.Invoke(itemId, lane);
        }
    }

    /// <summary>
    /// Single-line boxes do not wrap or accept Enter; multiline ones do both.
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
    /// Internal entry point so other views can build the same captioned layout.
    /// </summary>
    internal static StackPanel Caption(string label, FrameworkElement control) =>
        Labelled(label, control);

    private static StackPanel Labelled(string label, FrameworkElement control)
    {
        var caption = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        // The caption is kept out of the automation tree because the wrapped control already
        // carries the same name.
        AutomationProperties.SetAccessibilityView(caption, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return new StackPanel { Spacing = 5, Children = { caption, control } };
    }
}
