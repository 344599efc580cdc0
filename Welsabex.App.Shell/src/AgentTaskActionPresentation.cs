using System.Diagnostics;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The inspector's action slots for one task: the row (the stop line, or the
/// done note) beside the offer's button. Built from a shell state; null when
/// the open task offers no operation at all.
/// </summary>
public sealed record AgentTaskActionPresentation(
    string TaskId,
    string Title,
    AgentOperationOffer Offer,
    AgentActionRow Row,
    AgentActionButton Button
)
{
    /// <summary>The presentation for the state's open task, if its visible
    /// detail offers one.</summary>
    public static AgentTaskActionPresentation? For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The board is built from the same state passed on, so the inspector and the operation
        // reading come from one snapshot.
        return For(AgentBoardPresentation.For(state), state);
    }

    /// <summary>The presentation for the given board's open task, if its
    /// visible detail offers one.</summary>
    public static AgentTaskActionPresentation? For(AgentBoardPresentation board, ShellState state)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(state);
        return board.Inspector.Match<AgentTaskActionPresentation?>(
            closed: () => null,
            opened: opened =>
            {
                // No slot at all is shown when the opened task has no loaded AgentTaskDetail or
                // that detail offers nothing. Either case yields null, not an empty presentation.
                if (opened.Detail is not AgentTaskDetail detail
                    || AgentOperationOffer.Of(detail) is not { } offer)
                {
                    return null;
                }
                // The row follows the offer's kind. A stop gives its stop line, and a reopen gives
                // the done note in the card's current glyph and tone. A hand-over or release offer
                // throws, so Of must never produce those for this detail.
                return new(
                    opened.Card.Id,
                    opened.Card.Title,
                    offer,
                    offer.Match(
                        stop: stop => (AgentActionRow)new AgentActionRow.StopRow(stop.Action.Row),
                        reopen: reopen => new AgentActionRow.DoneNote(
                            new AgentStateNote(
                                reopen.DoneNote,
                                opened.Card.State.Glyph,
                                opened.Card.State.Tone
                            )
                        ),
                        handOver: _ => throw new UnreachableException(
                            "An Agents detail never offers a hand-over."
                        ),
                        release: _ => throw new UnreachableException(
                            "An Agents detail never offers a drop request's answer."
                        )
                    ),
                    ButtonFor(state.AgentOperation, opened.Card.Id, offer)
                );
            }
        );
    }

    /// <summary>The button for the offer, given the latest reading of its
    /// task's operation: ready while idle; while confirming, enabled only for
    /// the task being confirmed; busy while the operation for this task is in
    /// flight and disabled for any other task; retired once the done answer
    /// for this task has arrived.</summary>
    internal static AgentActionButton ButtonFor(AgentOpState operation, string taskId, AgentOperationOffer offer)
    {
        // The label is resolved before the operation state is read. A release offer therefore
        // throws even when the operation is idle, so callers must never pass one.
        var label = offer.Match(
            stop: stop => stop.Action.Button,
            reopen: reopen => reopen.Action.Button,
            handOver: _ => "Hand to Agents…",
            release: _ => throw new UnreachableException(
                "A drop request's buttons are DropRequestPanel's, never this slot's."
            )
        );
        // The button keeps the offer's label whenever it is not busy or retired. For another task
        // it is only disabled, never relabelled. The busy text comes from the in-flight request's
        // kind, not from this offer.
        return operation.Match(
            idle: () => (AgentActionButton)new AgentActionButton.Ready(label, true),
            confirming: confirming => new AgentActionButton.Ready(
                label,
                confirming.Confirmation.TaskId == taskId
            ),
            inFlight: flying => flying.Request.TaskId == taskId
                ? new AgentActionButton.Busy(
                    flying.Request.Match(
                        stop: _ => "Stopping",
                        reopen: _ => "Reopening",
                        enroll: _ => "Handing to your agents",
                        release: _ => "Sending your answer…"
                    )
                )
                : new AgentActionButton.Ready(label, false),
            // Only a retiring answer to this very task retires the slot; any
            // other done state leaves the button ready.
            done: done => done.Answer.Retires && done.Request.Answers(taskId, offer)
                ? AgentActionButton.Retired.Instance
                : new AgentActionButton.Ready(label, true)
        );
    }
}
