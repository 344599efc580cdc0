/*
 * Models each shell write as one of a fixed set of nested records that share a command id.
 */
using System;
using System.Collections.Immutable;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The writes the shell is willing to issue. Each carries its command id.</summary>
public abstract record BriefWrite
{
    /// <summary>
    /// Private, so only the records nested here can derive from it, which keeps the set of write
    /// kinds closed.
    /// </summary>
    private BriefWrite()
    {
    }

    /// <summary>
    /// Because it is required, every construction of a nested record must set it in an object
    /// initializer.
    /// </summary>
    public required Guid CommandId { get; init; }

    public sealed record Sections(
        long BaseRevision,
        ImmutableArray<BriefSection> Written,
        string Reason) : BriefWrite;

    public sealed record Start(SprintStart Body) : BriefWrite;

    public sealed record EditSprint(Guid SprintId, SprintEdit Body) : BriefWrite;

    public sealed record EndSprint(Guid SprintId) : BriefWrite;

    public sealed record ReopenSprint(Guid SprintId, DateOnly? Ends) : BriefWrite;
}
