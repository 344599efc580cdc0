namespace Welsabex.App.Shell;

using System.Text.Json;
using Welsabex.SharedApi;

public enum BriefCommandKind
{
    Sections,
    Start,
    Edit,
    End,
    Reopen,
    Settings,
    Proposal,
}

public enum BriefConflictChoice
{
    Mine,
    Theirs,
}

public enum BriefNotSent
{
    SignedOut,
    NoAccess,
    Unavailable,
    UpdateRequired,
    Other,
}

/// <summary>
/// Fits is the zero value, so an unassigned verdict reads as fitting.
/// </summary>
public enum BriefTextVerdict
{
    Fits,
    TooLong,
    ControlCharacter,

    // The limits' names for the same verdicts.
    Admit = Fits,
    OverLimit = TooLong,
}

public enum BriefTheirsWait
{
    None,
    Reading,
    Unread,

    // The page's names: reading again on its own, or waiting to be asked.
    Loading = Reading,
    Retrying = Reading,
    Failed = Unread,
    Manual = Unread,
}
