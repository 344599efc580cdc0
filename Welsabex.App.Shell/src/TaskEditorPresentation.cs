/*
 * Builds what the inspector's task editor shows from a ShellState. TaskEditorPresentation.For
 * picks one of three shapes in order: the creator when a task is being created, the empty pane
 * when no selected card can be found on the inspected board, or the selected task's fields. Card
 * and LaneOf search a board's columns, looking at active and then blocked items, to find a card
 * and its lane. TaskEditorRelationships fills the relationships section either from the task's
 * read detail or from the creator's draft, and shows a local blocker draft over the read blocker.
 * InspectorGates gives the gesture permissions, and EditorCommands finds which item a command
 * edits.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>The inspector's task editor: the selected task's fields, the creator, or the empty pane.</summary>
public sealed partial record TaskEditorPresentation
{
    /// <summary>
    /// Required; each branch of For sets it, to "New task" for the creator and to "Task" otherwise.
    /// </summary>
    public required string Heading { get; init; }

    /// <summary>
    /// Filled from the card's provenance explanation when a task is shown; stays empty for the
    /// creator and the empty pane.
    /// </summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>The selected task's fields, when a task is shown.</summary>
    public TaskEditorFields? Fields { get; init; }

    /// <summary>The creator's fields, while a task is being created.</summary>
    public TaskCreatorFields? Creator { get; init; }

    /// <summary>
    /// The four Empty properties are set only by the empty-pane branch of For and stay null in the
    /// other two.
    /// </summary>
    public string? EmptyTitle { get; init; }

    public string? EmptyDetail { get; init; }

    public string? EmptyGlyph { get; init; }

    /// <summary>
    /// Null when the state does not accept gestures, so the empty pane offers no new-task action
    /// then.
    /// </summary>
    public string? EmptyActionTitle { get; init; }

    /// <summary>
    /// For never sets both Fields and Creator, so at most one of IsEditing and IsCreating is true.
    /// </summary>
    public bool IsEditing => Fields is not null;

    public bool IsCreating => Creator is not null;

    /// <summary>
    /// False only for the empty pane.
    /// </summary>
    public bool ShowsFields => IsEditing || IsCreating;

    /// <summary>The lanes a task can stand in, as the picker lists them.</summary>
    public static IReadOnlyList<TaskEditorLane> Lanes { get; } =
    [
        new(WorkLane.Backlog, "Backlog"),
        new(WorkLane.InProgress, "In progress"),
        new(WorkLane.Done, "Done"),
    ];

    /// <summary>What the inspector shows for the state: the creator, the selected task, or the empty pane.</summary>
    public static TaskEditorPresentation For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The creator wins over any selection: while a task is being created, the selected card is
        // not looked at.
        if (state.Creating is { } creating)
        {
            return new TaskEditorPresentation { Heading = "New task", Creator = TaskCreatorFields.For(creating, state) };
        }

        // The empty pane shows in three cases: nothing is selected, there is no inspected board,
        // or the selected id is on none of its lanes, for example after the card left the board.
        if (state.SelectedCardId is not { } id || state.Inspected is not { } board || Card(board.Columns, id) is not { } card)
        {
            return new TaskEditorPresentation
            {
                Heading = "Task",
                EmptyGlyph = "\uE8A5",
                EmptyTitle = "No task selected",
                EmptyDetail = "Choose a task on the board to see and edit it here.",
                EmptyActionTitle = state.AcceptsGesture ? "New task" : null,
            };
        }

        // A detail read for another item is dropped. TaskEditorRelationships.For then returns
        // Awaiting instead of another task's relationships.
        var detail = board.Detail is { } read && read.Id == card.Id ? read : null;
        // A sent draft stays shown until the board has moved off the text the edit began from.
        var draft = state.Draft is { } typed && typed.ItemId == card.Id
            && (state.DraftOwes || typed.Run.Base == new TaskEditorText(card.Title, card.Summary)) ? typed : null;
        // While the draft is shown, its typed text replaces the card's text; otherwise the card's
        // own title and summary appear.
        var title = draft?.Typed.Title ?? card.Title;
        var summary = draft?.Typed.Summary ?? card.Summary;
        // A card with no signals list gives an empty list, so ShowsSignals is false.
        var signals = (card.Signals ?? []).Select(CardSignalPresentation.For).ToList();
        // The footer reads "Not saved yet." only while a draft is shown and the state still owes
        // it. A draft shown because its base matches the card reads "Saved."
        return new TaskEditorPresentation
        {
            Heading = "Task",
            Detail = card.Provenance?.Explanation ?? string.Empty,
            Fields = new TaskEditorFields(card.Id, title, summary)
            {
                Lane = LaneOf(board.Columns, card.Id) ?? WorkLane.Backlog,
                Lanes = Lanes,
                OffersLanePicker = !state.SelectedTaskIsContext,
                Signals = signals,
                Explanation = card.Provenance?.Explanation ?? string.Empty,
                Relationships = TaskEditorRelationships.For(detail, card.Id, state),
                UnsavedNote = "Not saved yet. Changes autosave as you type.",
                FooterNote = draft is not null && state.DraftOwes ? "Not saved yet." : "Saved.",
            },
        };
    }
    /// <summary>The card with that id on the board's lanes, active or blocked.</summary>
    public static WorkItemCard? Card(IReadOnlyList<BoardColumn> columns, string itemId)
    {
        // Ids are compared ordinally, so case matters. Columns are searched in order, active items
        // before blocked ones, and the first match is returned.
        ArgumentNullException.ThrowIfNull(columns);
        return columns
            .SelectMany(column => column.ActiveItems.Concat(column.BlockedItems))
            .FirstOrDefault(card => string.Equals(card.Id, itemId, StringComparison.Ordinal));
    }

    /// <summary>The lane the card with that id stands in, or null when it is not on the board.</summary>
    public static WorkLane? LaneOf(IReadOnlyList<BoardColumn> columns, string itemId)
    {
        // Uses the same id match as Card, so this returns a lane exactly when Card finds the card.
        // The lane is the Id of the first column that holds the item.
        ArgumentNullException.ThrowIfNull(columns);
        return columns
            .Where(column => column.ActiveItems.Concat(column.BlockedItems).Any(card => string.Equals(card.Id, itemId, StringComparison.Ordinal)))
            .Select(column => (WorkLane?)column.Id)
            .FirstOrDefault();
    }
}

/// <summary>One lane of the inspector's lane picker.</summary>
public sealed record TaskEditorLane(WorkLane Lane, string Title);

/// <summary>The fields of the task the editor shows.</summary>
public sealed record TaskEditorFields(string ItemId, string Title, string Summary)
{
    /// <summary>
    /// Backlog when no lane is given, as for a new TaskEditorFields.
    /// </summary>
    public WorkLane Lane { get; init; } = WorkLane.Backlog;

    public IReadOnlyList<TaskEditorLane> Lanes { get; init; } = [];

    public bool OffersLanePicker { get; init; }

    public IReadOnlyList<CardSignalPresentation> Signals { get; init; } = [];

    public bool ShowsSignals => Signals.Count > 0;

    public string Explanation { get; init; } = string.Empty;

    /// <summary>
    /// An explanation made only of white space counts as none and is not shown.
    /// </summary>
    public bool ShowsExplanation => Explanation.Trim().Length > 0;

    /// <summary>
    /// Starts as Awaiting, so fields built without relationships show the detail as still being
    /// read.
    /// </summary>
    public TaskEditorRelationships Relationships { get; init; } = TaskEditorRelationships.Awaiting;

    /// <summary>What the blocker footer says while an edit is not saved yet.</summary>
    public string UnsavedNote { get; init; } = string.Empty;

    public string FooterNote { get; init; } = string.Empty;

    /// <summary>
    /// The record's default equality would compare the lists by reference. SequenceEqual compares
    /// their contents, so two presentations built from equal data compare equal.
    /// </summary>
    public bool Equals(TaskEditorFields? other) =>
        other is not null && ItemId == other.ItemId && Title == other.Title && Summary == other.Summary
        && Lane == other.Lane && Lanes.SequenceEqual(other.Lanes) && OffersLanePicker == other.OffersLanePicker
        && Signals.SequenceEqual(other.Signals) && Explanation == other.Explanation
        && Relationships == other.Relationships && UnsavedNote == other.UnsavedNote && FooterNote == other.FooterNote;

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal values always give equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ItemId, Title, Summary, Lane);
}

/// <summary>The creator's fields while a task is being created.</summary>
public sealed record TaskCreatorFields(
    string Title,
    string Summary,
    WorkLane Lane,
    IReadOnlyList<TaskEditorLane> Lanes,
    bool OffersLanePicker,
    bool IsSubmitted,
    bool CanSubmit,
    bool OffersBlockerEditor,
    TaskEditorRelationships Relationships,
    string FooterText)
{
    public const string Cancel = "Cancel";

    public const string Submit = "Create Task";

    public string CancelTitle => Cancel;

    public string SubmitTitle => Submit;

    /// <summary>
    /// A creator draft with an Unlanded value counts as submitted. Submitting is then off and its
    /// footer turns to "Creating…", unless a sprint status line was set.
    /// </summary>
    public static TaskCreatorFields For(TaskCreatorDraft creating, ShellState state)
    {
        ArgumentNullException.ThrowIfNull(creating);
        ArgumentNullException.ThrowIfNull(state);
        var submitted = creating.Unlanded is not null;
        // CanSubmit needs all three: not yet submitted, a title with text once trimmed, and a
        // state that accepts gestures.
        return new TaskCreatorFields(
            creating.Title,
            creating.Summary,
            creating.Lane,
            TaskEditorPresentation.Lanes,
            OffersLanePicker: true,
            IsSubmitted: submitted,
            CanSubmit: !submitted && creating.HasTitle && state.AcceptsGesture,
            OffersBlockerEditor: true,
            TaskEditorRelationships.ForCreator(creating, state),
            creating.SprintStatus?.Line ?? (submitted ? "Creating…" : "Not saved yet."));
    }
}

/// <summary>What the inspector's gestures may do now.</summary>
public sealed record InspectorGates(bool AcceptsGesture, bool TakesEdits, bool MovesTask)
{
    public static InspectorGates For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A task can be edited only when gestures are accepted, it is not a context task and it is
        // not owner-only. Moving follows the same rule, so TakesEdits and MovesTask always match.
        var editable = state.AcceptsGesture && !state.SelectedTaskIsContext && state.SelectedTaskOwnerOnly is null;
        return new InspectorGates(state.AcceptsGesture, editable, editable);
    }
}

/// <summary>The task's blocker, as the relationships section shows it.</summary>
public sealed record BlockerPresentation(
    BlockerKind Kind,
    string Who,
    string What,
    bool ShowsWhat,
    string Reason,
    bool ReasonIsCustom,
    bool IsUnsaved);

/// <summary>The relationships section: assumptions, the blocker, affected people and linked tasks.</summary>
public sealed record TaskEditorRelationships
{
    /// <summary>While the task's detail is still being read.</summary>
    public static TaskEditorRelationships Awaiting { get; } = new() { IsAwaitingDetail = true };

    public bool IsForNewTask { get; init; }

    public bool IsAwaitingDetail { get; init; }

    public IReadOnlyList<AssumptionPresentation> Assumptions { get; init; } = [];

    public IReadOnlyList<AssumptionDraftRow> AssumptionDrafts { get; init; } = [];

    public bool OffersAssumptionAuthoring { get; init; }

    public BlockerPresentation? Blocker { get; init; }

    public IReadOnlyList<BlockerKindChoice> BlockerKindOptions { get; init; } = [];

    public IReadOnlyList<PersonPresentation> PersonCandidates { get; init; } = [];

    public IReadOnlyList<PersonPresentation> AffectedPeople { get; init; } = [];

    public IReadOnlyList<RelatedTaskPresentation> Dependencies { get; init; } = [];

    public IReadOnlyList<RelatedTaskPresentation> Downstream { get; init; } = [];

    public RelatedTaskPresentation? Unblocks { get; init; }

    public IReadOnlyList<RelatedTaskPresentation> UnblockedBy { get; init; } = [];

    public bool HasPeople => PersonCandidates.Count > 0;

    public bool ShowsAssumptions => Assumptions.Count > 0 || OffersAssumptionAuthoring;

    public bool ShowsBlocker => Blocker is not null || BlockerKindOptions.Count > 0;

    public bool ShowsAffectedPeople => HasPeople || AffectedPeople.Count > 0;

    /// <summary>
    /// Compares list contents for the same reason as TaskEditorFields.Equals.
    /// </summary>
    public bool Equals(TaskEditorRelationships? other) =>
        other is not null && IsForNewTask == other.IsForNewTask && IsAwaitingDetail == other.IsAwaitingDetail
        && Assumptions.SequenceEqual(other.Assumptions) && AssumptionDrafts.SequenceEqual(other.AssumptionDrafts)
        && OffersAssumptionAuthoring == other.OffersAssumptionAuthoring && Blocker == other.Blocker
        && BlockerKindOptions.SequenceEqual(other.BlockerKindOptions) && PersonCandidates.SequenceEqual(other.PersonCandidates)
        && AffectedPeople.SequenceEqual(other.AffectedPeople) && Dependencies.SequenceEqual(other.Dependencies)
        && Downstream.SequenceEqual(other.Downstream) && Unblocks == other.Unblocks && UnblockedBy.SequenceEqual(other.UnblockedBy);

    /// <summary>
    /// Hashes the assumption count and not the list, which stays consistent with the content
    /// comparison in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(IsForNewTask, IsAwaitingDetail, Assumptions.Count, Blocker);

    /// <summary>The relationships of a task from its detail; awaiting while the detail is not read.</summary>
    public static TaskEditorRelationships For(TaskDetail? detail, string itemId, ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Returns the shared Awaiting instance, so every task whose detail is not read yet shows
        // the same value.
        if (detail is null)
        {
            return Awaiting;
        }

        // Built once and used twice: for the picker options and to find whether the blocker's kind
        // takes a "what".
        var kinds = detail.BlockerKindOptions.Select(BlockerKindChoice.From).ToList();
        // A blocker edited here and not read back yet shows as typed.
        var edited = state.BlockerDraft is { } own && own.ItemId == itemId && own.Fields != BlockerFields.Of(detail.Blocker) ? own.Fields : null;
        // A blocker draft is shown as unsaved with an empty reason. A read blocker shows its
        // person's display name, else its typed text, else nothing. When a blocker's kind is
        // missing from the options, the "what" field is shown.
        return new TaskEditorRelationships
        {
            Assumptions = [.. detail.Assumptions.Select(AssumptionPresentation.From)],
            AssumptionDrafts = state.TaskAssumptionDrafts is { } rows && rows.ItemId == itemId ? rows.Drafts : [],
            OffersAssumptionAuthoring = !state.SelectedTaskIsContext,
            Blocker = edited is not null
                ? new BlockerPresentation(
                    edited.Kind, edited.Who, edited.What,
                    kinds.FirstOrDefault(kind => kind.Kind == edited.Kind)?.TakesWhat ?? true,
                    string.Empty, ReasonIsCustom: false, IsUnsaved: true)
                : detail.Blocker is { } blocker
                ? new BlockerPresentation(
                    blocker.Kind,
                    blocker.Who?.Person?.DisplayName ?? blocker.Who?.Text?.Value ?? string.Empty,
                    blocker.What,
                    kinds.FirstOrDefault(kind => kind.Kind == blocker.Kind)?.TakesWhat ?? true,
                    blocker.Reason,
                    blocker.ReasonIsCustom,
                    IsUnsaved: false)
                : null,
            BlockerKindOptions = kinds,
            PersonCandidates = [.. detail.PersonCandidates.Select(PersonPresentation.From)],
            AffectedPeople = [.. detail.AffectedPeople.Select(PersonPresentation.From)],
            Dependencies = [.. detail.Dependencies.Select(RelatedTaskPresentation.From)],
            Downstream = [.. detail.Downstream.Select(RelatedTaskPresentation.From)],
            Unblocks = detail.Unblocks is { } unblocks ? RelatedTaskPresentation.From(unblocks) : null,
            UnblockedBy = [.. detail.UnblockedBy.Select(RelatedTaskPresentation.From)],
        };
    }

    /// <summary>The creator's relationships: its blocker and assumption drafts, with the people the board knows.</summary>
    public static TaskEditorRelationships ForCreator(TaskCreatorDraft creating, ShellState state)
    {
        ArgumentNullException.ThrowIfNull(creating);
        ArgumentNullException.ThrowIfNull(state);
        // This is whatever detail the inspected board holds, not one read for the new task. Only
        // its blocker kinds and person candidates are used.
        var known = state.Inspected?.Detail;
        // With no detail read the kind list is empty, so the blocker section shows only when the
        // creator already holds a blocker.
        var kinds = (known?.BlockerKindOptions ?? []).Select(BlockerKindChoice.From).ToList();
        // Assumption authoring stops once the creator is submitted, which is when Unlanded is set.
        return new TaskEditorRelationships
        {
            IsForNewTask = true,
            AssumptionDrafts = creating.Assumptions,
            OffersAssumptionAuthoring = creating.Unlanded is null,
            Blocker = creating.Blocker is { } blocker
                ? new BlockerPresentation(
                    blocker.Kind, blocker.Who, blocker.What,
                    kinds.FirstOrDefault(kind => kind.Kind == blocker.Kind)?.TakesWhat ?? true,
                    string.Empty, ReasonIsCustom: false, IsUnsaved: true)
                : null,
            BlockerKindOptions = kinds,
            PersonCandidates = [.. (known?.PersonCandidates ?? []).Select(PersonPresentation.From)],
        };
    }
}

/// <summary>The item a task editor command edits.</summary>
public static class EditorCommands
{
    /// <summary>The item the command is about, or null for a command that edits no one item.</summary>
    public static string? ItemOf(WorkspaceCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Returns the item of the first sub-command set, in this order, so an earlier one wins
        // when several are set. Returns null when none of these are set.
        return command.UpdateWorkItemText?.ItemId
            ?? command.UpdateBlockerFields?.ItemId
            ?? command.UpdateSuggestedRecovery?.ItemId
            ?? command.MoveItemToLane?.ItemId
            ?? command.ClaimWorkItem?.ItemId
            ?? command.ReleaseWorkItem?.ItemId
            ?? command.ClearBlocker?.ItemId
            ?? command.AssignAffectedPeople?.ItemId;
    }
}

/// <summary>How a task only its holder may change is worded.</summary>
public static class TaskOwnershipWording
{
    /// <summary>
    /// offersTake adds a line telling the person to take the task before working on it.
    /// </summary>
    public static string OwnerOnly(bool offersTake) =>
        offersTake
            ? "Only the person holding this task can change it. Take it to work on it yourself."
            : "Only the person holding this task can change it.";
}
