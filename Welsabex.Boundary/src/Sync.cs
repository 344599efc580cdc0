using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The state of one sync: the projects it reached, the projects not yet
/// bound locally, the active project and the freshness of the snapshot.
/// </summary>
public sealed record SyncSession
{
    /// <summary>
    /// The field starts as the empty array, so a document that omits the property still reads as
    /// empty without calling the setter.
    /// </summary>
    private readonly IReadOnlyList<SharedProjectSync> _projects =
        Array.Empty<SharedProjectSync> ();

    /// <summary>
    /// This starts empty for the same reason as _projects: an omitted property never leaves a null.
    /// </summary>
    private readonly IReadOnlyList<UnboundSharedProject> _unboundProjects =
        Array.Empty<UnboundSharedProject> ();

    /// <summary>
    /// This default covers an omitted property, and the init setter covers an explicit null. Each
    /// session gets its own default cadence instance.
    /// </summary>
    private readonly SyncCadence _cadence = new SyncCadence ();

    /// <summary>
    /// The projects visible to the signed-in person. Never null: a missing
    /// value becomes an empty list.
    /// </summary>
    [JsonPropertyName ("projects")]
    public IReadOnlyList<SharedProjectSync> Projects
    {
        get => _projects;
        // An explicit JSON null reaches this setter as null. Coalescing here keeps the never-null
        // rule for both deserialized and object-initializer values.
        init => _projects = value ?? Array.Empty<SharedProjectSync> ();
    }

    /// <summary>
    /// Shared projects not bound to a local repository yet. Never null: a
    /// missing value becomes an empty list.
    /// </summary>
    [JsonPropertyName ("unboundProjects")]
    public IReadOnlyList<UnboundSharedProject> UnboundProjects
    {
        get => _unboundProjects;
        // This follows the same rule as Projects, so an explicit null becomes the shared empty
        // array instead of being stored.
        init => _unboundProjects = value ?? Array.Empty<UnboundSharedProject> ();
    }

    /// <summary>
    /// The identifier of the active shared project, when one was included.
    /// It may have no matching entry in <see cref="Projects"/>.
    /// </summary>
    [JsonPropertyName ("activeProjectID")]
    public string? ActiveProjectId { get; init; }

    /// <summary>
    /// The unclaimed-task count for the signed-in person, or null when it
    /// was not resolved.
    /// </summary>
    [JsonPropertyName ("availableCount")]
    public int? AvailableCount { get; init; }

    /// <summary>
    /// <see cref="AvailableCount"/> when the active project requires a claim
    /// to move and the count is known and not negative; otherwise null.
    /// </summary>
    [JsonIgnore]
    public int? AvailableOnFocusedBoard
    {
        // This recomputes ActiveProject on every read, which scans Projects again, so the result
        // always follows the current init values.
        get
        {
            // Both tests also absorb nulls. "is true" fails when there is no active project, and
            // "is >= 0" fails for a null count. For example, a count of 3 on a claim-required
            // board yields 3, while -1 or null yields null.
            if (ActiveProject?.RequiresClaimToMove is true &&
                AvailableCount is >= 0)
                return AvailableCount;
            return null;
        }
    }

    /// <summary>
    /// Whether this snapshot is current or came from the last good cache.
    /// Idle with no reason by default.
    /// </summary>
    [JsonPropertyName ("freshness")]
    public SyncFreshness Freshness { get; init; } = SyncFreshness.Idle.Nothing;

    /// <summary>
    /// The sync cadence. Never null: a missing value becomes the default
    /// cadence.
    /// </summary>
    [JsonPropertyName ("cadence")]
    public SyncCadence Cadence
    {
        get => _cadence;
        // A null here gets a fresh default cadence rather than a shared one.
        init => _cadence = value ?? new SyncCadence ();
    }

    /// <summary>
    /// The number of cached events awaiting a push, when reported.
    /// </summary>
    [JsonPropertyName ("cachedEventCount")]
    public int? CachedEventCount { get; init; }

    /// <summary>
    /// Local path of the cached event log, when reported.
    /// </summary>
    [JsonPropertyName ("localEventLogPath")]
    public string? LocalEventLogPath { get; init; }

    /// <summary>
    /// Latest server sequence, when reported.
    /// </summary>
    [JsonPropertyName ("serverLatestSequence")]
    public int? ServerLatestSequence { get; init; }

    /// <summary>
    /// The identity of the person this sync was made for, when reported.
    /// </summary>
    [JsonPropertyName ("viewerPersonID")]
    public string? ViewerPersonId { get; init; }

    /// <summary>
    /// The active entry of <see cref="Projects"/>, or null when the active
    /// identifier is absent from the snapshot.
    /// </summary>
    [JsonIgnore]
    public SharedProjectSync? ActiveProject =>
        ActiveProjectId is null ?
            null :
            Projects.FirstOrDefault (project => project.Id == ActiveProjectId);
}

/// <summary>
/// How current a sync snapshot is.
/// </summary>
[JsonConverter (typeof (SyncFreshnessConverter))]
public abstract record SyncFreshness
{
    /// <summary>
    /// The private constructor means only the nested cases can derive from this type. That keeps
    /// Match exhaustive: every instance is one of the five cases below.
    /// </summary>
    private SyncFreshness ()
    {
    }

    /// <summary>The device is up to date since the given instant.</summary>
    public sealed record UpToDate (DateTimeOffset Since) : SyncFreshness
    {
        /// <summary>
        /// Each case invokes only its own handler and ignores the other four, so callers must
        /// supply all five.
        /// </summary>
        public override T Match<T> (
            Func<DateTimeOffset, T> since,
            Func<string, T> offlineRetrying,
            Func<string, T> authorizationRejected,
            Func<string, T> idle,
            Func<string, SyncFreshnessDefect, T> unreadable) =>
            since (Since);

        /// <summary>
        /// "with { }" gives a shallow copy with equal values. The covariant return type lets
        /// callers keep the concrete case type without a cast.
        /// </summary>
        public override UpToDate Copy () => this with { };
    }

    /// <summary>
    /// A failed pull; the cache keeps being shown while retrying.
    /// </summary>
    public sealed record OfflineRetrying (string Message) : SyncFreshness
    {
        /// <summary>
        /// The message is passed through unchanged; this case never touches the cached projects.
        /// </summary>
        public override T Match<T> (
            Func<DateTimeOffset, T> since,
            Func<string, T> offlineRetrying,
            Func<string, T> authorizationRejected,
            Func<string, T> idle,
            Func<string, SyncFreshnessDefect, T> unreadable) =>
            offlineRetrying (Message);

        public override OfflineRetrying Copy () => this with { };
    }

    /// <summary>
    /// A failed pull whose rejection says the saved authorization is no
    /// longer accepted.
    /// </summary>
    public sealed record AuthorizationRejected (string Message) : SyncFreshness
    {
        public override T Match<T> (
            Func<DateTimeOffset, T> since,
            Func<string, T> offlineRetrying,
            Func<string, T> authorizationRejected,
            Func<string, T> idle,
            Func<string, SyncFreshnessDefect, T> unreadable) =>
            authorizationRejected (Message);

        public override AuthorizationRejected Copy () => this with { };
    }

    /// <summary>Idle, with an optional reason.</summary>
    public sealed record Idle (string? Reason) : SyncFreshness
    {
        /// <summary>Idle without a reason.</summary>
        public static Idle Nothing { get; } = new Idle ((string?) null);

        /// <summary>
        /// Idle.Nothing has a null Reason, so this handler can receive null.
        /// </summary>
        public override T Match<T> (
            Func<DateTimeOffset, T> since,
            Func<string, T> offlineRetrying,
            Func<string, T> authorizationRejected,
            Func<string, T> idle,
            Func<string, SyncFreshnessDefect, T> unreadable) =>
            idle (Reason!);

        public override Idle Copy () => this with { };
    }

    /// <summary>
    /// A phase of the sync failed with the given defect.
    /// </summary>
    public sealed record Unreadable (
        string Phase,
        SyncFreshnessDefect Defect) : SyncFreshness
    {
        /// <summary>
        /// This is the only case whose handler takes two values, the failed phase and its defect.
        /// </summary>
        public override T Match<T> (
            Func<DateTimeOffset, T> since,
            Func<string, T> offlineRetrying,
            Func<string, T> authorizationRejected,
            Func<string, T> idle,
            Func<string, SyncFreshnessDefect, T> unreadable) =>
            unreadable (Phase, Defect);

        public override Unreadable Copy () => this with { };
    }

    /// <summary>Projects the case onto the matching function.</summary>
    public abstract T Match<T> (
        Func<DateTimeOffset, T> since,
        Func<string, T> offlineRetrying,
        Func<string, T> authorizationRejected,
        Func<string, T> idle,
        Func<string, SyncFreshnessDefect, T> unreadable);

    /// <summary>Returns a copy of this case.</summary>
    public abstract SyncFreshness Copy ();
}
