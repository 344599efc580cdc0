using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Server-owned sync timing. A client that
/// cannot resolve it keeps its conservative default.
/// </summary>
public sealed record SyncCadence
{
    /// <summary>
    /// Zero when the server omits it; DeltaPollInterval then yields null, so the client keeps its
    /// default.
    /// </summary>
    [JsonPropertyName("deltaPollIntervalSeconds")] public double DeltaPollIntervalSeconds { get; init; }
    [JsonPropertyName("tickIntervalSeconds")] public double TickIntervalSeconds { get; init; }

    /// <summary>
    /// Values under one second, non-finite or overflowing come back null rather than a zero
    /// interval.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? DeltaPollInterval => Positive(DeltaPollIntervalSeconds);

    /// <summary>
    /// Same rule as DeltaPollInterval: 0.5 gives null, 30 gives thirty seconds.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? TickInterval => Positive(TickIntervalSeconds);

    /// <summary>
    /// How long a pending shared opaque edit may accumulate before its
    /// committing token is issued. Server-owned so every
    /// client coalesces and flushes on the same rhythm; <c>null</c> from a
    /// server that does not supply it means the client's own conservative
    /// default stands, exactly as for the other cadence fields.
    /// </summary>
    [JsonPropertyName("sharedEditCommitSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SharedEditCommitSeconds { get; init; }

    /// <summary>The usable commit window, or null when the server supplied
    /// none or an unusable one (non-finite, sub-millisecond, absurd) — which
    /// the client must treat as "no window", never as a zero-length one.</summary>
    [JsonIgnore]
    public TimeSpan? SharedEditCommitWindow =>
        SharedEditCommitSeconds is { } seconds && double.IsFinite(seconds)
            && seconds >= 0.001 && seconds < TimeSpan.MaxValue.TotalSeconds
            && TimeSpan.FromSeconds(seconds) is { } window
            && window >= TimeSpan.FromMilliseconds(1)
            ? window : null;

    /// <summary>
    /// Shared guard for the required cadence fields; the one-second floor is stricter than the
    /// commit window's one-millisecond floor.
    /// </summary>
    private static TimeSpan? Positive(double seconds)
    {
        // Reject NaN and infinities, anything sub-second (a zero TimeSpan
        // would spin a poll loop), and anything TimeSpan.FromSeconds would
        // overflow on — a hostile payload must not crash the ticker.
        if (!double.IsFinite(seconds) || seconds < 1 || seconds >= TimeSpan.MaxValue.TotalSeconds)
        {
            // Null means "use the client default", never "poll immediately".
            return null;
        }
        var interval = TimeSpan.FromSeconds(seconds);
        // Second check that the converted interval is a positive span after rounding to ticks.
        return interval.Ticks > 0 ? interval : null;
    }
}
