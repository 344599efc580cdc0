using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The result of one guarded reload of the shared board: the typed boundary's own
/// AgentBoard recomputed over the stores the way this process reopens them.
/// </summary>
public abstract record SharedBoardOutcome
{
    /// <summary>
    /// Private, so only the nested Loaded and Refused records can derive, which keeps these two the
    /// only cases Match has to handle.
    /// </summary>
    private SharedBoardOutcome()
    {
    }

    public sealed record Loaded(SharedBoardSnapshot Snapshot) : SharedBoardOutcome
    {
        public override T Match<T>(Func<SharedBoardSnapshot, T> loaded, Func<BoundaryError, T> refused) => loaded(Snapshot);
    }

    public sealed record Refused(BoundaryError Error) : SharedBoardOutcome
    {
        public override T Match<T>(Func<SharedBoardSnapshot, T> loaded, Func<BoundaryError, T> refused) => refused(Error);
    }

    public abstract T Match<T>(Func<SharedBoardSnapshot, T> loaded, Func<BoundaryError, T> refused);

    /// <summary>The recomputed board, or null when the reload was refused.</summary>
    public AgentBoardReply? AgentBoard => Match(
        snapshot => snapshot.AgentBoard,
        _ => null);
}
