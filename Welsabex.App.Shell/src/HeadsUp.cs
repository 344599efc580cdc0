using System.Collections.Immutable;
using System.Diagnostics;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The controls a work notice's detail carries: <b>Open</b> the work's page,
/// <b>Clear</b> the notice, <b>Create to unblock</b>, <b>Decide</b> on a blocker,
/// and <b>Offer</b> a cure.
/// </summary>
public sealed record HeadsUpDetailControls(bool Open, bool Clear, bool CreateToUnblock, bool Decide, bool Offer);

/// <summary>
/// The operator's answers to an agent's drop request, and the seam that turns one into
/// an unambiguous command (TaskId 0109). Mirrors the TUI's <c>TuiDropRequestWords</c>,
/// against the shared boundary types.
/// </summary>
public static class DropRequestWords
{
    /// <summary>What a drop request notice says it is.</summary>
    public const string KindLabel = "Drop request";

    /// <summary>What a row reads while its answer is going.</summary>
    public const string Answering = "Sending your answer…";

    /// <summary>
    /// An ellipsis marks the answers that open a confirmation first; Keep has none.
    /// </summary>
    public const string Keep = "Keep";
    public const string KeepInSprint = "Keep in Sprint";
    public const string FreeIt = "Free It…";
    public const string Move = "Move to Tech Debt…";

    public const string SignedOut = "Sign in to Welsabex Buzz to answer this request.";

    /// <summary>The accepted reads the server laid down.</summary>
    public const string Unconfirmed =
        "Welsabex couldn’t confirm your answer. Check the request after the next update before you try again.";

    /// <summary>
    /// Unlike Unconfirmed, this is shown when nothing changed, so it invites an immediate retry.
    /// </summary>
    public const string NotAnswered = "Welsabex couldn’t send your answer. Nothing changed — try again.";

    /// <summary>
    /// The answers a drop request offers, in order, with the one its ask leans toward
    /// emphasized. Unknown has no button.
    /// </summary>
    public static ImmutableArray<DropRequestAction> Actions(HeadsUpDropRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The second arm never offers Free It, and a Then outside the two known values offers
        // nothing.
        return request.Match(
            coordinator => coordinator.Then switch
            {
                HeadsUpDropRequestThen.KeepInSprint =>
                [
                    new DropRequestAction(AgentReleaseAnswer.Keep, KeepInSprint, IsPrimary: false),
                    new DropRequestAction(AgentReleaseAnswer.FreeIt, FreeIt, IsPrimary: false),
                    new DropRequestAction(AgentReleaseAnswer.MoveToTechDebt, Move, IsPrimary: true),
                ],
                HeadsUpDropRequestThen.Release =>
                [
                    new DropRequestAction(AgentReleaseAnswer.Keep, Keep, IsPrimary: false),
                    new DropRequestAction(AgentReleaseAnswer.FreeIt, FreeIt, IsPrimary: true),
                    new DropRequestAction(AgentReleaseAnswer.MoveToTechDebt, Move, IsPrimary: false),
                ],
                _ => ImmutableArray<DropRequestAction>.Empty,
            },
            () =>
            [
                new DropRequestAction(AgentReleaseAnswer.Keep, KeepInSprint, IsPrimary: false),
                new DropRequestAction(AgentReleaseAnswer.MoveToTechDebt, Move, IsPrimary: true),
            ],
            _ => ImmutableArray<DropRequestAction>.Empty);
    }

    /// <summary>Whether choosing this answer asks first, stating exactly what it does.</summary>
    public static ConfirmationPrompt? ConfirmFor(AgentReleaseAnswer answer, DropRequestNames names)
    {
        ArgumentNullException.ThrowIfNull(names);

        // With no default arm, a value outside the named answers throws SwitchExpressionException.
        // Keep returns null, so it is sent without asking.
        return answer switch
        {
            AgentReleaseAnswer.FreeIt => new ConfirmationPrompt(
                "Free “" + names.Title + "”?",
                "It stays on the board for another agent to pick up, and " + names.Agent +
                    " no longer holds it. Its plan and progress stay.",
                "Free It",
                IsDestructive: true),
            AgentReleaseAnswer.MoveToTechDebt => new ConfirmationPrompt(
                "Move “" + names.Title + "” to Tech Debt?",
                "It leaves the board for Tech Debt, and " + names.Agent + " no longer holds it. " +
                    "Its plan and progress stay.",
                "Move to Tech Debt",
                IsDestructive: true),
            AgentReleaseAnswer.Keep => null,
            AgentReleaseAnswer.Unknown =>
                throw new UnreachableException("Unknown is never one of a drop request's actions, so it has no confirm."),
        };
    }
}

/// <summary>One answer a drop request offers, its label, and whether it is the emphasized one.</summary>
public sealed record DropRequestAction(AgentReleaseAnswer Answer, string Title, bool IsPrimary);

/// <summary>
/// The agent and the task a drop request is about, kept straight apart. The request names
/// the agent first and then the task, both in strong text.
/// </summary>
public sealed record DropRequestNames(string Agent, string Title)
{
    /// <summary>The names a drop-request row carries.</summary>
    public static DropRequestNames? For(HeadsUpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var envelope = row.DropRequest?.Details;
        // Carried names are used only when both are non-empty; otherwise both come from the
        // sentence runs.
        return envelope is { TaskTitle.Length: > 0, AgentLabel.Length: > 0 }
            ? new DropRequestNames(envelope.AgentLabel, envelope.TaskTitle)
            : Of(row.Runs);
    }

    /// <summary>
    /// The names out of a drop-request line: two strong runs, the agent and then the
    /// quoted title, which parses only when both are present and
    /// the title is quoted.
    /// </summary>
    public static DropRequestNames? Of(IReadOnlyList<HeadsUpSentenceRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);

        var strong = runs.Where(static run => run.Strong).Select(static run => run.Text).ToList();
        // Exactly two strong runs must be present; one or three yield null. "“Fix login”" gives
        // the title "Fix login", and "“”" gives an empty title.
        if (strong is not [var agent, var quoted] ||
            agent is not { Length: > 0 } ||
            quoted is not ['“', .. var mid, '”'])
        {
            return null;
        }

        return new DropRequestNames(agent, mid);
    }
}

/// <summary>
/// The answers a drop request's notice shows, and any of them in flight. Mirrors the
/// TUI's <c>TuiDropRequestPanel</c>.
/// </summary>
public sealed record DropRequestPanel(
    string TaskId,
    ImmutableArray<DropRequestButton> Buttons,
    bool Busy)
{
    /// <summary>The one-line answering read while a choice is in flight, else null.</summary>
    public string? Line => Busy ? DropRequestWords.Answering : null;

    /// <summary>What a drop-request row shows, or null for any other row.</summary>
    public static DropRequestPanel? For(HeadsUpRow row, AgentOpState operation)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(operation);

        // An empty task id counts as no drop request, and so does a key without a carried request.
        if (row.Key.DropRequest is not { Value: { Length: > 0 } taskId } || row.DropRequest is null)
        {
            return null;
        }

        var offers = Offers(row);

        // The answering line shows only for a Release in flight on this task; other operations or
        // tasks leave the panel idle.
        var busy = operation is AgentOpState.InFlight { Request: AgentOperationRequest.Release flying } &&
            flying.TaskId == taskId;

        // Buttons go only when a Release on this task has settled with a retiring answer and for
        // this same shown request, so a newer request on the task keeps its buttons.
        var answered = operation is AgentOpState.Done { Request: AgentOperationRequest.Release settled, Answer.Retires: true } &&
            settled.TaskId == taskId &&
            DropRequestShown.Same(settled.Shown, row.DropRequest);

        // While a confirmation is open, only the panel of the task being confirmed stays enabled;
        // the third state disables every panel, and the other two enable them.
        var enabled = operation.Match(
            () => true,
            confirming => confirming.Confirmation.TaskId == taskId,
            _ => false,
            _ => true);

        return new DropRequestPanel(
            taskId,
            answered ? ImmutableArray<DropRequestButton>.Empty : offers.Select(
                offer => new DropRequestButton(offer.Answer, offer.Title, offer.IsPrimary, enabled)).ToImmutableArray(),
            busy);
    }

    /// <summary>
    /// The answers this notice offers on its task, each paired with its confirmation.
    /// Built from the row's carried identity alone: no task lookup, no client
    /// memory, so it is the same from a surface restart or a second surface (TaskId 0052).
    /// </summary>
    public static ImmutableArray<AgentOperationOffer.Release> Offers(HeadsUpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (row.Key.DropRequest is not { Value: { Length: > 0 } taskId } ||
            row.DropRequest is not { } shown)
        {
            return ImmutableArray<AgentOperationOffer.Release>.Empty;
        }

        var names = DropRequestNames.For(row);
        // Without parsed names the offer is labelled with the row's whole plain text.
        var label = names?.Title ?? row.PlainText;

        return DropRequestWords.Actions(shown)
            .Select(action => (action, confirm: names is null ? null : DropRequestWords.ConfirmFor(action.Answer, names)))
            .Where(pair => pair.action.Answer == AgentReleaseAnswer.Keep || pair.confirm is not null)
            .Select(pair => new AgentOperationOffer.Release(
                pair.action.Answer,
                pair.action.Title,
                pair.action.IsPrimary,
                shown,
                pair.confirm,
                label))
            .ToImmutableArray();
    }
}
