using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What the editor and every hand-over surface show about an agent enrolment.
/// Pure over a <see cref="ShellState"/>; the surfaces each map it to controls.
///
/// <para>The busy label stays present while an enrolment for the open task is in
/// flight, so a returning person is told the task is handing over rather than
/// offered the prompt again.</para>
/// </summary>
public sealed record HandToAgentsPresentation(
    string TaskId,
    string Title,
    AgentOperationOffer.HandOver Offer,
    AgentActionButton Button)
{
    /// <summary>Absent when the task has no actionable offer and no enrolment in flight.</summary>
    public static HandToAgentsPresentation? For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // A live offer takes precedence over an in-flight enrolment, so the button comes from
        // ButtonFor whenever the state still offers a hand-over.
        if (state.HandOverOffered() is { Card: { } card, Offer: { } offer })
        {
            return new HandToAgentsPresentation(
                card.Id,
                card.Title,
                offer,
                AgentTaskActionPresentation.ButtonFor(state.AgentOperation, card.Id, offer));
        }

        // With no offer, an enrolment in flight keeps the surface with a busy button. This happens
        // only when nothing is being created and the editor shows the enrolling item, so another
        // task's editor never shows this hand-over.
        if (state.AgentOperation is AgentOpState.InFlight
            {
                Request: AgentOperationRequest.Enroll enroll,
                Title: var title,
            } && state.Creating is null
              && state.EditorView.Fields?.ItemId == enroll.Id)
        {
            // The offer is rebuilt from the request, so the surface repeats the route it was
            // started with.
            return new HandToAgentsPresentation(
                enroll.Id,
                title,
                new AgentOperationOffer.HandOver(enroll.HandOver, enroll.ShownUnder),
                new AgentActionButton.Busy(HandToAgentsWords.Sending));
        }

        return null;
    }
}

/// <summary>
/// What became of a hand-over whose enrolment is outstanding — and so whether a
/// settle may still run.
/// </summary>
public abstract record HandOverLeave
{
    /// <summary>The operation settles.</summary>
    public sealed record Send : HandOverLeave
    {
        private Send()
        {
        }

        /// <summary>The one value.</summary>
        public static Send Instance { get; } = new();

        /// <inheritdoc/>
        public override T Match<T>(Func<T> send, Func<T> editNotSaved, Func<T> overtaken, Func<T> gone) => send();
    }

    /// <summary>
    /// The edit that beat this hand-over onto the server is unsaved.
    /// </summary>
    public sealed record EditNotSaved : HandOverLeave
    {
        private EditNotSaved()
        {
        }

        /// <summary>The one value.</summary>
        public static EditNotSaved Instance { get; } = new();

        /// <inheritdoc/>
        public override T Match<T>(Func<T> send, Func<T> editNotSaved, Func<T> overtaken, Func<T> gone) => editNotSaved();
    }

    /// <summary>
    /// A switch has begun, so the hand-over does not settle.
    /// </summary>
    public sealed record Overtaken : HandOverLeave
    {
        private Overtaken()
        {
        }

        /// <summary>The one value.</summary>
        public static Overtaken Instance { get; } = new();

        /// <inheritdoc/>
        public override T Match<T>(Func<T> send, Func<T> editNotSaved, Func<T> overtaken, Func<T> gone) => overtaken();
    }

    /// <summary>The operation no longer holds this enrolment.</summary>
    public sealed record Gone : HandOverLeave
    {
        private Gone()
        {
        }

        /// <summary>The one value.</summary>
        public static Gone Instance { get; } = new();

        /// <inheritdoc/>
        public override T Match<T>(Func<T> send, Func<T> editNotSaved, Func<T> overtaken, Func<T> gone) => gone();
    }

    /// <summary>
    /// The private constructor keeps the four nested records as the only cases, so Match always
    /// covers every leave.
    /// </summary>
    private HandOverLeave()
    {
    }

    /// <summary>Picks the function matching this leave and returns its result.</summary>
    public abstract T Match<T>(Func<T> send, Func<T> editNotSaved, Func<T> overtaken, Func<T> gone);

    /// <summary>Whether the hand-over proceeds to the enrol itself.</summary>
    public bool Sends => this is Send;

    /// <summary>
    /// Reads how an enrolment ended: gone when the operation no longer holds this
    /// enrolment; otherwise an unsaved edit when the transfer had not landed or a
    /// held edit covers the item, then a switch that has begun, else send.
    /// </summary>
    public static HandOverLeave Of(ShellState state, long token, bool landed, bool switchBegun)
    {
        ArgumentNullException.ThrowIfNull(state);

        // This is checked first. A different token means another operation holds the slot, so its
        // state must not be read as this enrolment's.
        if (state.AgentOperation is not AgentOpState.InFlight
            {
                Token: var operationToken,
                Request: AgentOperationRequest.Enroll enrolling,
                Scope: var scope,
            }
            || operationToken != token)
        {
            return Gone.Instance;
        }

        // An unsaved edit outranks a begun switch, so the edit is reported even when a switch
        // would also stop the settle. Held edits count only for this item under the operation's
        // account.
        if (!landed || state.HeldEdits.Any(held =>
                held.ItemId == enrolling.Id && held.AccountId == scope.AccountId))
        {
            return EditNotSaved.Instance;
        }

        return switchBegun ? Overtaken.Instance : Send.Instance;
    }
}
