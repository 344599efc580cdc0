using System;

namespace Welsabex.App.Shell;

/// <summary>
/// The result of asking a project's host agent for its live task
/// board: either the board itself, an
/// <see cref="Welsabex.Boundary.AgentBoardReply"/>, or one
/// boundary refusal, a <see cref="Welsabex.Boundary.BoundaryError"/>.
/// The same two-case shape as
/// <see cref="AttachOutcome"/> and <see cref="AgentSpeakOutcome"/>,
/// with a payload.
/// </summary>
public abstract record AgentBoardOutcome
{
    /// <summary>
    /// Private, so only types nested in this record can chain to this constructor. Loaded and
    /// Refused are nested, so they can. This keeps them the two cases that callers can hand to
    /// Match. A new case would need its own Match override choosing one delegate.
    /// </summary>
    private AgentBoardOutcome() { }

    /// <summary>
    /// The host agent replied with its board.
    /// </summary>
    public sealed record Loaded(Welsabex.Boundary.AgentBoardReply Reply) : AgentBoardOutcome
    {
        /// <inheritdoc/>
        public override T Match<T>(Func<Welsabex.Boundary.AgentBoardReply, T> loaded, Func<Welsabex.Boundary.BoundaryError, T> refused) => loaded(Reply);
    }

    /// <summary>
    /// The agent could not be asked; the boundary's own answer.
    /// </summary>
    public sealed record Refused(Welsabex.Boundary.BoundaryError Error) : AgentBoardOutcome
    {
        /// <inheritdoc/>
        public override T Match<T>(Func<Welsabex.Boundary.AgentBoardReply, T> loaded, Func<Welsabex.Boundary.BoundaryError, T> refused) => refused(Error);
    }

    /// <summary>
    /// Calls <paramref name="loaded"/> or <paramref name="refused"/>,
    /// whichever case this outcome is, and returns its result.
    /// </summary>
    public abstract T Match<T>(Func<Welsabex.Boundary.AgentBoardReply, T> loaded, Func<Welsabex.Boundary.BoundaryError, T> refused);
}
