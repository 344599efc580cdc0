/*
 * Holds one parsed brief: revisions, sections, sprint lists and write permission, with lookups of
 * a sprint by id.
 */
using System.Collections.Immutable;
using System.Linq;

namespace Welsabex.SharedApi;

public sealed record BriefRead
{
    public required long DocumentRevision { get; init; }
    public required long BriefRevision { get; init; }
    public required BriefDocument Sections { get; init; }
    public required bool WorksInSprints { get; init; }
    public required ImmutableArray<OpenSprint> SprintsOpen { get; init; }
    public required ImmutableArray<ClosedSprint> SprintsClosed { get; init; }
    public required bool CanWrite { get; init; }
    /// <summary>
    /// False only when both sprint arrays are empty.
    /// </summary>
    public bool HasEverHadASprint => !SprintsOpen.IsEmpty || !SprintsClosed.IsEmpty;

    /// <summary>
    /// Linear search; returns the first match, or null.
    /// </summary>
    public OpenSprint? Open(Guid id) => SprintsOpen.FirstOrDefault(sprint => sprint.Id == id);
    public ClosedSprint? Closed(Guid id) => SprintsClosed.FirstOrDefault(sprint => sprint.Id == id);
}
