/*
 * Supplies the board's user-facing words and turns the outcome of a task-level write into what the
 * board shows. BoardWords holds fixed sentences and builds composed labels. It maps a BriefRefusal
 * to a sentence in a fixed order: no refusal, then an indefinite one, then a known code, then the
 * HTTP status. BriefHostWrite records whether a write was a route or a scope, and NoticeOf checks
 * an AgentOperationResult against that, falling back to an unconfirmed notice when the reply does
 * not match. BriefPage lists the navigation pages, Sprints first, then each named section.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public static class BoardWords
{
    public const string NotInASprint = "Not in a sprint";
    public const string SprintMenuTitle = "Sprint";
    public const string MoveCouldntConfirm = "Welsabex couldn’t confirm this change. Check the board after the next update before you press it again.";
    public const string RouteCouldntConfirm = "Welsabex couldn’t confirm the change. Check the task after the next update before you try again.";
    public const string Claimed = "Someone is working on this task. Whoever holds it must drop it first.";
    public const string SprintMenuAttemptRunning = "An agent is working on this task. Stop it or wait, then move it.";
    public const string HeldBackUnnamed = "Waiting on a task in an ended sprint";
    public const string AssumptionLocked = "This assumption is linked to a task whose sprint has ended. Reopen the sprint to decide it.";
    public const string KindChanged = "This task’s kind changed while you were choosing, so nothing changed. Choose again.";
    public const string KindOwnerRequired = "Only this task’s owner can change its kind.";
    public const string MoveToTechDebt = "Move to Tech Debt";
    public const string PullIntoSprint = "Pull into Sprint";
    public const string TechDebtTitle = "Tech Debt";
    public const string TechDebtAbout = "Outside the sprints. Agents put findings here; pull one in when there’s room. To move a task here, choose Move to Tech Debt on its card.";
    public const string AboutTechDebt = "About Tech Debt";
    public const string TechDebtEmpty = "Nothing in Tech Debt.";
    public const string CloseTechDebt = "Close Tech Debt";
    public const string PullIntoWhichSprint = "Pull into which sprint?";
    public const string RunsOn = "Runs on";
    public const string AnyMachine = "Any machine";
    public const string KindMenuTitle = "Kind";
    public const string NoKind = "No kind";
    public const string Unconfirmed = "unconfirmed";
    public const string Dismiss = "Dismiss";
    public const string NotSentNothingChanged = "Welsabex could not send this to your team. Nothing changed.";

    public static string SprintEntry(int number) =>
        BriefWords.SprintTitle(number);

    /// <summary>
    /// Formats with the invariant culture so the count keeps the same digits whatever the user's
    /// locale, e.g. 3 gives "Tech Debt · 3".
    /// </summary>
    public static string TechDebt(int count) =>
        "Tech Debt · " + count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A known sprint number goes through BriefWords.WaitingOnEndedSprint; null falls back to
    /// HeldBackUnnamed, which names no sprint.
    /// </summary>
    public static string HeldBack(int? sprintNumber) =>
        sprintNumber is { } number
            ? BriefWords.WaitingOnEndedSprint(number)
            : HeldBackUnnamed;

    /// Why a task-level write could not do as it was told. The code decides the words; the server's
    /// own sentence is never shown in their place.
    public static string? TaskSourceLine(BriefRefusal? refusal)
    {
        // No refusal means there is nothing to report, so the caller gets null rather than a
        // sentence.
        if (refusal is null)
        {
            return null;
        }

        // An indefinite refusal is answered before the code is read, so an unknown outcome is
        // never described as a specific refusal.
        if (!refusal.IsDefinite)
        {
            return "Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.";
        }

        // A known code wins over the HTTP status; TaskSourceWords returns null for defined codes
        // it has no words for, and those fall through to the status switch.
        var code = TaskSourceWords(refusal.Code);
        if (code is not null)
        {
            return code;
        }

        // Statuses 401, 403, 404 and 426 reuse the shared not-sent wording; any other status, e.g.
        // 500, gets the generic could-not-save line.
        return refusal.StatusCode switch
        {
            401 => BriefWords.FailedAfterSending(BriefNotSent.SignedOut),
            403 => BriefWords.FailedAfterSending(BriefNotSent.NoAccess),
            404 => BriefWords.FailedAfterSending(BriefNotSent.Unavailable),
            426 => BriefWords.FailedAfterSending(BriefNotSent.UpdateRequired),
            _ => "Welsabex couldn’t save this change. Check it and try again."
        };
    }

    /// <summary>
    /// Two definite codes get kind-specific words: TaskNotFound reads as an ownership rule instead
    /// of the move wording TaskSourceWords gives it, and KindStale asks the user to choose again.
    /// Everything else, null included, goes through TaskSourceLine.
    /// </summary>
    public static string? KindLine(BriefRefusal? refusal) => refusal switch
    {
        { IsDefinite: true, Code: BriefCode.TaskNotFound } => KindOwnerRequired,
        { IsDefinite: true, Code: BriefCode.KindStale } => KindChanged,
        _ => TaskSourceLine(refusal)
    };

    /// <summary>
    /// Returns null for a defined BriefCode that has no task wording so the caller can fall back; a
    /// value outside the enum's defined members throws SwitchExpressionException.
    /// </summary>
    public static string? TaskSourceWords(BriefCode code) => code switch
    {
        BriefCode.TaskNotFound => "Only this task’s owner can move it.",
        BriefCode.ProductTaskNotFound => "This task no longer exists.",
        BriefCode.TaskSprintEnded => "This task’s sprint has ended. Reopen the sprint to change it.",
        BriefCode.TaskIsDone => "This task is done, so it stays where it is.",
        BriefCode.TaskIsOnBoard => "This task is in Tech Debt. Pull it into a sprint instead.",
        BriefCode.TaskStillOnBoard => Claimed,
        BriefCode.TaskAttemptRunning => SprintMenuAttemptRunning,
        BriefCode.TaskNotOnBoard => "This task is already in Tech Debt.",
        BriefCode.TaskNotSent => "This task isn’t in Tech Debt anymore.",
        BriefCode.TaskIsWithAgents => "This task is with the agents now. Change it from the Agents board.",
        BriefCode.ProjectWithoutSprintCycle => "This project doesn’t work in sprints. Turn on Work in sprints in Settings first.",
        BriefCode.SprintNotFound => "Welsabex couldn’t find that sprint.",
        BriefCode.SprintClosed => "That sprint has ended. Reopen it first.",
        BriefCode.WriteFailed => "Welsabex couldn’t save this change. Check it and try again.",
        _ when Enum.IsDefined(code) => null,
        _ => throw new System.Runtime.CompilerServices.SwitchExpressionException(code)
    };

    /// <summary>
    /// Joins only the parts that are present with " · ": zero counts and a confirmed machine become
    /// null, and OfType&lt;string&gt; drops them. For example "m1" with 2 working, 0 quiet, 1
    /// waiting and unconfirmed gives "m1 · 2 working · 1 waiting · unconfirmed".
    /// </summary>
    public static string MachineChip(string name, int working, int quiet, int waiting, bool confirmed) =>
        string.Join(" · ", new[]
        {
            name,
            working > 0 ? working.ToString(System.Globalization.CultureInfo.InvariantCulture) + " working" : null,
            quiet > 0 ? quiet.ToString(System.Globalization.CultureInfo.InvariantCulture) + " quiet" : null,
            waiting > 0 ? waiting.ToString(System.Globalization.CultureInfo.InvariantCulture) + " waiting" : null,
            confirmed ? null : BoardWords.Unconfirmed
        }.OfType<string>());

    public static string RunsOnLine(string machine) => BoardWords.RunsOn + " " + machine;

    public static string ChipName(string label) => "Sprint: " + label;

    /// <summary>
    /// Only the all-sprints case uses BriefWords.ClearDone, and it always passes true; the
    /// single-sprint label is fixed here.
    /// </summary>
    public static string ClearDoneName(bool allSprints) =>
        allSprints ? BriefWords.ClearDone(allSprints) : "Clear Done tasks";

    /// <summary>
    /// Same split as ClearDoneName, with different single-sprint wording for the tooltip.
    /// </summary>
    public static string ClearDoneTooltip(bool allSprints) =>
        allSprints ? BriefWords.ClearDone(allSprints) : "Clear completed tasks";
}

/// A task-level write's target names the Boundary-level write it is, so a resolution that is not
/// that write — or a reply that names nothing — can say the change is unconfirmed rather than
/// reporting work that never happened.
public abstract record BriefHostWrite
{
    /// <summary>
    /// Each case's Match calls only its own delegate, so callers can branch on the write kind
    /// without type tests.
    /// </summary>
    public sealed record Route(string TaskId, AgentRoute Machine) : BriefHostWrite(TaskId)
    {
        public override T Match<T>(Func<Route, T> route, Func<Scope, T> scope) => route(this);
    }

    public sealed record Scope(string TaskId, AgentScope Change) : BriefHostWrite(TaskId)
    {
        public override T Match<T>(Func<Route, T> route, Func<Scope, T> scope) => scope(this);
    }

    /// <summary>
    /// The private constructor limits subclasses to the nested Route and Scope records, so Match
    /// covers every case; a null, empty or whitespace task id throws.
    /// </summary>
    private BriefHostWrite(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        this.TaskId = taskId;
    }

    public string TaskId { get; }

    public abstract T Match<T>(Func<Route, T> route, Func<Scope, T> scope);

    /// <summary>
    /// result.Match takes three handlers. A reply is read only if it carries an operation that can
    /// be read. The second handler shows the error's own message only when the error says nothing
    /// went or is a definite refusal, and otherwise gives Unconfirmed. The third handler always
    /// shows its error's user message.
    /// </summary>
    public BoardNotice NoticeOf(AgentOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A reply that did not carry our operation, and one whose operation could not be read, both
        // leave the write with no resolution to show. Nothing is asserted about what happened.
        return result.Match(
            reply => reply.Operation?.Match(this.Read, (_, _) => this.Unconfirmed) ?? this.Unconfirmed,
            error => AgentOperationAnswer.SaysNothingWent(error)
                || error is { Kind: HostErrorKind.Refused, Treatment: BoundaryFailureTreatment.Definite }
                    ? new BoardNotice(error.UserMessage, true)
                    : this.Unconfirmed,
            error => new BoardNotice(error.UserMessage, true));
    }

    /// <summary>
    /// Built anew on each read. Route writes get the task-worded sentence and Scope writes the
    /// board-worded one, and both notices pass true.
    /// </summary>
    internal BoardNotice Unconfirmed => new(this.Match(
        _ => BoardWords.RouteCouldntConfirm,
        _ => BoardWords.MoveCouldntConfirm), true);

    /// <summary>
    /// The outcome must match this write's kind (Route with Route, Scope with Scope) and pass
    /// AgentOperationOutcomes.IsCoherent. Only then is the operation's message shown, with the flag
    /// set when its presentation is Refusal; a Scope write answered with a Route outcome becomes
    /// Unconfirmed.
    /// </summary>
    private BoardNotice Read(AgentOperation operation) =>
        this.Match(
            _ => operation.Outcome is AgentOperationOutcome.Route,
            _ => operation.Outcome is AgentOperationOutcome.Scope) && AgentOperationOutcomes.IsCoherent(operation)
            ? new BoardNotice(operation.Message, operation.Presentation == AgentOperationPresentation.Refusal)
            : this.Unconfirmed;
}

/// One page per named section, Sprints first.
public abstract record BriefPage
{
    public sealed record Sprints : BriefPage
    {
        /// The named home page.
        public static Sprints Instance { get; } = new();

        /// <summary>
        /// The private constructor keeps Instance as the only Sprints value.
        /// </summary>
        private Sprints()
        {
        }
    }

    public sealed record Section(BriefSectionName Name) : BriefPage;

    /// <summary>
    /// The private constructor keeps Sprints and Section as the only page kinds.
    /// </summary>
    private BriefPage()
    {
    }

    /// The navigation's order: Sprints, then the named sections in their own order.
    public static ImmutableArray<BriefPage> All { get; } =
        [Sprints.Instance, .. BriefSectionNames.All.Select(name => (BriefPage)new Section(name))];

    /// <summary>
    /// The default arm returns an empty string for any other subtype, which the private constructor
    /// rules out.
    /// </summary>
    public string Title => this switch
    {
        Sprints => "Sprints",
        Section section => BriefWords.SectionTitle(section.Name),
        _ => string.Empty
    };
}
