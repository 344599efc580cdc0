using System;
using System.Collections.Generic;

namespace Welsabex.Boundary;

using System.Text.Json.Serialization;

/// <summary>Stable output for <c>SprintV1::ClosedSprintTasks</c>.</summary>
/// <param name="Done">Tasks whose sprint disposition was <c>VerifiedAndClosed</c>.</param>
/// <param name="SprintId">The sprint the closed account is for.</param>
/// <param name="Unfinished">The remainder: tasks MOVED to the backlog, plus tasks settled without the task file moving — superseded or ruled out.</param>
public sealed record ClosedSprintTasks
{
    /// <summary>Tasks whose sprint disposition was <c>VerifiedAndClosed</c>.</summary>
    [JsonPropertyName("done")]
    public IReadOnlyList<string> Done
    {
        get => field;
        // A null assignment, including an explicit JSON null, is stored as an empty list, so Done
        // is never null.
        init => field = value ?? Array.Empty<string>();
    } = Array.Empty<string>();

    /// <summary>The sprint the closed account is for.</summary>
    [JsonPropertyName("sprintID")]
    public required string SprintId { get; init; }

    /// <summary>The remainder: tasks MOVED to the backlog, plus tasks settled without the task file moving — superseded or ruled out.</summary>
    [JsonPropertyName("unfinished")]
    public IReadOnlyList<string> Unfinished
    {
        get => field;
        // Same rule as Done: Unfinished reads as empty, never null, when the key is absent or
        // null.
        init => field = value ?? Array.Empty<string>();
    } = Array.Empty<string>();
}
