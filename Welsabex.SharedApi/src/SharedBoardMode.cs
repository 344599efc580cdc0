namespace Welsabex.SharedApi;

/// <summary>
/// The owner's agreed mode for the Board.
/// </summary>
public enum SharedBoardMode
{
    /// <summary>
    /// The zero value is Unknown, so a default mode is neither Personal nor Collective.
    /// </summary>
    Unknown,
    Personal,
    Collective,
    Layer,
    Grid,
    EmptyStart,
    ProposalQueue,
    TeamOwned,

    /// <summary>The shell's name for <see cref="Unknown"/>.</summary>
    Unspecified = Unknown
}
