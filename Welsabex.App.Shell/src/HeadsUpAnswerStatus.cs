using System;
using System.Linq;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What an answered heads-up's row holds. The answer may still be on its way. The
/// workspace may need to be reread. The row may stay under the answered command. Or
/// the board may have refused the answer definitely.
///
/// Immutable values. The status only advances. A <see cref="Sending"/> answer yields a
/// <see cref="Rereading"/>, a <see cref="Refused"/> or a <see cref="LinkOwed"/>, or it
/// resolves. A reread that still lists the row turns a <see cref="Rereading"/> into
/// <see cref="Unsettled"/>. A reread that no longer lists the row resolves the status.
/// </summary>
public abstract record HeadsUpAnswerStatus
{
    private HeadsUpAnswerStatus(HeadsUpRef row) => Row = row;

    /// <summary>The answered row.</summary>
    public HeadsUpRef Row { get; }

    /// <summary>Calls the function that matches this status's kind.</summary>
    public abstract T Match<T>(
        Func<Sending, T> sending,
        Func<Rereading, T> rereading,
        Func<Unsettled, T> unsettled,
        Func<Refused, T> refused,
        Func<LinkOwed, T> linkOwed);

    /// <summary>
    /// The answer is on its way. <see cref="Command"/> is the command that was sent.
    /// </summary>
    public sealed record Sending(HeadsUpRef Row, WorkspaceCommand Command) : HeadsUpAnswerStatus(Row)
    {
        public override T Match<T>(
            Func<Sending, T> sending,
            Func<Rereading, T> rereading,
            Func<Unsettled, T> unsettled,
            Func<Refused, T> refused,
            Func<LinkOwed, T> linkOwed) => sending(this);
    }

    /// <summary>
    /// The answer landed without a conclusive confirmation, or it failed in a way that
    /// is not definite. The workspace must be reread. <c>Known</c> is the instant at
    /// which this outcome was recorded.
    /// </summary>
    public sealed record Rereading(HeadsUpRef Row, WorkspaceCommand Command, long Known) : HeadsUpAnswerStatus(Row)
    {
        public override T Match<T>(
            Func<Sending, T> sending,
            Func<Rereading, T> rereading,
            Func<Unsettled, T> unsettled,
            Func<Refused, T> refused,
            Func<LinkOwed, T> linkOwed) => rereading(this);
    }

    /// <summary>
    /// A reread after the answer still lists the row. The row stays under the answered
    /// command.
    /// </summary>
    public sealed record Unsettled(HeadsUpRef Row, WorkspaceCommand Command, long Known) : HeadsUpAnswerStatus(Row)
    {
        public override T Match<T>(
            Func<Sending, T> sending,
            Func<Rereading, T> rereading,
            Func<Unsettled, T> unsettled,
            Func<Refused, T> refused,
            Func<LinkOwed, T> linkOwed) => unsettled(this);
    }

    /// <summary>
    /// A definite refusal of an answer that was not a link. The row's assignment is over.
    /// <paramref name="Words"/> is the board's message. <paramref name="Reason"/> is the
    /// typed refusal beside it. <paramref name="Known"/> is the instant of the refusal.
    /// </summary>
    public sealed record Refused(HeadsUpRef Row, string Words, HeadsUpAnswerRefusal Reason, long Known) : HeadsUpAnswerStatus(Row)
    {
        public override T Match<T>(
            Func<Sending, T> sending,
            Func<Rereading, T> rereading,
            Func<Unsettled, T> unsettled,
            Func<Refused, T> refused,
            Func<LinkOwed, T> linkOwed) => refused(this);
    }

    /// <summary>
    /// The link action itself was refused definitely, so the board did not assign.
    /// <paramref name="Link"/> is the retained assignment command, which is the same link
    /// a retry may address. <paramref name="Words"/> and <paramref name="Reason"/> give
    /// the board's message and the typed refusal. <paramref name="Known"/> is the instant
    /// of the refusal.
    /// </summary>
    public sealed record LinkOwed(HeadsUpRef Row, WorkspaceCommand Link, string Words, HeadsUpAnswerRefusal Reason, long Known) : HeadsUpAnswerStatus(Row)
    {
        public override T Match<T>(
            Func<Sending, T> sending,
            Func<Rereading, T> rereading,
            Func<Unsettled, T> unsettled,
            Func<Refused, T> refused,
            Func<LinkOwed, T> linkOwed) => linkOwed(this);
    }

    /// <summary>
    /// The answered instant. It is <c>null</c> while the answer is still headed to the
    /// board.
    /// </summary>
    public long? KnownAt => this.Match<long?>(
        _ => null,
        rereading => rereading.Known,
        unsettled => unsettled.Known,
        refused => refused.Known,
        owed => owed.Known);

    /// <summary>
    /// <see langword="true"/> unless the row was <see cref="Refused"/>. An owed link is
    /// not a refusal of the row.
    /// </summary>
    public bool HoldsTheRow => this is not Refused;

    /// <summary>
    /// The command that can be offered again: the unsettled command, or the owed link.
    /// Otherwise <c>null</c>.
    /// </summary>
    public WorkspaceCommand Offered => this.Match(
        _ => null,
        _ => null,
        unsettled => unsettled.Command,
        _ => null,
        owed => owed.Link);

    /// <summary>
    /// Folds the outcome of a sent answer. Only a <see cref="Sending"/> status for the
    /// same command advances. A plain success resolves the status. A success that needs
    /// confirmation, or a failure that is not definite, leads to a reread. A definite
    /// failure is recorded as a refusal, or as an owed link for a link answer.
    /// </summary>
    /// <param name="status">The recorded status.</param>
    /// <param name="command">The command whose outcome arrived.</param>
    /// <param name="outcome">The board's outcome.</param>
    /// <param name="known">The instant at which the outcome is recorded.</param>
    public static HeadsUpAnswerStatus? Answered(
        HeadsUpAnswerStatus? status,
        WorkspaceCommand command,
        SharedWriteOutcome outcome,
        long known)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(outcome);

        if (status is not Sending sending || sending.Command != command)
        {
            return status;
        }

        bool isLink = command.LinkUnblockingTask is not null;
        return outcome.Match<HeadsUpAnswerStatus?>(
            _ => null,
            (_, _) => new Rereading(sending.Row, command, known),
            error => error.Treatment != BoundaryFailureTreatment.Definite
                ? new Rereading(sending.Row, command, known)
                : !isLink
                    ? new Refused(sending.Row, error.UserMessage, error.Refusal, known)
                    : new LinkOwed(sending.Row, command, error.UserMessage, error.Refusal, known));
    }

    /// <summary>
    /// Folds a reread of the workspace into the recorded status.
    /// </summary>
    /// <param name="status">The recorded status: <c>null</c> = no answer recorded.</param>
    /// <param name="inbox">The freshly loaded inbox, or <c>null</c> when the reread failed.</param>
    /// <param name="answeredBeforeRead">
    /// The latest answered instant that the reread may reflect. A status answered after
    /// it, or one not yet answered, is kept.
    /// </param>
    /// <returns>
    /// The recorded status when the reread may predate the answer or could not speak.
    /// <see cref="Unsettled"/> when a <see cref="Rereading"/> row is still listed, and
    /// the recorded status when another status's row is still listed. <c>null</c>
    /// (resolved) when the row is gone.
    /// </returns>
    public static HeadsUpAnswerStatus? Reread(HeadsUpAnswerStatus? status, HeadsUpInbox? inbox, long answeredBeforeRead)
    {
        if (status?.KnownAt is not { } answeredAt || answeredAt > answeredBeforeRead
            || inbox?.WaitingOn is not { } waitingOn)
        {
            return status;
        }

        return waitingOn.Items.Any(item => item.Ref == status.Row)
            ? status is Rereading rereading ? new Unsettled(rereading.Row, rereading.Command, rereading.Known) : status
            : null;
    }
}
