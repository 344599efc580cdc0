using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The result of one guarded shared-board write: the receiving agent's possibly changed
/// queue over the persisted store, or a core outcome Core already spoke itself, or a
/// runtime failure the app can fix by retrying.
/// </summary>
public abstract record SharedWriteOutcome
{
    /// <summary>
    /// Private, so only the three nested records can derive, and a Match caller covers every
    /// possible outcome.
    /// </summary>
    private SharedWriteOutcome()
    {
    }

    public sealed record Written(SharedBoardSnapshot Snapshot) : SharedWriteOutcome
    {
        public override T Match<T>(
        Func<SharedBoardSnapshot, T> written,
        Func<SharedBoardSnapshot, string, T> notDelivered,
        Func<BoundaryError, T> refused) => written(Snapshot);
    }

    /// <summary>
    /// Stored but not delivered, it still carries the board, so AgentBoard is set while
    /// CreatedItemId stays null.
    /// </summary>
    public sealed record NotDelivered(SharedBoardSnapshot Snapshot, string CoreMessage) : SharedWriteOutcome
    {
        public override T Match<T>(
        Func<SharedBoardSnapshot, T> written,
        Func<SharedBoardSnapshot, string, T> notDelivered,
        Func<BoundaryError, T> refused) => notDelivered(Snapshot, CoreMessage);
    }

    /// <summary>
    /// Only this case leaves both AgentBoard and CreatedItemId null.
    /// </summary>
    public sealed record Refused(BoundaryError Error) : SharedWriteOutcome
    {
        public override T Match<T>(
        Func<SharedBoardSnapshot, T> written,
        Func<SharedBoardSnapshot, string, T> notDelivered,
        Func<BoundaryError, T> refused) => refused(Error);
    }

    public abstract T Match<T>(
        Func<SharedBoardSnapshot, T> written,
        Func<SharedBoardSnapshot, string, T> notDelivered,
        Func<BoundaryError, T> refused);

    /// <summary>The new current item's identity for a Written handoff; otherwise null.</summary>
    public string? CreatedItemId => Match(
        snapshot => snapshot.CreatedItemId,
        (_, _) => null,
        _ => null);

    /// <summary>The recomputed board for either success case; null on a refused write.</summary>
    public AgentBoardReply? AgentBoard => Match(
        snapshot => snapshot.AgentBoard,
        (snapshot, _) => snapshot.AgentBoard,
        _ => null);
}
