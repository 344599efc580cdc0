using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// What binding one server project found on this computer amounts to. <c>Bound</c>'s id is Welsabex's own;
/// <c>Unbound</c> carries the walk failure that named the project, or none when no failure did.
/// </summary>
public abstract record CreatedBinding
{
    /// <summary>
    /// The private constructor means Bound and Unbound are the only cases, so Match covers every
    /// CreatedBinding.
    /// </summary>
    private CreatedBinding() { }

    public sealed record Bound(string ProjectId) : CreatedBinding
    {
        public override T Match<T>(Func<string, T> bound, Func<BoundaryError, T> unbound) => bound(ProjectId);
    }

    public sealed record Unbound(BoundaryError Why) : CreatedBinding
    {
        public override T Match<T>(Func<string, T> bound, Func<BoundaryError, T> unbound) => unbound(Why);
    }

    /// <summary>
    /// Callers must handle both cases. Unbound's argument may be null when no failure explained it.
    /// </summary>
    public abstract T Match<T>(Func<string, T> bound, Func<BoundaryError, T> unbound);
}

/// <summary>
/// Checks then binds, taking the event contract and the bound workspace's shape as data rather than
/// reading them through the seams.
/// </summary>
public static class SharedProjectCreationRules
{
    /// <summary>The event writer's contract version for a board mode: a layer board writes v2, a grid
    /// board v3.</summary>
    public static int EventContractVersion(SharedBoardMode mode) => mode switch
    {
        SharedBoardMode.Layer => 2,
        SharedBoardMode.Grid => 3,
        SharedBoardMode.Unknown => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not a board mode the server knows."),
    };

    /// <summary>What a reply acknowledged, when its first project has the board mode asked for and the
    /// contract version that mode writes. Null otherwise; the one-project guard is the caller's.</summary>
    public static SharedWorkspaceProjectSummary AcknowledgedProject(
        SharedWorkspaceWithProjects reply, SharedProjectRequest request)
    {
        // Only the first project is checked; an empty Projects list yields null.
        var project = reply.Projects.FirstOrDefault();
        // The check short-circuits. EventContractVersion runs only when a first project exists and
        // its board mode equals the request's. If both are Unknown, it throws instead of returning
        // null.
        return project is not null &&
               project.BoardMode == request.BoardMode &&
               project.EventContractVersion == EventContractVersion(request.BoardMode)
            ? project
            : null;
    }

    /// <summary>
    /// The server's codes for the refusals Welsabex can sharpen. A definite refusal whose code is not
    /// listed here is plainly <c>Refused</c>.
    /// </summary>
    private static readonly FrozenDictionary<string, SharedProjectCreationFailure> Codes =
        new Dictionary<string, SharedProjectCreationFailure>(StringComparer.Ordinal)
        {
            ["WORKSPACE_LIMIT"] = SharedProjectCreationFailure.WorkspaceLimit,
            ["COLLECTIVE_PROJECTS_DISABLED"] = SharedProjectCreationFailure.CollectiveUnavailable,
            ["TEAM_NOT_FOUND"] = SharedProjectCreationFailure.TeamUnavailable,
            ["TEAM_CREATION_RESTRICTED"] = SharedProjectCreationFailure.TeamCreationRestricted,
            ["CREATION_ID_REUSED"] = SharedProjectCreationFailure.IntentConflict,
            ["CLIENT_UPDATE_REQUIRED"] = SharedProjectCreationFailure.ClientUpdateRequired,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// The contract's reading of a failed creation request: its status first, then, for a definite
    /// refusal, its code. Anything else may have landed.
    /// </summary>
    public static SharedProjectCreationFailure CaseFor(SharedApiException failure) =>
        failure.StatusCode switch
        {
            // The session was refused: expiry, whose message is for losing a session.
            401 => SharedProjectCreationFailure.SessionExpired,
            // The kind of trouble a retry in a moment ought to clear.
            408 or 425 or 429 => SharedProjectCreationFailure.TryAgain,
            _ when failure.IsDefiniteRefusal => Codes.TryGetValue(failure.Code ?? "", out var present)
                ? present
                : SharedProjectCreationFailure.Refused,
            _ => SharedProjectCreationFailure.MayHaveLanded,
        };

    /// <summary>
    /// Whether a failed creation keeps its intent, so that trying again with the same intent can still
    /// finish it. Refusals that retrying cannot change drop it.
    /// </summary>
    public static bool KeepsIntent(SharedProjectCreationFailure failure) => failure switch
    {
        SharedProjectCreationFailure.Unavailable
            or SharedProjectCreationFailure.InvalidRequest
            or SharedProjectCreationFailure.Busy
            or SharedProjectCreationFailure.WorkspaceLimit
            or SharedProjectCreationFailure.CollectiveUnavailable
            or SharedProjectCreationFailure.TeamUnavailable
            or SharedProjectCreationFailure.TeamCreationRestricted
            or SharedProjectCreationFailure.IntentConflict
            or SharedProjectCreationFailure.ClientUpdateRequired
            or SharedProjectCreationFailure.Refused => false,
        SharedProjectCreationFailure.SignedOut
            or SharedProjectCreationFailure.SessionExpired
            or SharedProjectCreationFailure.TryAgain
            or SharedProjectCreationFailure.MayHaveLanded
            or SharedProjectCreationFailure.InvalidReply
            or SharedProjectCreationFailure.NotBound
            or SharedProjectCreationFailure.OpenRefused
            or SharedProjectCreationFailure.NotRecorded
            or SharedProjectCreationFailure.Superseded
            or SharedProjectCreationFailure.StorageFailed => true,
    };

    /// <summary>
    /// Whether a creation's reported outcome clears the intent: a creation that reported created has
    /// ended, and a failed one clears it unless it keeps it.
    /// </summary>
    public static bool ClearsIntent(SharedProjectCreationOutcome outcome) =>
        outcome.Match(
            _ => true,
            failed => !failed.KeepsIntent);

    /// <summary>The creation contract's answer for a failed session.</summary>
    public static SharedProjectCreationFailure CaseForSession(AuthError error) => error.Match(
        () => SharedProjectCreationFailure.SignedOut,
        () => SharedProjectCreationFailure.TryAgain,
        () => SharedProjectCreationFailure.SignedOut,
        (status, _) => status == 401
            ? SharedProjectCreationFailure.SessionExpired
            : SharedProjectCreationFailure.TryAgain,
        _ => SharedProjectCreationFailure.TryAgain,
        () => SharedProjectCreationFailure.SignedOut,
        _ => SharedProjectCreationFailure.SignedOut,
        () => SharedProjectCreationFailure.SessionExpired,
        _ => SharedProjectCreationFailure.SignedOut);

    /// <summary>
    /// Turns a failure into the sentence shown to the user. All twenty failures have an arm, so a
    /// member added later throws SwitchExpressionException here until it gets one. For the server's
    /// refusals, a null, empty or whitespace sentence falls back to the Refused copy, even when the
    /// code was more specific, such as WorkspaceLimit.
    /// </summary>
    public static string MessageFor(SharedProjectCreationFailure failure, string serverSentence) => failure switch
    {
        // The server's refusals show the server's own sentence when it gave one.
        SharedProjectCreationFailure.WorkspaceLimit or
        SharedProjectCreationFailure.CollectiveUnavailable or
        SharedProjectCreationFailure.TeamUnavailable or
        SharedProjectCreationFailure.TeamCreationRestricted or
        SharedProjectCreationFailure.IntentConflict or
        SharedProjectCreationFailure.ClientUpdateRequired or
        SharedProjectCreationFailure.Refused =>
            string.IsNullOrWhiteSpace(serverSentence) ? SharedProjectCreationCopy.Refused : serverSentence,
        SharedProjectCreationFailure.Unavailable => SharedProjectCreationCopy.Unavailable,
        SharedProjectCreationFailure.InvalidRequest => SharedProjectCreationCopy.InvalidRequest,
        SharedProjectCreationFailure.StorageFailed => SharedProjectCreationCopy.StorageFailed,
        SharedProjectCreationFailure.Busy => SharedProjectCreationCopy.Busy,
        SharedProjectCreationFailure.SignedOut => SharedProjectCreationCopy.SignedOut,
        SharedProjectCreationFailure.SessionExpired => SharedProjectCreationCopy.SessionExpired,
        SharedProjectCreationFailure.TryAgain => SharedProjectCreationCopy.TryAgain,
        SharedProjectCreationFailure.MayHaveLanded => SharedProjectCreationCopy.MayHaveLanded,
        SharedProjectCreationFailure.InvalidReply => SharedProjectCreationCopy.InvalidReply,
        SharedProjectCreationFailure.NotBound => SharedProjectCreationCopy.NotBound,
        SharedProjectCreationFailure.OpenRefused => SharedProjectCreationCopy.OpenRefused,
        SharedProjectCreationFailure.NotRecorded => SharedProjectCreationCopy.NotRecorded,
        SharedProjectCreationFailure.Superseded => SharedProjectCreationCopy.Superseded,
    };

    /// <summary>
    /// The local record for a server project, made for a creation this computer just asked for. When
    /// none is bound, the walk's own failure, or the failure that names the unbound project, says why.
    /// </summary>
    public static CreatedBinding FindBinding(
        IReadOnlyList<SharedProjectSync> bound, BindingWalkReport walkThisAttempt,
        Guid workspaceId, Guid serverProjectId)
    {
        // Compares parsed Guids, not text, so ids that differ only in letter case or Guid format
        // still match. A stored id that does not parse never matches.
        static bool Names(string workspace, string project, Guid w, Guid p) =>
            Guid.TryParse(workspace, out var wGot) && wGot == w &&
            Guid.TryParse(project, out var pGot) && pGot == p;

        // A null list of bound projects is treated as empty, so the result is Unbound. When
        // several records name the same pair, the first one wins.
        var project = bound?.FirstOrDefault(p =>
            Names(p.WorkspaceId, p.ServerProjectId, workspaceId, serverProjectId));
        if (project is not null) return new CreatedBinding.Bound(project.Id);

        // Unbound's reason is null when no walk report was passed, or when the walk succeeded but
        // no failure names the project.
        return new CreatedBinding.Unbound(
            walkThisAttempt?.Match<BoundaryError>(
                error => error,
                walked =>
                {
                    // A successful walk can still leave projects unbound. The failure is found
                    // through the unbound record's local Id, not through the server ids.
                    var unbound = walked.Projection.UnboundProjects.FirstOrDefault(p =>
                        Names(p.WorkspaceId, p.ServerProjectId, workspaceId, serverProjectId));
                    // The project is neither bound nor listed as unbound, so no failure can be
                    // tied to it.
                    if (unbound is null) return null;

                    // Ids are compared with ordinal, case-sensitive matching. If several failures
                    // name the project, the first one's error is used.
                    return walked.Failures.FirstOrDefault(f =>
                        string.Equals(f.ProjectId, unbound.Id, StringComparison.Ordinal))?.Error;
                }));
    }
}

/// <summary>The copy a creation's outcome wears, in one place: the form, the limits, and every fallback
/// a reply's kind can dictate.</summary>
public static class SharedProjectCreationCopy
{
    public const string NameRequired = "Enter a project name.";
    public const string UnknownBoard = "Choose a board for the project.";
    public const string UnknownOwner = "Choose who owns the project.";

    /// <summary>
    /// The interpolation has an int placeholder, so this cannot be a const and is computed once at
    /// type initialisation, e.g. "A project name is at most 255 characters."
    /// </summary>
    public static readonly string NameTooLong = $"A project name is at most {WorkspacesClient.MaxNameRunes} characters.";
    public const string InvalidRequest = "That project could not be created as asked.";
    public const string Unavailable = "Shared projects are not available here.";
    /// <summary>
    /// Keeps the intent as well: nothing was sent, so retrying with the same intent cannot create a
    /// second project.
    /// </summary>
    public const string StorageFailed =
        "Welsabex could not save this request on this computer, so nothing was sent. Try again.";
    public const string Busy = "A shared project is already being created.";
    public const string SignedOut = "Shared workspace actions require a signed-in online session.";
    /// <summary>
    /// Used both for a 401 reply to the creation request and for a session error that
    /// CaseForSession maps to expiry.
    /// </summary>
    public const string SessionExpired = "Your session has expired. Please sign in again.";
    // The server's own sentence outranks this in display; this is the fallback where there is none.
    public const string Refused = "The server refused to create the shared project.";
    /// <summary>
    /// TryAgain is also the answer for 408, 425 and 429 statuses and for most session faults. It
    /// keeps the intent, so the retry reuses it.
    /// </summary>
    public const string TryAgain = "Creating the shared project did not go through. Try again in a moment.";
    /// <summary>
    /// Every failure whose copy ends with "try again to finish" keeps its intent in KeepsIntent, so
    /// the retry can complete the same creation instead of starting a new one.
    /// </summary>
    public const string MayHaveLanded =
        "Creating the shared project did not finish. It may have been created; try again to finish.";
    public const string InvalidReply =
        "The server's reply did not match the project that was asked for. Try again to finish.";
    public const string NotBound =
        "The shared project was created but could not be added to this computer. Try again to finish.";
    public const string OpenRefused =
        "The shared project was created, but it could not be opened. Try again to open it.";

    public const string NotRecorded =
        "The shared project was created and opened, but Welsabex could not finish recording it on this computer. Try again to finish.";

    /// <summary>
    /// Superseded keeps its intent in KeepsIntent, though this copy offers no retry.
    /// </summary>
    public const string Superseded = "The account changed before the project was created.";
}
