using System;
using System.Collections.Generic;
using System.Linq;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The agent page's applied board: not asked yet, the typed shell or server
/// fault, or the applied board together with its source. This is a closed
/// data type: construct the variant you mean; read it back by its shape with
/// <see cref="Match{T}(Func{T}, Func{Fault, T}, Func{Applied, T})" />. Pure
/// data.
/// </summary>
public abstract record AppliedAgentBoard
{
    /// <summary>
    /// Private so only Nothing, Fault and Applied can derive; a caller that handles all three Match
    /// branches covers every state.
    /// </summary>
    private AppliedAgentBoard()
    {
    }

    /// <summary>The shared not-asked-yet case.</summary>
    public static AppliedAgentBoard NotAsked { get; } = new Nothing();

    /// <summary>The current board; <c>null</c> unless the applied board is one.</summary>
    public AgentBoard? Current => Match<AgentBoard?>(
        notAsked: () => null,
        fault: _ => null,
        applied: applied => applied.Board);

    /// <summary>When the current board is ready, its ready availability; otherwise <c>null</c>.</summary>
    public AgentBoardAvailability.Ready? Ready => Current?.Availability as AgentBoardAvailability.Ready;

    /// <summary>
    /// Eliminate the board by its shape: not asked yet, the fault, or the
    /// applied board with its source.
    /// </summary>
    public abstract T Match<T>(
        Func<T> notAsked,
        Func<Fault, T> fault,
        Func<Applied, T> applied);

    /// <summary>The not-asked-yet case.</summary>
    private sealed record Nothing : AppliedAgentBoard
    {
        public override T Match<T>(
            Func<T> notAsked,
            Func<Fault, T> fault,
            Func<Applied, T> applied) =>
            notAsked();
    }

    /// <summary>
    /// A typed shell or server fault, carrying where the last attempt to reach
    /// fresh data stood when it surfaced.
    /// </summary>
    public sealed record Fault(string Reason, AgentBoardSource Source) : AppliedAgentBoard
    {
        /// <summary>
        /// A fault keeps its Source, so a failed load still reports where the last attempt stood.
        /// </summary>
        public override T Match<T>(
            Func<T> notAsked,
            Func<Fault, T> fault,
            Func<Applied, T> applied) =>
            fault(this);

        public void Deconstruct(out string Reason, out AgentBoardSource Source)
        {
            Reason = this.Reason;
            Source = this.Source;
        }
    }

    /// <summary>An applied board and the source it was applied from.</summary>
    public sealed record Applied(AgentBoard Board, AgentBoardSource Source) : AppliedAgentBoard
    {
        public override T Match<T>(
            Func<T> notAsked,
            Func<Fault, T> fault,
            Func<Applied, T> applied) =>
            applied(this);

        /// <summary>
        /// The order matches the positional parameters: Board first, then Source.
        /// </summary>
        public void Deconstruct(out AgentBoard Board, out AgentBoardSource Source)
        {
            Board = this.Board;
            Source = this.Source;
        }
    }
}

/// <summary>
/// The cards of a fresh board, taken from lanes whose content is either a
/// card list or a placeholder, and from a done lane holding the archive's
/// cards or a placeholder.
/// </summary>
public static class AgentCards
{
    /// <summary>
    /// Every card of the board: backlog, then in progress, then — when the
    /// done lane is the archive's cards — those cards; nothing when it is the
    /// placeholder.
    /// </summary>
    public static IEnumerable<AgentCard> Of(AgentReadyBoard board)
    {
        // This method is not an iterator, so a null board throws at the call rather than on first
        // enumeration.
        ArgumentNullException.ThrowIfNull(board);

        var lanes = board.Lanes;
        // The lane order is fixed: backlog, then in progress, then done. Done cards are taken from
        // their archive entries through Card. A board whose lanes are all placeholders yields an
        // empty sequence.
        return Cards(lanes.Backlog.Content)
            .Concat(Cards(lanes.InProgress.Content))
            .Concat(lanes.Done.Content.Match(
                archive => archive.Select(card => card.Card),
                _ => Enumerable.Empty<AgentCard>()));
    }

    /// <summary>
    /// A placeholder contributes an empty sequence rather than null, so Concat always gets a
    /// source.
    /// </summary>
    private static IEnumerable<AgentCard> Cards(AgentLaneContent<AgentCard> content) =>
        content.Match(
            cards => cards,
            _ => Enumerable.Empty<AgentCard>());
}
