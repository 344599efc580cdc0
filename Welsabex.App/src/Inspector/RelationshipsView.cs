/*
 * Builds and refreshes the editor's relationship panel, which covers assumptions, the blocker, the
 * people waiting and the linked tasks. The owner calls Update with a TaskEditorRelationships
 * snapshot. Update sets each section's visibility, runs SyncAssumptions, SyncBlocker and
 * SyncPeople under the _syncing flag, and then runs SyncLinks. Text, selection and toggle changes
 * made during that sync raise WinUI events, but the handlers that test _syncing return early, so
 * only user input becomes one of this view's events. Blocker acts go to the Creator* events when
 * the snapshot is for a new task. The view only raises events and writes no record itself.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Inspector;

/// <summary>
/// The relationship fields of the editor: the blocker, the people waiting, and the tasks it is
/// linked to.
/// </summary>
/// <remarks>
/// Every field has to behave the same way whether it is editing an existing task or authoring a
/// new one, and it cannot be copied between the two. A creator that saves on each keystroke would
/// record the wrong moment the instant a title existed. So each field reports its meaning and the
/// owner decides what the act means.
///
/// Most text inputs are controlled. Every keystroke round-trips through the shared service, so
/// writing their committed text back keeps the caret: the service stores the text it was handed
/// and never normalises it on the way in. The who field cannot be that kind of input, because
/// assigning a person replaces the text with the chosen name while the caret sits in the middle
/// of it.
/// </remarks>
internal sealed class RelationshipsView
{
    /// <summary>
    /// The outermost panel. Its children stay in a fixed order: the awaiting notice, assumptions,
    /// blocker, people and links.
    /// </summary>
    internal StackPanel Root { get; }

    /// <summary>
    /// These are raised for an existing task. The blocker handlers raise either these or the
    /// Creator* events below, depending on _creating. The assumption, people and rewrite events
    /// have no creator counterpart.
    /// </summary>
    internal event Action<BlockerKind>? KindChosen;
    internal event Action<string>? WhoTyped;
    internal event Action<PersonPresentation>? WhoChosen;
    internal event Action<string>? WhatTyped;
    internal event Action? ClearRequested;
    internal event Action<string>? PersonToggled;
    internal event Action? AssumptionAdded;
    internal event Action<int>? AssumptionRemoved;
    internal event Action<int, string>? AssumptionTyped;
    internal event Action<int, string>? AssumptionWhoTyped;
    internal event Action<int, PersonPresentation>? AssumptionWhoChosen;
    internal event Action? Rewrote;

    /// <summary>
    /// Counterparts of the blocker events, raised instead when the last Update was for a new task.
    /// </summary>
    internal event Action<BlockerKind>? CreatorKindChosen;
    internal event Action? CreatorBlockerCleared;
    internal event Action<string>? CreatorWhoTyped;
    internal event Action<PersonPresentation>? CreatorWhoChosen;
    internal event Action<string>? CreatorWhatTyped;

    private readonly TextBlock _awaiting;
    private readonly StackPanel _blockerSection;
    private readonly ComboBox _kind;
    private readonly StackPanel _whoPanel;
    private readonly AutoSuggestBox _who;
    private readonly StackPanel _whatPanel;
    private readonly TextBox _what;
    private readonly StackPanel _customNotice;
    private readonly TextBlock _customReason;
    private readonly ToggleButton _rewrite;
    private readonly TextBlock _blockerFooter;
    private readonly StackPanel _assumptionsSection;
    private readonly StackPanel _recordedAssumptions;
    private readonly StackPanel _assumptionAuthoring;
    private readonly StackPanel _assumptionRows;
    private readonly Button _addAssumption;
    /// <summary>
    /// Holds one entry per draft row, in the same order as the children of _assumptionRows. The
    /// sync loop pairs each entry with the snapshot's drafts by index.
    /// </summary>
    private readonly List<AssumptionRowControls> _assumptionControls = [];
    private readonly StackPanel _peopleSection;
    private readonly StackPanel _people;
    private readonly TextBlock _noPeople;
    private readonly TextBlock _noCandidates;
    private readonly StackPanel _linksSection;

    /// <summary>
    /// True while Update writes into the controls. The handlers that test it return early, so
    /// programmatic writes are not reported as user edits.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Null until the first Update, and the blocker and people handlers ignore input while it is
    /// null. A change in its value marks a switch to another task.
    /// </summary>
    private string? _itemId;
    private bool _creating;

    /// <summary>
    /// The kind options the combo was last built from. Each snapshot is compared against it so the
    /// items are rebuilt only when the options change.
    /// </summary>
    private IReadOnlyList<BlockerKindChoice> _kinds = [];
    /// <summary>
    /// The candidates the people toggles were built from. SyncPeople assigns it and SyncBlocker,
    /// which runs first, compares against it. As a result the who box's suggestions are replaced
    /// only when the candidates changed since the previous Update.
    /// </summary>
    private IReadOnlyList<PersonPresentation> _candidates = [];
    /// <summary>
    /// The last text a sync wrote into each field, used to tell the user's own edits from values
    /// the sync put there.
    /// </summary>
    private string _syncedWhat = string.Empty;
    private string _syncedWho = string.Empty;
    /// <summary>
    /// Combo index of the last synced kind, offset by one for the None row. A value of -1 means no
    /// option matched.
    /// </summary>
    private int _syncedKindIndex = -1;

    /// <summary>
    /// The rewrite toggle unlocks a blocker with custom wording. IsChecked is a nullable bool, so
    /// only an explicit true counts.
    /// </summary>
    private bool IsRewriting => _rewrite.IsChecked == true;

    internal RelationshipsView()
    {
        // Shown while detail is loading and collapsed otherwise by Update.
        _awaiting = Meta("Looking up what this task is waiting on…");

        _kind = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The None row is always at index 0, which matches NoBlockerIndex and the offset that
        // IndexOfKind adds.
        _kind.Items.Add(NoBlockerRow());
        AutomationProperties.SetName(_kind, "Blocker kind");
        _kind.SelectionChanged += OnKindChanged;

        _who = new AutoSuggestBox { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "A teammate, or anyone" };
        AutomationProperties.SetName(_who, "Who");
        // TextChanged reports typing and SuggestionChosen reports a picked person, and each path
        // raises a different event.
        _who.TextChanged += OnWhoChanged;
        _who.SuggestionChosen += OnWhoChosen;
        _whoPanel = InspectorView.Caption("Who", _who);

        _what = new TextBox { AcceptsReturn = false, TextWrapping = TextWrapping.NoWrap, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(_what, "What for");
        _what.TextChanged += OnWhatChanged;
        _whatPanel = InspectorView.Caption("What for", _what);

        _customReason = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInk") };

        _rewrite = new ToggleButton { Content = "Replace these words" };
        AutomationProperties.SetName(_rewrite, "Replace these words");
        // This only raises Rewrote. The next SyncBlocker reads the toggle's checked state to
        // decide whether the fields stay frozen.
        _rewrite.Click += (_, _) => Rewrote?.Invoke();

        // Collapsed until SyncBlocker finds a blocker whose reason is custom.
        _customNotice = new StackPanel { Visibility = Visibility.Collapsed, Spacing = 6 };
        _customNotice.Children.Add(Meta("This blocker's wording was not written with these fields. Editing them replaces it, and the change cannot be undone."));
        _customNotice.Children.Add(_customReason);
        _customNotice.Children.Add(_rewrite);

        _blockerFooter = Meta(string.Empty);

        // Subsection returns a collapsed panel, and Update shows it when the snapshot asks for the
        // blocker.
        _blockerSection = Subsection("Blocker", new StackPanel
        {
            Spacing = 10,
            Children =
            {
                _customNotice,
                InspectorView.Caption("Type", _kind),
                _whoPanel,
                _whatPanel,
                _blockerFooter,
            },
        });

        _recordedAssumptions = new StackPanel { Spacing = 8 };

        _assumptionRows = new StackPanel { Spacing = 10 };
        _addAssumption = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "\uE710",
                        FontFamily = new FontFamily("Segoe Fluent Icons"),
                        FontSize = 13.5,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = AddAssumptionTitle,
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        AutomationProperties.SetName(_addAssumption, AddAssumptionTitle);
        _addAssumption.Click += (_, _) => AssumptionAdded?.Invoke();

        // Collapsed until a snapshot offers assumption authoring.
        _assumptionAuthoring = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        _assumptionAuthoring.Children.Add(_assumptionRows);
        _assumptionAuthoring.Children.Add(_addAssumption);

        _assumptionsSection = Subsection("Assumptions", new StackPanel
        {
            Spacing = 10,
            Children = { _recordedAssumptions, _assumptionAuthoring },
        });

        _people = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _noPeople = Meta("Nobody is stalled by this task.");
        _noCandidates = Meta("This workspace has no people in it, so there is nobody to mark as waiting.");

        // Section only names the panel for screen readers. The inner StackPanel is therefore the
        // section itself, and its Visibility is what Update sets.
        _peopleSection = Section(
            new StackPanel
            {
                Spacing = 8,
                Visibility = Visibility.Collapsed,
                Children = { Heading("People waiting"), _people, _noPeople, _noCandidates },
            },
            name: "People waiting");

        // SyncLinks fills this and shows it only when at least one list has entries.
        _linksSection = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed };

        Root = new StackPanel
        {
            Spacing = 18,
            Children =
            {
                _awaiting,
                _assumptionsSection,
                _blockerSection,
                _peopleSection,
                _linksSection,
            },
        };
    }

    /// <summary>NoBlocker has no kind, so the combo cannot carry a typed node per entry.</summary>
    private static readonly object NoBlockerTag = new();

    /// <param name="takesEdits">Whether typing in a field writes the record: a discrete transition,
    /// or an unlocked field. Free text uses this, chips and pickers use the discrete flag.</param>
    internal void Update(string itemId, TaskEditorRelationships relationships, bool acceptsGesture, bool takesEdits, string unsavedNote)
    {
        ArgumentNullException.ThrowIfNull(relationships);

        if (!string.Equals(_itemId, itemId, StringComparison.Ordinal))
        {
            // Switching tasks unchecks the rewrite toggle, so a custom blocker on the new task
            // starts frozen. It also sets _syncedWho to the box's current text, which makes
            // SyncBlocker's equality check pass so the new task's who gets written.
            _rewrite.IsChecked = false;
            // A different task always takes its stored who text.
            _syncedWho = _who.Text;
        }

        _itemId = itemId;
        // The blocker handlers read this to choose between the plain and Creator* events.
        _creating = relationships.IsForNewTask;

        _awaiting.Visibility = relationships.IsAwaitingDetail ? Visibility.Visible : Visibility.Collapsed;
        _assumptionsSection.Visibility = relationships.ShowsAssumptions ? Visibility.Visible : Visibility.Collapsed;
        _blockerSection.Visibility = relationships.ShowsBlocker ? Visibility.Visible : Visibility.Collapsed;
        _peopleSection.Visibility = relationships.ShowsAffectedPeople ? Visibility.Visible : Visibility.Collapsed;

        // The relationship tasks load asynchronously, so they are only authoritative once the
        // result is in for this task.
        if (relationships.IsAwaitingDetail)
        {
            // The visibility flags above still apply. The fields keep whatever they last showed,
            // and the links stay hidden until the detail arrives.
            _linksSection.Visibility = Visibility.Collapsed;
            return;
        }

        // Set before any control is written. The finally block resets it even if a sync throws;
        // otherwise every later edit would be ignored.
        _syncing = true;
        try
        {
            // Discrete acts (kind, people, adding and removing assumptions) need both flags, while
            // free text needs only takesEdits. For example, acceptsGesture false with takesEdits
            // true leaves the who and what boxes editable but disables the kind combo.
            bool discrete = acceptsGesture && takesEdits;

            SyncAssumptions(relationships, discrete);
            // This must run before SyncPeople, because SyncPeople updates _candidates and
            // SyncBlocker compares against the previous value to decide whether to refresh the who
            // suggestions.
            SyncBlocker(relationships, discrete, takesEdits, unsavedNote);
            SyncPeople(relationships, discrete);
        }
        finally
        {
            _syncing = false;
        }

        // Links raise no events, so they are rebuilt outside the _syncing guard.
        SyncLinks(relationships);
    }

    private void SyncAssumptions(TaskEditorRelationships relationships, bool discrete)
    {
        // Recorded and prose-only lines, in recorded order, so history keeps its shape and a run
        // of assumptions with no leader still reads as a run.
        _recordedAssumptions.Children.Clear();
        foreach (AssumptionPresentation assumption in relationships.Assumptions)
        {
            _recordedAssumptions.Children.Add(RecordedAssumption(assumption));
        }

        _recordedAssumptions.Visibility = relationships.Assumptions.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        _assumptionAuthoring.Visibility = relationships.OffersAssumptionAuthoring
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Rebuilding first ensures _assumptionControls has exactly one entry per draft, so
        // indexing AssumptionDrafts by the control index below stays in range.
        RebuildAssumptionRowsIfNeeded(relationships.AssumptionDrafts);

        for (int index = 0; index < _assumptionControls.Count; index++)
        {
            AssumptionRowControls controls = _assumptionControls[index];
            AssumptionDraftRow draft = relationships.AssumptionDrafts[index];
            // SetText skips equal text, so a row being typed in keeps its caret.
            SetText(controls.Title, draft.Title);
            SetText(controls.Who, draft.Who);

            // Each row remembers its own candidate list, so ItemsSource is reassigned only when
            // the people change. If there are no candidates on the first sync, the two empty lists
            // compare equal and no source is set.
            if (!controls.Candidates.SequenceEqual(relationships.PersonCandidates))
            {
                controls.Candidates = relationships.PersonCandidates;
                controls.Who.ItemsSource = relationships.PersonCandidates;
                controls.Who.DisplayMemberPath = nameof(PersonPresentation.Name);
                controls.Who.TextMemberPath = nameof(PersonPresentation.Name);
            }

            controls.Who.IsEnabled = relationships.HasPeople;

            // Title text stays editable whatever the flags. Removing a row is a discrete act and
            // follows the discrete flag.
            controls.Title.IsEnabled = true;
            controls.Remove.IsEnabled = discrete;
        }

        _addAssumption.IsEnabled = discrete;
    }

    /// <summary>
    /// Existing row controls, and with them focus and caret, are kept when the drafts have the same
    /// count and the same ids in the same positions. Any difference, such as a removed middle row
    /// or a reordering, discards every row and builds fresh ones from the drafts.
    /// </summary>
    private void RebuildAssumptionRowsIfNeeded(IReadOnlyList<AssumptionDraftRow> rows)
    {
        if (_assumptionControls.Count == rows.Count &&
            !_assumptionControls.Where((controls, index) => controls.RowId != rows[index].Id).Any())
        {
            return;
        }

        _assumptionControls.Clear();
        _assumptionRows.Children.Clear();
        foreach (AssumptionDraftRow row in rows)
        {
            AssumptionRowControls controls = BuildAssumptionRow(row.Id);
            _assumptionControls.Add(controls);
            _assumptionRows.Children.Add(controls.Root);
        }
    }

    /// <summary>
    /// Builds one draft row, with the title box and leader picker on the left and the remove button
    /// on the right. Each handler captures rowId rather than a position, so events still name the
    /// right draft after other rows are removed.
    /// </summary>
    private AssumptionRowControls BuildAssumptionRow(int rowId)
    {
        TextBox title = new()
        {
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = AssumptionPrompt,
        };
        AutomationProperties.SetName(title, AssumptionCaption);

        AutoSuggestBox who = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "A teammate",
        };
        AutomationProperties.SetName(who, LeaderCaption);

        Button remove = new()
        {
            Content = new TextBlock
            {
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 13.5,
                Text = "\uE738",
            },
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(remove, RemoveAssumptionTitle);
        ToolTipService.SetToolTip(remove, RemoveAssumptionTitle);

        title.TextChanged += (_, _) =>
        {
            // Title edits are reported for any change outside a sync, not only for typed input.
            if (_syncing) return;
            AssumptionTyped?.Invoke(rowId, title.Text);
        };
        who.TextChanged += (_, args) =>
        {
            // Only typed text is reported here. A picked leader arrives through SuggestionChosen
            // instead.
            if (_syncing || args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            AssumptionWhoTyped?.Invoke(rowId, who.Text);
        };
        who.SuggestionChosen += (_, args) =>
        {
            if (args.SelectedItem is PersonPresentation person) AssumptionWhoChosen?.Invoke(rowId, person);
        };
        remove.Click += (_, _) => AssumptionRemoved?.Invoke(rowId);

        // The star column gives the fields the remaining width, and the auto column sizes to the
        // button.
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnSpacing = 10;
        StackPanel fields = new()
        {
            Spacing = 8,
            Children =
            {
                InspectorView.Caption(AssumptionCaption, title),
                InspectorView.Caption(LeaderCaption, who),
            },
        };
        Grid.SetColumn(fields, 0);
        Grid.SetColumn(remove, 1);
        row.Children.Add(fields);
        row.Children.Add(remove);

        return new AssumptionRowControls(rowId, row, title, who, remove);
    }

    /// <summary>
    /// Controls for one draft row, keyed by the draft's id. Candidates is the only mutable part and
    /// stays empty until a sync assigns it.
    /// </summary>
    private sealed record AssumptionRowControls(
        int RowId,
        Grid Root,
        TextBox Title,
        AutoSuggestBox Who,
        Button Remove)
    {
        public IReadOnlyList<PersonPresentation> Candidates { get; set; } = [];
    }

    private const string AddAssumptionTitle = "Add assumption";
    private const string AssumptionCaption = "Assumption";
    private const string AssumptionPrompt = "What are we assuming?";
    private const string LeaderCaption = "Leader";
    private const string RemoveAssumptionTitle = "Remove assumption";

    /// <summary>
    /// Builds a read-only card for a recorded assumption. The meta line is the state alone, or the
    /// state and leader joined by a middle dot when a leader name is present; for example, state S
    /// and leader L give "S · L".
    /// </summary>
    private static Border RecordedAssumption(AssumptionPresentation assumption)
    {
        StackPanel text = new()
        {
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    Text = assumption.Title,
                    FontSize = 13.5,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Palette.Brush("WelsabexInk"),
                },
                Meta(string.IsNullOrEmpty(assumption.LeaderName)
                    ? assumption.State
                    : $"{assumption.State} · {assumption.LeaderName}"),
            },
        };

        return new Border
        {
            Child = text,
            Padding = new Thickness(10),
            Background = Chrome.Wash("WelsabexInset", 0.5),
            CornerRadius = new CornerRadius(12),
        };
    }

    private const string NoBlockerTitle = "None";
    private const int NoBlockerIndex = 0;

    private void SyncBlocker(TaskEditorRelationships relationships, bool discrete, bool takesEdits, string unsavedNote)
    {
        BlockerPresentation? blocker = relationships.Blocker;
        bool custom = blocker is { ReasonIsCustom: true };
        // Frozen means a blocker with custom wording that the user has not chosen to replace. It
        // disables all three inputs while the notice shows the wording.
        bool frozen = custom && !IsRewriting;

        _customNotice.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        _customReason.Text = blocker?.Reason ?? string.Empty;

        // The options are rebuilt only when they change. Clearing the items also removes the None
        // row, so it is added back first to keep it at index 0.
        if (!_kinds.SequenceEqual(relationships.BlockerKindOptions))
        {
            _kinds = relationships.BlockerKindOptions;
            _kind.Items.Clear();
            _kind.Items.Add(NoBlockerRow());
            foreach (BlockerKindChoice choice in _kinds)
            {
                _kind.Items.Add(new ComboBoxItem { Content = choice.Title, Tag = choice.Kind });
            }
        }

        // No blocker selects None. A kind missing from the options gives -1, which leaves the
        // combo with no selection. The stored index lets OnKindChanged stay silent for a selection
        // that matches what the sync set.
        _syncedKindIndex = blocker is null ? NoBlockerIndex : IndexOfKind(blocker.Kind);
        _kind.SelectedIndex = _syncedKindIndex;
        // The who text is written back only while the box still holds what the last sync wrote,
        // so a person resolved from partial input never replaces what is being typed.
        string who = blocker?.Who ?? string.Empty;
        // With no blocker the box is always cleared. For example, suppose the last sync wrote
        // "te", the user has typed "tea", and the snapshot resolves it to "team lead". The box
        // holds "tea", not "te", so it is left alone.
        if (blocker is null || string.Equals(_who.Text, _syncedWho, StringComparison.Ordinal))
        {
            SetText(_who, who);
        }

        // This is updated even when the box was left alone, so the next sync compares against the
        // latest stored value; in the example it becomes "team lead".
        _syncedWho = who;
        _syncedWhat = blocker?.What ?? string.Empty;
        SetText(_what, _syncedWhat);

        // Compared against the candidates of the previous Update, because SyncPeople assigns
        // _candidates afterwards.
        if (!_candidates.SequenceEqual(relationships.PersonCandidates))
        {
            _who.ItemsSource = relationships.PersonCandidates;
            _who.DisplayMemberPath = nameof(PersonPresentation.Name);
            _who.TextMemberPath = nameof(PersonPresentation.Name);
        }

        _who.PlaceholderText = relationships.HasPeople ? "A teammate, or anyone" : "Who you are waiting on";

        // The what field appears only for blockers that ask for it, while the who field appears
        // for any blocker.
        _whatPanel.Visibility = blocker is { ShowsWhat: true } ? Visibility.Visible : Visibility.Collapsed;
        _whoPanel.Visibility = blocker is null ? Visibility.Collapsed : Visibility.Visible;

        // The kind combo needs the discrete flag and the free-text boxes need only takesEdits. A
        // frozen custom blocker disables all three.
        _kind.IsEnabled = discrete && !frozen;
        _who.IsEnabled = takesEdits && !frozen;
        _what.IsEnabled = takesEdits && !frozen;

        string footer = BlockerFooter(blocker, unsavedNote);
        _blockerFooter.Text = footer;
        // An empty footer collapses the line, which also covers a blocker whose Reason is empty.
        _blockerFooter.Visibility = footer.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The one situation where what the inspector shows is not yet what the file says.</summary>
    private static string BlockerFooter(BlockerPresentation? blocker, string unsavedNote)
    {
        if (blocker is null)
        {
            return string.Empty;
        }

        // The order matters. An unsaved blocker shows the owner's note even when its reason is
        // custom, and a custom reason is already shown in the notice, so the footer only explains
        // that case.
        if (blocker.IsUnsaved)
        {
            return unsavedNote;
        }

        if (blocker.ReasonIsCustom)
        {
            return "Showing the wording as it was written.";
        }

        return blocker.Reason;
    }

    private void SyncPeople(TaskEditorRelationships relationships, bool discrete)
    {
        // An ordinal set of affected ids, checked against each toggle's Tag.
        HashSet<string> affected = relationships.AffectedPeople.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);

        // Replaced rather than patched: this row is short and follows the workspace, and a
        // person disappears only when their file does.
        if (!_candidates.SequenceEqual(relationships.PersonCandidates))
        {
            _candidates = relationships.PersonCandidates;
            _people.Children.Clear();
            foreach (PersonPresentation person in _candidates)
            {
                ToggleButton toggle = new()
                {
                    Content = person.Name,
                    Tag = person.Id,
                };
                AutomationProperties.SetName(toggle, person.Name);
                toggle.Click += OnPersonToggled;
                _people.Children.Add(toggle);
            }
        }

        // The checked state comes from the snapshot on every sync, which overrides the local flip
        // a click makes. A toggle whose Tag is not a string stays unchecked.
        foreach (ToggleButton toggle in _people.Children.OfType<ToggleButton>())
        {
            string? id = toggle.Tag as string;
            toggle.IsChecked = id is not null && affected.Contains(id);
            toggle.IsEnabled = discrete;
        }

        // When people exist, the toggles show, plus the nobody notice if none are affected. With
        // no people, only the no-candidates notice shows.
        _noPeople.Visibility = relationships.HasPeople && affected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _noCandidates.Visibility = relationships.HasPeople ? Visibility.Collapsed : Visibility.Visible;
        _people.Visibility = relationships.HasPeople ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SyncLinks(TaskEditorRelationships relationships)
    {
        // Rebuilt from scratch each time. Empty lists add nothing, so the section hides when every
        // list is empty.
        _linksSection.Children.Clear();

        AddLinkList("Waiting on these tasks", relationships.Dependencies);
        AddLinkList("These tasks are waiting on it", relationships.Downstream);
        if (relationships.Unblocks is not null)
        {
            // The single task this one was created to unblock is wrapped in a one-item list so it
            // uses the same layout.
            AddLinkList("Created to unblock", [relationships.Unblocks]);
        }

        AddLinkList("Created to unblock this", relationships.UnblockedBy);

        _linksSection.Visibility = _linksSection.Children.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void AddLinkList(string heading, IReadOnlyList<RelatedTaskPresentation> tasks)
    {
        if (tasks.Count == 0)
        {
            return;
        }

        StackPanel cards = new() { Spacing = 10 };
        // Unresolved tasks get no card, but the full list, unresolved entries included, is passed
        // to PrivateNote below.
        foreach (RelatedTaskPresentation task in tasks.Where(task => !task.IsUnresolved))
        {
            cards.Children.Add(LinkedTaskCard(task));
        }

        // Private notes reach the tasks that may read them and nobody else; the absence is
        // worth saying once rather than per row.
        string? privateNote = RelatedTaskPresentation.PrivateNote(tasks);
        if (privateNote is not null)
        {
            cards.Children.Add(PrivateLine(privateNote));
        }

        // One group per relationship, so "waiting on" and "waiting for" read as the two different
        // questions they are and a screen reader announces each list by name.
        StackPanel group = new() { Spacing = 6, Children = { Heading(heading), cards } };
        _linksSection.Children.Add(Section(group, name: heading));
    }

    /// <summary>A linked task's title and summary, nothing less: that is what a reader needs to
    /// judge the link without opening it.</summary>
    private static Border LinkedTaskCard(RelatedTaskPresentation task)
    {
        // The title is clipped at three lines and the summary at five, each with an ellipsis. A
        // null summary leaves only the title.
        StackPanel content = new() { Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = task.Title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexInk"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (task.Summary is { } summary)
        {
            content.Children.Add(new TextBlock
            {
                Text = summary,
                FontSize = 13.5,
                Foreground = Palette.Brush("WelsabexInkSoft"),
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        return new Border
        {
            Child = content,
            Padding = new Thickness(12),
            Background = Chrome.Wash("WelsabexInset", 0.72),
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    /// <summary>
    /// An icon and wrapped text in the meta colour, with the icon pinned to the top so it lines up
    /// with the first line of text.
    /// </summary>
    private static StackPanel PrivateLine(string text) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new FontIcon
            {
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                Glyph = "\uE72E",
                FontSize = 13,
                Foreground = Palette.Brush("WelsabexInkMeta"),
                VerticalAlignment = VerticalAlignment.Top,
            },
            new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = Palette.Brush("WelsabexInkMeta"),
                TextWrapping = TextWrapping.Wrap,
            },
        },
    };

    /// <summary>
    /// Maps a kind to its combo index. Options [A, B] with kind B give 1 + 1 = 2, because index 0
    /// is the None row. A kind not in the options gives -1.
    /// </summary>
    private int IndexOfKind(BlockerKind kind)
    {
        for (int i = 0; i < _kinds.Count; i++)
        {
            if (_kinds[i].Kind == kind)
            {
                return i + 1;
            }
        }

        return -1;
    }

    private void OnKindChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores sync writes, input before the first Update, and a selection equal to the synced
        // one.
        if (_syncing || _itemId is null || _kind.SelectedIndex == _syncedKindIndex)
        {
            return;
        }

        if (_kind.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // The Tag tells the rows apart: real kinds carry a BlockerKind, and None carries the
        // NoBlockerTag sentinel, which is matched by reference.
        if (item.Tag is BlockerKind kind)
        {
            if (_creating) CreatorKindChosen?.Invoke(kind);
            else KindChosen?.Invoke(kind);
        }
        else if (ReferenceEquals(item.Tag, NoBlockerTag))
        {
            if (_creating) CreatorBlockerCleared?.Invoke();
            else ClearRequested?.Invoke();
        }
    }

    private static ComboBoxItem NoBlockerRow() => new() { Content = NoBlockerTitle, Tag = NoBlockerTag };

    private void OnWhoChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing writes the record. Choosing a person fills the box with their name, and
        // reporting that back would file the person a second time.
        if (_syncing || _itemId is null || args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return;
        }

        if (_creating) CreatorWhoTyped?.Invoke(sender.Text);
        else WhoTyped?.Invoke(sender.Text);
    }

    private void OnWhoChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        // A picked suggestion is a full person and is reported separately from typed text. Items
        // that are not people are ignored.
        if (_itemId is null || args.SelectedItem is not PersonPresentation person)
        {
            return;
        }

        if (_creating) CreatorWhoChosen?.Invoke(person);
        else WhoChosen?.Invoke(person);
    }

    private void OnWhatChanged(object sender, TextChangedEventArgs e)
    {
        // Text equal to what the sync wrote is not an edit, so it is not reported.
        if (_syncing || _itemId is null || string.Equals(_what.Text, _syncedWhat, StringComparison.Ordinal))
        {
            return;
        }

        if (_creating) CreatorWhatTyped?.Invoke(_what.Text);
        else WhatTyped?.Invoke(_what.Text);
    }

    private void OnPersonToggled(object sender, RoutedEventArgs e)
    {
        // The person id comes from the Tag set when the toggles were built.
        if (_syncing || _itemId is null || sender is not ToggleButton { Tag: string personId })
        {
            return;
        }

        PersonToggled?.Invoke(personId);
    }

    private static void SetText(TextBox box, string text)
    {
        // Assigns only when the text differs, so a round-trip of the user's own text leaves the
        // box and its caret untouched.
        if (!string.Equals(box.Text, text, StringComparison.Ordinal))
        {
            box.Text = text;
        }
    }

    private static void SetText(AutoSuggestBox box, string text)
    {
        // Same as the TextBox overload, but for the who pickers.
        if (!string.Equals(box.Text, text, StringComparison.Ordinal))
        {
            box.Text = text;
        }
    }

    private static TextBlock Heading(string text)
    {
        TextBlock heading = new()
        {
            Text = text,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        // Decorative: the enclosing section announces its name, so voicing the heading too would
        // read it twice.
        AutomationProperties.SetAccessibilityView(heading, AccessibilityView.Raw);
        return heading;
    }

    private static T Section<T>(T panel, string name) where T : FrameworkElement
    {
        // Sets the automation name and returns the element so it can be used inline in an
        // initializer.
        AutomationProperties.SetName(panel, name);
        return panel;
    }

    private static StackPanel Subsection(string title, UIElement content)
    {
        // A titled, bordered group named for screen readers. It starts collapsed and Update
        // decides its visibility.
        StackPanel panel = new() { Spacing = 10, Visibility = Visibility.Collapsed };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        });
        panel.Children.Add(new Border
        {
            Child = content,
            Padding = new Thickness(12),
            Background = Chrome.Wash("WelsabexInset", 0.72),
            BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.White) { Opacity = 0.3 },
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
        });
        AutomationProperties.SetName(panel, title);
        return panel;
    }

    /// <summary>
    /// Small wrapped text in the meta colour, used for notices, status lines and the footer.
    /// </summary>
    private static TextBlock Meta(string text) => new()
    {
        Text = text,
        FontSize = 12.5,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Palette.Brush("WelsabexInkMeta"),
    };
}
