namespace Welsabex.App.Shell;

/// <summary>
/// The confirmation overlay for one act on an agent task. It holds which task
/// the act is for, which act was offered, where the act was chosen, and the
/// prompt the member sees.
/// </summary>
/// <param name="TaskId">Which board card's task the act is for. The identity comes from the task, never from the card's position.</param>
/// <param name="Title">The task's title.</param>
/// <param name="Offer">Which of the four acts the prompt asks about.</param>
/// <param name="FromSheet">Whether the act was chosen from the sheet.</param>
/// <param name="Shown">The prompt shown to the member.</param>
public sealed record AgentOperationConfirmation(
    string TaskId,
    string Title,
    AgentOperationOffer Offer,
    bool FromSheet,
    ConfirmationPrompt Shown) : ConfirmationOverlay
{
    /// <inheritdoc />
    public override ConfirmationPrompt Prompt => Shown;

    /// <summary>
    /// Opens the overlay for an offer and words the prompt that each kind of
    /// act asks with. The draft goes into a reopen's note.
    /// </summary>
    public static AgentOperationConfirmation For(
        string taskId,
        string title,
        AgentOperationOffer offer,
        bool fromSheet,
        string draft)
    {
        // Every request built from this overlay carries this id, so a blank or whitespace id is
        // refused before any prompt is worded.
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        // An empty title is allowed; only null is refused.
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(offer);
        // The draft is checked for every act, though only a reopen puts it into its note field. An
        // empty draft is allowed and starts that note empty.
        ArgumentNullException.ThrowIfNull(draft);

        // A hand-over that can't be worded, or a release that only keeps, is
        // never shown. Each of these throws its own ArgumentException.
        var shown = offer.Match<ConfirmationPrompt>(
            stop => new ConfirmationPrompt(
                stop.Action.ConfirmTitle,
                stop.Action.ConfirmBody,
                stop.Action.ConfirmButton,
                true,
                null,
                "Cancel"),
            reopen => new ConfirmationPrompt(
                reopen.Action.ConfirmTitle,
                reopen.Action.ConfirmBody,
                reopen.Action.ConfirmButton,
                false,
                new NoteField(
                    reopen.Action.NotePlaceholder,
                    null,
                    draft,
                    (next, current) => AgentReopenNoteLimit.Admits(next, current, reopen.Action.NoteLimit)),
                "Cancel"),
            handOver => HandToAgentsWords.ConfirmFor(handOver.Kind) ?? throw new ArgumentException(
                "A hand-over this build can't word is never offered.", nameof(offer)),
            release => release.Confirm ?? throw new ArgumentException(
                "Keep sends at once: only Free It and Move are confirmed.", nameof(offer)));
        // The prompt is worded once, when the overlay opens. Request later reads Offer and TaskId,
        // never Shown.
        return new(taskId, title, offer, fromSheet, shown);
    }

    /// <summary>
    /// The request that a confirmed answer turns into. A reopen carries the
    /// note, or null when the note is empty.
    /// </summary>
    public AgentOperationRequest Request(string note) => Offer.Match<AgentOperationRequest>(
        stop => new AgentOperationRequest.Stop(TaskId, stop.Action.AttemptId),
        _ => new AgentOperationRequest.Reopen(
            TaskId,
            string.IsNullOrEmpty(note) ? null : note),
        handOver => new AgentOperationRequest.Enroll(TaskId, handOver.Kind, handOver.ShownUnder),
        release => new AgentOperationRequest.Release(TaskId, release.Answer, release.Shown));

    /// <summary>
    /// Passes the answer to the presenter's agent confirmation handling.
    /// </summary>
    protected internal override void Answered(ShellPresenter presenter, OverlayAnswer answer)
    {
        // The overlay keeps no answer handling of its own; the presenter decides what the answer
        // does with this overlay.
        ArgumentNullException.ThrowIfNull(presenter);
        presenter.AnswerAgentConfirmation(this, answer);
    }
}
