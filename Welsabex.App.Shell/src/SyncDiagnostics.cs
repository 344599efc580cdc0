using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What the signed-in view shows about the synchronization of its own cache — the bit of the old
/// Syncing status tab that is still about the person’s own work rather than the service’s.
/// Connection synchronization and web-app version used to sit here; they describe the service, not
/// the person’s cache, and they now live in About.
/// </summary>
public sealed record SyncDiagnostics
{
    /// <summary>Every certified event the local cache holds, before the person’s own view of a brief is
    /// decoded from them — which is why the tasks view reads exactly this many.</summary>
    public int? CachedEvents { get; init; }

    public string? LocalEventLogPath { get; init; }

    /// <summary>The event sequence the service acknowledged last. Where it stands against
    /// <see cref="CachedEvents"/> is how to tell that the two have parted ways.</summary>
    public int? ServerLatestSequence { get; init; }

    public string? ViewerPersonId { get; init; }

    /// <summary>
    /// Empty only when all four are null. A count or sequence of zero still counts as something to
    /// show.
    /// </summary>
    public bool IsEmpty
        => CachedEvents is null && LocalEventLogPath is null && ServerLatestSequence is null && ViewerPersonId is null;

    public static SyncDiagnostics? From(SyncSession sync)
    {
        ArgumentNullException.ThrowIfNull(sync);

        var diagnostics = new SyncDiagnostics
        {
            CachedEvents = sync.CachedEventCount,
            LocalEventLogPath = Trimmed(sync.LocalEventLogPath),
            ServerLatestSequence = sync.ServerLatestSequence,
            ViewerPersonId = Trimmed(sync.ViewerPersonId),
        };

        // Null instead of an empty record, so a caller can leave the section out entirely.
        return diagnostics.IsEmpty ? null : diagnostics;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, so it doesn't keep IsEmpty false. Any other text
    /// loses its surrounding spaces.
    /// </summary>
    private static string? Trimmed(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
