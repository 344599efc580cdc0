using System.Collections.Immutable;

namespace Welsabex.SharedApi;

/// <summary>
/// The open sprint: its dates, time zone and work week, who started it, and who last
/// changed its dates.
/// </summary>
public sealed record OpenSprint(
    Guid Id,
    int Number,
    string Goal,
    DateOnly Starts,
    DateOnly Ends,
    string TimeZone,
    ImmutableArray<string> WorkWeek,
    string StartedBy,
    string DatesChangedBy);

/// <summary>
/// A timeframe in the project's history: the dates it covered, when it closed, and
/// who ended it.
/// </summary>
public sealed record ClosedSprint(
    Guid Id,
    int Number,
    string Goal,
    DateOnly Starts,
    DateOnly Ends,
    DateTimeOffset ClosedAt,
    string EndedBy);
