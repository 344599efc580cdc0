/*
 * Twenty ways that creating a shared project can fail; Unavailable is zero, so an unset value
 * reads as Unavailable.
 */
namespace Welsabex.App.Shell;

public enum SharedProjectCreationFailure
{
    Unavailable,
    InvalidRequest,
    StorageFailed,
    Busy,
    SignedOut,
    SessionExpired,
    WorkspaceLimit,
    CollectiveUnavailable,
    TeamUnavailable,
    TeamCreationRestricted,
    IntentConflict,
    ClientUpdateRequired,
    Refused,
    TryAgain,
    MayHaveLanded,
    InvalidReply,
    NotBound,
    OpenRefused,
    NotRecorded,
    Superseded
}
