using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace Welsabex.SharedApi;

/// <summary>Every code the brief and proposal surfaces speak.</summary>
public static class BriefCodes
{
    /// <summary>The wire and storage spelling of each code.</summary>
    public static ImmutableDictionary<string, BriefCode> Spellings { get; } =
        new Dictionary<string, BriefCode>(StringComparer.Ordinal)
        {
            ["BRIEF_OWNER_REQUIRED"] = BriefCode.BriefOwnerRequired,
            ["BRIEF_REVISION_CONFLICT"] = BriefCode.BriefRevisionConflict,
            ["INVALID_BRIEF_DOCUMENT"] = BriefCode.InvalidBriefDocument,
            ["INVALID_BRIEF_SETTINGS"] = BriefCode.InvalidBriefSettings,
            ["UNKNOWN_BRIEF_ID"] = BriefCode.UnknownBriefId,
            ["DUPLICATE_MACHINE_NAME"] = BriefCode.DuplicateMachineName,
            ["SPRINTS_OFF"] = BriefCode.SprintsOff,
            ["SPRINTS_STILL_OPEN"] = BriefCode.SprintsStillOpen,
            ["SPRINT_HAS_RUNNING_WORK"] = BriefCode.SprintHasRunningWork,
            ["SPRINT_NOT_OPEN"] = BriefCode.SprintNotOpen,
            ["UNKNOWN_SPRINT"] = BriefCode.UnknownSprint,
            ["INVALID_TIME_ZONE"] = BriefCode.InvalidTimeZone,
            ["INVALID_SPRINT_DATES"] = BriefCode.InvalidSprintDates,
            ["TASK_IN_CLOSED_SPRINT"] = BriefCode.TaskInClosedSprint,
            ["TASK_ATTEMPT_RUNNING"] = BriefCode.TaskAttemptRunning,
            ["TASK_ALREADY_COMPLETE"] = BriefCode.TaskAlreadyComplete,
            ["TASK_IN_TECH_DEBT"] = BriefCode.TaskInTechDebt,
            ["TASK_OWNER_REQUIRED"] = BriefCode.TaskOwnerRequired,
            ["TASK_CLAIMED_USE_RELEASE_REQUEST"] = BriefCode.TaskClaimedUseReleaseRequest,
            ["TASK_NOT_FOUND"] = BriefCode.TaskNotFound,
            ["ALREADY_IN_TECH_DEBT"] = BriefCode.AlreadyInTechDebt,
            ["NOT_IN_TECH_DEBT"] = BriefCode.NotInTechDebt,
            ["ALREADY_ENROLLED"] = BriefCode.AlreadyEnrolled,
            ["KIND_CONFLICT"] = BriefCode.KindConflict,
            ["IDEMPOTENCY_CONFLICT"] = BriefCode.IdempotencyConflict,
            ["COMMAND_INVALID"] = BriefCode.CommandInvalid,
            ["COMMAND_TOO_LARGE"] = BriefCode.CommandTooLarge,
            ["PROPOSAL_STALE"] = BriefCode.ProposalStale,
            ["PROPOSAL_NOT_OPEN"] = BriefCode.ProposalNotOpen,
            ["PROPOSAL_NOT_FOUND"] = BriefCode.ProposalNotFound,
            ["PROPOSAL_EMPTY"] = BriefCode.ProposalEmpty,
        }.ToImmutableDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Parses a code's wire or storage spelling; nothing else is
    /// <see cref="BriefCode.Unknown"/>.
    /// </summary>
    public static BriefCode Parse(string? raw) =>
        raw is not null && Spellings.TryGetValue(raw, out var code) ? code : BriefCode.Unknown;
}

/// <summary>
/// What a refused call is, one layer above <see cref="SharedApiException"/>:
/// whether it is a confirmed refusal or a transport failure, what one
/// sentence says, the full code for a lookup, and any observed detail.
/// </summary>
/// <param name="Code">The code this build recognizes; <see cref="BriefCode.Unknown"/> for anything else.</param>
/// <param name="RawCode">The code as the service said it, for a lookup said in full.</param>
/// <param name="Message">One sentence describing the refusal.</param>
/// <param name="IsDefinite">
/// Affirmative rejection, never inferred from a
/// status code and never from a class derived here.
/// </param>
/// <param name="IsTransport">
/// Every failure the transport itself observed.
/// </param>
/// <param name="StatusCode">The reached attempt's status, when reached.</param>
/// <param name="Running">The running count when a sprint still holds in-scope work.</param>
/// <param name="ConflictingSections">The sections a revision clash conflicts.</param>
/// <param name="CurrentRevision">The revision the proposal now stands at.</param>
public sealed record BriefRefusal(
    BriefCode Code,
    string? RawCode,
    string Message,
    bool IsDefinite,
    bool IsTransport,
    int? StatusCode,
    int? Running,
    ImmutableArray<BriefSectionKey> ConflictingSections,
    long? CurrentRevision)
{
    /// <summary>One service refusal, recognized or not.</summary>
    public static BriefRefusal From(SharedApiException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // Detail may be null or any JSON kind. Int and Strings read it only when it is an object.
        var detail = failure.Detail;
        // The count is read as a long and kept only within 0..int.MaxValue. Values like 3000000000
        // or -1 become null rather than wrapping or throwing.
        var running = Int(detail, "running");
        // Code is matched ordinally and case-sensitively, so "sprints_off" is Unknown. RawCode
        // keeps the spelling as received, so an unrecognized code still reaches the caller in
        // full.
        return new BriefRefusal(
            BriefCodes.Parse(failure.Code),
            failure.Code,
            failure.Message,
            failure.IsDefiniteRefusal,
            failure.IsTransport,
            failure.StatusCode,
            running is >= 0 and <= int.MaxValue ? (int)running : null,
            BriefSectionKeys.FromWireList(Strings(detail, "conflicting_sections")),
            Int(detail, "current_revision"));
    }

    /// <summary>A client-side refusal that never reached the service.</summary>
    public static BriefRefusal Unreached(string message) => new(
        BriefCode.Unknown, null, message, IsDefinite: false,
        IsTransport: true, null, null, [], null);

    /// <summary>
    /// This returns null when the detail is absent or not an object, when the member is missing or
    /// not a number, or when the number is not a whole value that fits in a long, e.g. 2.5 or 1e30.
    /// </summary>
    private static long? Int(JsonElement? detail, string name) =>
        detail is { ValueKind: JsonValueKind.Object } root
        && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var result)
            ? result
            : null;

    /// <summary>
    /// A missing or non-array member gives an empty array, never a default one. Non-string items
    /// are skipped, so ["goals", 3, null] yields ["goals"]. Since the kind was checked first,
    /// GetString is never null here.
    /// </summary>
    private static ImmutableArray<string> Strings(JsonElement? detail, string name) =>
        detail is { ValueKind: JsonValueKind.Object } root
        && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Array
            ? [.. value.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)]
            : [];
}
