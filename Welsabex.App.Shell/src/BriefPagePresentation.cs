/*
 * Turns a brief window's page state into a ready-to-draw picture of plain strings and flags. From
 * is the only entry point: it builds the Sprints page, and the visited section's page when there
 * is one, only once a read (the last answer) exists. The private builders share a few rules. Owner
 * rights come from the read's CanWrite, and most buttons also need the window to be idle. An edit
 * in a held conflict may show the other side's value in place of what was typed, with conflict
 * rows from Conflict and the waiting label from TheirsWait. Nothing here changes the state; each
 * call computes the picture afresh from state and now.
 */
using System.Collections.Immutable;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// What the brief window draws from the brief page state — plain, typed strings. Every decision
/// — empty goal prompt, time bar, confirm wording, conflict labels — is made here, once, so any
/// adapter draws the same words.
/// </summary>
public sealed record BriefPagePresentation
{
    /// <summary>The window title.</summary>
    public string Title => "Brief";

    /// <summary>From the page state.</summary>
    public required BriefPage Page { get; init; }

    /// <summary>The first answer has not come, and nothing failed yet — draw a loading line, not a page.</summary>
    public required bool IsFirstLoad { get; init; }

    /// <summary>Set when the first answer failed (draw it above <see cref="Sprints"/>) — or <c>null</c>.</summary>
    public required string? LoadError { get; init; }

    /// <summary>The brief-level notice (draw it above <see cref="Sprints"/>) — or <c>null</c>.</summary>
    public required string? Notice { get; init; }

    /// <summary>The Sprints page, from the last answer — or <c>null</c> when there is none.</summary>
    public required SprintsPagePresentation? Sprints { get; init; }

    /// <summary>The visited section's page, from the last answer — or <c>null</c>.</summary>
    public required BriefSectionPagePresentation? Section { get; init; }

    /// <summary>
    /// The brief window, from what the page state holds. Open sprints go in sprint-number order;
    /// closed sprints go newest first.
    /// </summary>
    /// <param name="state">The brief window's state.</param>
    /// <param name="now">The instant — it sets which sprint is current and how far into each one.</param>
    /// <returns>The picture.</returns>
    public static BriefPagePresentation From(BriefPageState state, DateTimeOffset now)
    {
        // A null state throws here. Read stays null until the first answer arrives, and that null
        // alone decides IsFirstLoad and whether the Sprints and Section pages exist.
        ArgumentNullException.ThrowIfNull(state);
        var page = state.Page;
        var read = state.Read;
        // IsFirstLoad is true only while there is neither a read nor an error, so once LoadError
        // is set the window draws the error instead of a loading line. Section is built only on a
        // Section page with a read, so on the Sprints page it stays null even when a read exists.
        return new BriefPagePresentation
        {
            Page = page,
            IsFirstLoad = read is null && state.LoadError is null,
            LoadError = state.LoadError,
            Notice = state.Notice,
            Sprints = read is null ? null : SprintsPage(state, read, now),
            Section = read is not null && page is BriefPage.Section section
                ? SectionPage(state, read, section.Name)
                : null
        };
    }

    /// <summary>
    /// Builds the Sprints page from the last read. Open sprints sort by ascending number and closed
    /// ones by descending, so closed sprints 1, 2, 3 list as 3, 2, 1. Impact is null when its
    /// canonical text is empty. The new-sprint button is shown to an owner whenever sprints are on,
    /// but enabled only when idle. An empty goal reads as a prompt to the owner and "No goal yet"
    /// to anyone else. The new-sprint form gets presets and an existing sprint's form does not.
    /// </summary>
    private static SprintsPagePresentation SprintsPage(
        BriefPageState state, BriefRead read, DateTimeOffset now)
    {
        // owner gates every write control. idle also demands no open edit, no open confirm and no
        // write in flight, so the picture offers no second change while one is under way.
        bool owner = read.CanWrite;
        bool idle = state.Edit is null && state.Confirm is null && !state.IsWriting;
        // editedSprint is null unless the edit is of an existing sprint. It is matched to an open
        // row by id. If that sprint is no longer among the open sprints, the same form goes to
        // Orphan instead, so the typed edit still shows.
        var editedSprint = state.Edit as BriefEdit.Sprint;
        var page = new SprintsPagePresentation
        {
            IsOff = !read.WorksInSprints,
            Impact = BriefCanonical.Text(read.Sections.Impact.Text) is { Length: > 0 } impact ? impact : null,
            CanEditImpact = owner && idle,
            ShowsNewSprint = owner && read.WorksInSprints,
            CanStartNewSprint = owner && read.WorksInSprints && idle,
            NewSprint = state.Edit is BriefEdit.NewSprint creating
                ? SprintEdit(state, creating, creating.Goal, creating.Starts, creating.Ends, creating.Impact, presets: true)
                : null,
            Open =
            [
                .. read.SprintsOpen
                    .OrderBy(sprint => sprint.Number)
                    .Select(sprint => new OpenSprintPresentation
                    {
                        Id = sprint.Id,
                        Title = BriefWords.SprintTitle(sprint.Number),
                        Goal = sprint.Goal,
                        EmptyGoal = sprint.Goal is null ? (owner ? "What this sprint builds" : "No goal yet") : null,
                        Dates = BriefWords.Dates(sprint.Starts, sprint.Ends),
                        Bar = BriefWords.SprintBar(sprint.Number, sprint.Starts, sprint.Ends,
                            sprint.TimeZone, sprint.WorkWeek, now),
                        Reported = [.. Reported(sprint)],
                        CanEdit = owner && read.WorksInSprints && idle,
                        CanEnd = owner && read.WorksInSprints && idle,
                        EndTitle = BriefWords.EndButton(sprint.Number),
                        Editing = editedSprint?.SprintId == sprint.Id
                            ? SprintEdit(state, editedSprint, editedSprint.Goal, editedSprint.Starts,
                                editedSprint.Ends, editedSprint.Impact, presets: false)
                            : null,
                        Confirm = state.Confirm is BriefConfirm.End end && end.SprintId == sprint.Id
                            ? Confirm(end)
                            : null,
                        Notice = state.SprintNotices.GetValueOrDefault(sprint.Id)
                    })
            ],
            Closed =
            [
                .. read.SprintsClosed
                    .OrderByDescending(sprint => sprint.Number)
                    .Select(sprint => new ClosedSprintPresentation
                    {
                        Id = sprint.Id,
                        Title = BriefWords.SprintTitle(sprint.Number),
                        Goal = sprint.Goal,
                        Dates = BriefWords.Dates(sprint.Starts, sprint.Ends),
                        Reported = sprint.EndedBy is { } stamp
                            ? [new ReportedLine(BriefWords.EndedBy(stamp))]
                            : [],
                        IsExpanded = state.Expanded.Contains(sprint.Id),
                        CanReopen = owner && read.WorksInSprints && idle,
                        ReopenTitle = BriefWords.ReopenButton(sprint.Number),
                        Confirm = state.Confirm is BriefConfirm.Reopen reopen && reopen.SprintId == sprint.Id
                            ? Confirm(reopen)
                            : null
                    })
            ],
            Orphan = editedSprint is not null && read.Open(editedSprint.SprintId) is null
                ? SprintEdit(state, editedSprint, editedSprint.Goal, editedSprint.Starts,
                    editedSprint.Ends, editedSprint.Impact, presets: false)
                : null
        };
        return page;
    }

    /// <summary>
    /// Builds the visited section's page. Scopes lists the lasting scope, with a null id, first,
    /// then each open sprint in the read's own order, unsorted. SprintTitles maps every open and
    /// closed sprint id to its title; ToImmutableDictionary throws if an id appears twice.
    /// </summary>
    private static BriefSectionPagePresentation SectionPage(
        BriefPageState state, BriefRead read, BriefSectionName name)
    {
        // The edit counts only if it is a section edit of this same section. A sprint edit or an
        // edit of another section leaves edit null, and CanEdit is still false then, because it
        // checks state.Edit, not edit.
        var edit = state.Edit as BriefEdit.Section is { } section && section.Base.Name == name ? section : null;
        // key ties this section to conflict choices. Typed shows the other side's section only
        // when a held conflict picked theirs for this key; otherwise it shows what was typed, or
        // null with no edit.
        var key = BriefSectionNames.Key(name);
        return new BriefSectionPagePresentation
        {
            Name = name,
            Read = read.Sections.Section(name),
            Typed = edit is { Phase: BriefEditPhase.Conflict.Held held } && edit.UsesTheirs(key)
                ? held.On.Sections.Section(name)
                : edit?.Typed,
            Reason = edit?.Reason ?? string.Empty,
            CanEdit = read.CanWrite && state.Edit is null && state.Confirm is null && !state.IsWriting,
            Message = edit is null ? null : Message(edit.Phase),
            CanType = edit?.CanTypeIn(key) ?? false,
            CanTypeReason = edit?.CanType ?? false,
            Conflict = edit is null ? null
                : Conflict<BriefSection>(edit, key, BriefWords.SectionTitle(name),
                    on => on.Sections.Section(name)),
            TheirsWait = edit is null ? BriefTheirsWait.None : TheirsWait(state, edit),
            CanSubmit = (edit?.CanSubmit ?? false) && !state.IsWriting,
            IsSaving = edit?.Phase is BriefEditPhase.Saving,
            Scopes =
            [
                (null, BriefWords.Scope("lasting")),
                .. read.SprintsOpen.Select(sprint =>
                    ((Guid?) sprint.Id, BriefWords.SprintTitle(sprint.Number)))
            ],
            SprintTitles = read.SprintsOpen.Select(sprint => (sprint.Id, sprint.Number))
                .Concat(read.SprintsClosed.Select(sprint => (sprint.Id, sprint.Number)))
                .ToImmutableDictionary(pair => pair.Id,
                    pair => BriefWords.SprintTitle(pair.Number))
        };
    }

    /// <summary>
    /// Builds one sprint form, used both for a new sprint and for editing an existing one. The
    /// caller passes the values typed so far. For the new-sprint form the goal is typable whenever
    /// the form is and has no conflict row. For an existing sprint the goal follows the sprint key,
    /// like the impact follows the impact key.
    /// </summary>
    private static SprintEditPresentation SprintEdit(
        BriefPageState state, BriefEdit edit, string goal, DateOnly starts, DateOnly ends,
        string impact, bool presets)
    {
        // When a held conflict picked theirs for a key, the other side's value replaces the typed
        // one. A goal taken from theirs falls back to empty text when that sprint is not open in
        // their read. Impact has no sprint check, so it applies to new and existing sprint forms
        // alike.
        return new SprintEditPresentation
        {
            Goal = edit is BriefEdit.Sprint sprint && edit.Phase is BriefEditPhase.Conflict.Held held
                   && edit.UsesTheirs(BriefSectionKey.Sprint)
                ? held.On.Open(sprint.SprintId)?.Goal ?? string.Empty
                : goal,
            Starts = starts,
            Ends = ends,
            Impact = edit.Phase is BriefEditPhase.Conflict.Held sprintHeld
                     && edit.UsesTheirs(BriefSectionKey.Impact)
                ? sprintHeld.On.Sections.Impact.Text
                : impact,
            ShowsPresets = presets,
            Message = Message(edit.Phase),
            CanType = edit.CanType,
            CanTypeGoal = edit is BriefEdit.NewSprint ? edit.CanType : edit.CanTypeIn(BriefSectionKey.Sprint),
            CanTypeImpact = edit.CanTypeIn(BriefSectionKey.Impact),
            GoalConflict = edit is BriefEdit.Sprint newSprint
                ? Conflict<string>(edit, BriefSectionKey.Sprint, "Goal",
                    on => on.Open(newSprint.SprintId)?.Goal ?? string.Empty)
                : null,
            ImpactConflict = Conflict<string>(edit, BriefSectionKey.Impact,
                BriefWords.SectionTitle(BriefSectionName.Impact), on => on.Sections.Impact.Text),
            TheirsWait = TheirsWait(state, edit),
            CanSubmit = edit.CanSubmit,
            IsSaving = edit.Phase is BriefEditPhase.Saving
        };
    }

    /// <summary>
    /// Returns a row only while the edit holds a conflict that names this key, so forms outside a
    /// conflict, or conflicts on other keys, draw none. theirs reads the value from the other
    /// side's read kept in the conflict, and Choice is what was picked for this key.
    /// </summary>
    private static BriefConflictPresentation<T>? Conflict<T>(
        BriefEdit edit, BriefSectionKey section, string label, Func<BriefRead, T> theirs)
    {
        if (edit.Phase is not BriefEditPhase.Conflict.Held held || !held.Sections.Contains(section))
            return null;
        return new BriefConflictPresentation<T>
        {
            Section = section,
            Label = label,
            Theirs = theirs(held.On),
            Choice = held.ChoiceFor(section)
        };
    }

    /// <summary>
    /// Only a waiting conflict gets a wait label: Retrying while a load is running, Manual
    /// otherwise. Every other phase, held and cleared included, gives None.
    /// </summary>
    private static BriefTheirsWait TheirsWait(BriefPageState state, BriefEdit edit) => edit.Phase switch
    {
        BriefEditPhase.Conflict.Waiting => state.IsLoading ? BriefTheirsWait.Retrying : BriefTheirsWait.Manual,
        BriefEditPhase.Conflict.Cleared or BriefEditPhase.Conflict.Held => BriefTheirsWait.None,
        _ => BriefTheirsWait.None
    };

    /// <summary>
    /// A reopen confirm adds a new-end field that can be changed until sending starts or something
    /// has been sent. Every other confirm, the end confirm as passed from the open rows, gets the
    /// end wording and no new-end field.
    /// </summary>
    private static SprintConfirmPresentation Confirm(BriefConfirm confirm) => confirm switch
    {
        BriefConfirm.Reopen reopen => new SprintConfirmPresentation
        {
            Question = BriefWords.ReopenConfirm(reopen.Number),
            ConfirmTitle = BriefWords.ReopenConfirmButton(reopen.Number),
            ShowsNewEnd = true,
            CanChangeNewEnd = !reopen.IsSending && reopen.Sent is null,
            NewEnd = reopen.NewEnd,
            Message = reopen.Message,
            IsSending = reopen.IsSending
        },
        _ => new SprintConfirmPresentation
        {
            Question = BriefWords.EndConfirm(confirm.Number),
            ConfirmTitle = BriefWords.EndConfirmButton(confirm.Number),
            ShowsNewEnd = false,
            CanChangeNewEnd = false,
            NewEnd = null,
            Message = confirm.Message,
            IsSending = confirm.IsSending
        }
    };

    /// <summary>The row above the form, when it holds words.</summary>
    private static string? Message(BriefEditPhase phase) => phase switch
    {
        BriefEditPhase.Editing editing => editing.Message,
        BriefEditPhase.Conflict.Held held => held.Message,
        BriefEditPhase.Conflict.Waiting or BriefEditPhase.Conflict.Cleared => null,
        BriefEditPhase.Stopped stopped => stopped.Message,
        BriefEditPhase.Uncertain uncertain => uncertain.Message,
        _ => null
    };

    /// <summary>
    /// Yields up to two lines for an open sprint, started-by first and then dates-changed-by. Each
    /// is skipped when its stamp is null, so a sprint with neither stamp gets an empty list.
    /// </summary>
    private static IEnumerable<ReportedLine> Reported(OpenSprint sprint)
    {
        if (sprint.StartedBy is { } startedBy)
            yield return new ReportedLine(BriefWords.StartedBy(startedBy));
        if (sprint.DatesChangedBy is { } datesChangedBy)
            yield return new ReportedLine(BriefWords.DatesChangedBy(datesChangedBy));
    }
}
