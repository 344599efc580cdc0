using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// A written move whose resulting lane may not be known: the item, the lane it was
/// placed in when that is known, the notice to show, and the lanes the item may be in
/// (<see cref="MayBeIn"/>).
/// </summary>
public sealed record UnsureMove(string ItemId, WorkLane? Lane, SharedWritePresentation Notice)
{
    /// <summary>
    /// Defaults to empty rather than null, so a move built without After can be enumerated without
    /// a check.
    /// </summary>
    public IReadOnlyList<WorkLane> MayBeIn { get; init; } = Array.Empty<WorkLane>();

    /// <summary>
    /// The unsure move for a drawn move once the change is written. The lane is the
    /// move's target, unless the move finds its target and also has a candidate origin
    /// other than the target; then the lane is unknown. The item may be in any of the
    /// candidate origins or the target.
    /// </summary>
    public static UnsureMove After(DrawnMove move, SharedWritePresentation notice)
    {
        ArgumentNullException.ThrowIfNull(move);
        // The lane is unknown only when Finds(To) holds and some AlsoFrom lane differs from To. An
        // empty AlsoFrom, or one holding only To, keeps To as the lane.
        var claimedOrigin = move.Finds(move.To) && move.AlsoFrom.Any(lane => lane != move.To);
        // MayBeIn lists To last and keeps duplicates: AlsoFrom [A, B] with To B gives [A, B, B].
        return new UnsureMove(move.ItemId, claimedOrigin ? null : move.To, notice)
        {
            MayBeIn = [.. move.AlsoFrom, move.To]
        };
    }
}
