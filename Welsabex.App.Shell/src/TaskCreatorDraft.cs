using System;
using System.Diagnostics.CodeAnalysis;

using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The draft the task creator holds between opening and sending one fact.
/// Anything not shaped by the boundary's facts belongs here.
/// </summary>
public sealed record TaskCreatorDraft
{
    /// <summary>
    /// Only the lane is set; everything else starts empty, with no blocker and no pending create.
    /// Unlike InLane, this accepts any lane, including Backlog.
    /// </summary>
    public static TaskCreatorDraft Opened(WorkLane lane) => new() { Lane = lane };

    public required WorkLane Lane { get; init; }

    /// <summary>
    /// HasTitle trims this, so a whitespace-only title counts as no title.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// Null means nothing is waiting. While it is null, the who and what edits return the draft
    /// unchanged; only WithBlockerKind creates one.
    /// </summary>
    public BlockerFields? Blocker { get; init; }
    public AssumptionDrafts Assumptions { get; init; } = AssumptionDrafts.Empty;

    /// <summary>
    /// The sprint decision behind a live create. It is draft state, dropped
    /// with the sheet exactly like <see cref="Blocker"/>.
    /// </summary>
    internal CreatorSprintStatus SprintStatus { get; init; }

    /// <summary>
    /// Whether a board "Alone" was tapped after this command was filed, so the
    /// landed fact is not unmade. This is the creator's own memory of it for
    /// the one command it filed.
    /// </summary>
    internal bool BoardSprintChosenAfterSubmit { get; init; }

    /// <summary>
    /// The command of this draft's outstanding create, if the creator has
    /// filed one. It owns the result; returning clears it.
    /// </summary>
    public string? UnlandedCommandId => Unlanded?.CommandId;

    /// <summary>
    /// Null means no create is pending. Sent sets it, and Landed clears it only for the matching
    /// command.
    /// </summary>
    public TaskCreate? Unlanded { get; init; }

    /// <summary>
    /// Whether the title has text; the coach only hears that a title is or
    /// is not writable.
    /// </summary>
    public bool HasTitle => Title.Trim().Length > 0;

    /// <summary>
    /// What the coach is allowed to hear of this draft. Lane, blocker,
    /// assumptions, and sprint depend on server state and background
    /// work, so folding them in for one coach event would say either
    /// nothing or out of date.
    /// </summary>
    public TaskCreatorState AsCoachFact => TaskCreatorState.Open(HasTitle);

    /// <summary>
    /// Records the create that was sent, so the draft remembers the command
    /// whose result is pending.
    /// </summary>
    /// <param name="create">The wire value actually sent.</param>
    public TaskCreatorDraft Sent(TaskCreate create)
    {
        ArgumentNullException.ThrowIfNull(create);
        // Sending the same create again returns this draft unchanged. A different create replaces
        // the remembered one, so only the latest command is owned.
        return Unlanded == create ? this : this with { Unlanded = create };
    }

    /// <summary>
    /// Whether a newly authored blocker belongs under the command this draft
    /// remembers: only the blocker that command carried does, so the pending
    /// attempt stays retryable. A draft that filed nothing carries what it
    /// is given.
    /// </summary>
    /// <param name="blocker">What is authored now.</param>
    internal bool MayCarryBlocker(BlockerFields? blocker) =>
        Unlanded is null || Unlanded.Carried == blocker;

    /// <returns>Whether this sheet is waiting on exactly that command.</returns>
    public bool Owns(string commandId) =>
        Unlanded is { } c && string.Equals(commandId, c.CommandId, StringComparison.Ordinal);

    /// <summary>
    /// Releases what the return owns. A result for another sheet leaves this
    /// one waiting.
    /// </summary>
    public TaskCreatorDraft Landed(WorkspaceCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The command is matched ordinally against the remembered create's id. Any other result,
        // or none pending, leaves Unlanded in place so this sheet keeps waiting.
        return Owns(command.CreateCommandId()) ? this with { Unlanded = null } : this;
    }

    /// <summary>
    /// The comparison is ordinal, so a change of case alone is an edit.
    /// </summary>
    public TaskCreatorDraft Titled(string title) =>
        string.Equals(Title, title, StringComparison.Ordinal) ? this : this with { Title = title };

    public TaskCreatorDraft Summarised(string summary) =>
        string.Equals(Summary, summary, StringComparison.Ordinal) ? this : this with { Summary = summary };

    /// <summary>
    /// Moves the task. The backlog cannot be chosen here.
    /// </summary>
    public TaskCreatorDraft InLane(WorkLane lane) =>
        lane is WorkLane.Backlog || lane == Lane ? this : this with { Lane = lane };

    /// <summary>
    /// Something is waiting. Choosing a kind is enough to hold: who and what
    /// may follow and nothing is required before landing.
    /// </summary>
    public TaskCreatorDraft WithBlockerKind(BlockerKind kind) =>
        Blocker is { } b
            ? WithBlocker(b with { Kind = kind })
            : WithBlocker(new BlockerFields(kind, string.Empty, null, string.Empty));

    /// <summary>Clears the blocker, with who and what typed for it.</summary>
    public TaskCreatorDraft WithoutBlocker() => WithBlocker(null);

    /// <summary>Who is waiting, typed. Free text is one answer; choosing a person is the other.</summary>
    public TaskCreatorDraft WithBlockerWho(string who) =>
        Blocker is { } b ? WithBlocker(b with { Who = who, WhoPersonId = null }) : this;

    /// <summary>Who is waiting, chosen from the named people already known.</summary>
    public TaskCreatorDraft WithBlockerPerson(PersonPresentation person)
    {
        // This throws on a null person even when there is no blocker to change.
        ArgumentNullException.ThrowIfNull(person);
        return Blocker is { } b
            ? WithBlocker(b with { Who = person.Name, WhoPersonId = person.Id })
            : this;
    }

    /// <summary>What is being waited for, typed.</summary>
    public TaskCreatorDraft WithBlockerWhat(string what) =>
        Blocker is { } b ? WithBlocker(b with { What = what }) : this;

    /// <summary>
    /// Every blocker edit passes through here. An edit that leaves the blocker equal to the current
    /// one keeps this draft instance.
    /// </summary>
    private TaskCreatorDraft WithBlocker(BlockerFields? blocker) =>
        blocker == Blocker ? this : this with { Blocker = blocker };

    /// <summary>
    /// Adds a blank assumption row.
    /// </summary>
    public TaskCreatorDraft AddingAssumption() => WithAssumptions(Assumptions.Added());

    /// <summary>
    /// Removes the assumption with that identity.
    /// </summary>
    public TaskCreatorDraft RemovingAssumption(int rowId) =>
        WithAssumptions(Assumptions.Removed(rowId));

    public TaskCreatorDraft AssumptionTitled(int rowId, string title) =>
        WithAssumptions(Assumptions.Titled(rowId, title));

    /// <summary>
    /// Who the assumption depends on, typed. Free text is one answer; choosing
    /// a person is the other.
    /// </summary>
    public TaskCreatorDraft AssumptionWho(int rowId, string who) =>
        WithAssumptions(Assumptions.TypedWho(rowId, who));

    /// <summary>Who the assumption depends on, chosen from the named people already known.</summary>
    public TaskCreatorDraft AssumptionPerson(int rowId, PersonPresentation person) =>
        WithAssumptions(Assumptions.PickedWho(rowId, person));

    /// <summary>
    /// The check is by reference, not value. Only the very instance this draft already holds keeps
    /// it unchanged; a new but equal collection still gives a new draft.
    /// </summary>
    private TaskCreatorDraft WithAssumptions(AssumptionDrafts assumptions) =>
        ReferenceEquals(assumptions, Assumptions) ? this : this with { Assumptions = assumptions };
}
