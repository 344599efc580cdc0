using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// ONE shared tick the windows adopt: a closed sum of resting, stepped and refused,
/// so every consumer handles each case through <see cref="Match{T}"/>.
/// </summary>
public abstract record SharedBoardTick
{
    /// <summary>
    /// Private, so only the three nested cases can derive from this record and Match stays
    /// exhaustive: no outside type can add a fourth case.
    /// </summary>
    private SharedBoardTick()
    {
    }

    /// <summary>Dispatch on the case this tick is.</summary>
    public abstract T Match<T>(Func<SharedBoardRest, T> resting, Func<PollTick, T> stepped,
        Func<BoundaryError, T> refused);

    /// <summary>The shell is resting, and the reason why.</summary>
    public sealed record Resting(SharedBoardRest Reason) : SharedBoardTick
    {
        /// <summary>
        /// Each case calls exactly one of the three delegates with its own payload and returns that
        /// delegate's result.
        /// </summary>
        public override T Match<T>(Func<SharedBoardRest, T> resting, Func<PollTick, T> stepped,
            Func<BoundaryError, T> refused) => resting(Reason);
    }

    /// <summary>The network pass answered: the whole tick it produced.</summary>
    public sealed record Stepped(PollTick Tick) : SharedBoardTick
    {
        public override T Match<T>(Func<SharedBoardRest, T> resting, Func<PollTick, T> stepped,
            Func<BoundaryError, T> refused) => stepped(Tick);
    }

    /// <summary>The pass was refused, with the boundary's error.</summary>
    public sealed record Refused(BoundaryError Error) : SharedBoardTick
    {
        public override T Match<T>(Func<SharedBoardRest, T> resting, Func<PollTick, T> stepped,
            Func<BoundaryError, T> refused) => refused(Error);
    }
}
