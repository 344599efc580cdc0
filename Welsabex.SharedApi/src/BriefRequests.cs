namespace Welsabex.SharedApi;

/// <summary>Resolved settings for the caller's workspace.</summary>
/// <param name="WorksInSprints">False means free work: no tracked sprint.</param>
/// <param name="Coordinate">Who may stand as coordinator.</param>
/// <param name="Propose">Who may pick up an explicitly addressed task.</param>
public sealed record BriefSettings(bool WorksInSprints, AgentRule Coordinate, AgentRule Propose);

/// <summary>Explicit sprint metadata for Start a sprint.</summary>
/// <param name="Starts">First date.</param>
/// <param name="Ends">Last date.</param>
/// <param name="TimeZone">The user's IANA zone.</param>
/// <param name="Goal">The committed outcome.</param>
/// <param name="Impact">Done-for-users result.</param>
/// <param name="BaseRevision">Sync revision from the briefing.</param>
public sealed record SprintStart(
    DateOnly Starts,
    DateOnly Ends,
    string TimeZone,
    string Goal,
    string Impact,
    long? BaseRevision);

/// <summary>Partial metadata edit for an existing sprint.</summary>
/// <param name="Goal">New goal, or none.</param>
/// <param name="Impact">New impact, or none.</param>
/// <param name="BaseRevision">Sync revision from the briefing.</param>
/// <param name="Dates">Both new dates, or none.</param>
public sealed record SprintEdit(
    string? Goal,
    string? Impact,
    long? BaseRevision,
    (DateOnly Starts, DateOnly Ends)? Dates)
{
    /// <summary>
    /// BaseRevision is not counted, so an edit that carries only a revision is empty.
    /// </summary>
    public bool IsEmpty => Goal is null && Impact is null && !Dates.HasValue;
}

/// <summary>Choices for Change how a workspace works (write command).</summary>
/// <param name="WorksInSprints">True tracked, false free, none unchanged.</param>
/// <param name="Coordinate">Rule for Coordinate, or none.</param>
/// <param name="Propose">Rule for Propose, or none.</param>
/// <param name="ClearCoordinator">True vacates the sprint; does not switch to free.</param>
/// <param name="Start">Starts a sprint in the carried workspace; set together with WorksInSprints on free work.</param>
/// <param name="WithUnfinishedTasks">Carry unfinished backlog across closures:
/// <c>false</c> carries none, <c>true</c> carries every item.</param>
public sealed record BriefSettingsWrite
{
    /// <summary>
    /// Null leaves the mode unchanged.
    /// </summary>
    public bool? WorksInSprints { get; init; }
    /// <summary>
    /// Null keeps the current rule.
    /// </summary>
    public AgentRule? Coordinate { get; init; }
    public AgentRule? Propose { get; init; }
    /// <summary>
    /// Not nullable: when omitted it is false, so the coordinator stays.
    /// </summary>
    public bool ClearCoordinator { get; init; }
    /// <summary>
    /// Null starts no sprint.
    /// </summary>
    public SprintStart? Start { get; init; }
    /// <summary>
    /// Not nullable: when omitted it is false, so no unfinished items are carried.
    /// </summary>
    public bool WithUnfinishedTasks { get; init; }
}
