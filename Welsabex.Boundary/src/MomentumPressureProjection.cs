/*
 * Declares the serialized shape of a momentum pressure view: one projection with headline counts,
 * per-person rows, label lists, empty-state text and explainer items, all as nested records. Each
 * property has an explicit JSON name, so renaming a C# property leaves the wire format unchanged,
 * but editing a JsonPropertyName string changes the key that readers see. Strings default to empty
 * and lists to empty arrays, so a property missing from incoming JSON stays non-null.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Record equality compares the list properties by reference, so two projections built separately
/// with equal list contents are not equal.
/// </summary>
public sealed record MomentumPressureProjection
{
    [JsonPropertyName("source")]
    public MomentumPressureSource Source { get; init; }

    [JsonPropertyName("scopeLabel")]
    public string ScopeLabel { get; init; } = "";

    /// <summary>
    /// Nothing here derives this flag from the counts or rows; it holds whatever value was set.
    /// </summary>
    [JsonPropertyName("isEmpty")]
    public bool IsEmpty { get; init; }

    [JsonPropertyName("stalledVisibleCount")]
    public int StalledVisibleCount { get; init; }

    [JsonPropertyName("tasksBlockingYouCount")]
    public int TasksBlockingYouCount { get; init; }

    [JsonPropertyName("tasksYoureBlockingCount")]
    public int TasksYoureBlockingCount { get; init; }

    [JsonPropertyName("personRows")]
    public IReadOnlyList<MomentumPressurePersonRow> PersonRows { get; init; } =
        Array.Empty<MomentumPressurePersonRow>();

    [JsonPropertyName("reasonCategories")]
    public IReadOnlyList<string> ReasonCategories { get; init; } = Array.Empty<string>();

    [JsonPropertyName("aggregateLabels")]
    public IReadOnlyList<string> AggregateLabels { get; init; } = Array.Empty<string>();

    [JsonPropertyName("emptyStateTitle")]
    public string EmptyStateTitle { get; init; } = "";

    [JsonPropertyName("emptyStateDetail")]
    public string EmptyStateDetail { get; init; } = "";

    [JsonPropertyName("explainerTitle")]
    public string ExplainerTitle { get; init; } = "";

    [JsonPropertyName("explainerItems")]
    public IReadOnlyList<MomentumPressureExplainerItem> ExplainerItems { get; init; } =
        Array.Empty<MomentumPressureExplainerItem>();
}

public sealed record MomentumPressurePersonRow
{
    /// <summary>
    /// No required modifier, so an unset ID stays an empty string rather than failing.
    /// </summary>
    [JsonPropertyName("personID")]
    public string PersonID { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("bandTitle")]
    public string BandTitle { get; init; } = "";

    [JsonPropertyName("bandTone")]
    public SignalTone BandTone { get; init; }

    [JsonPropertyName("trendLabel")]
    public string TrendLabel { get; init; } = "";

    [JsonPropertyName("reasonLabels")]
    public IReadOnlyList<string> ReasonLabels { get; init; } = Array.Empty<string>();

    [JsonPropertyName("bucketLabels")]
    public IReadOnlyList<string> BucketLabels { get; init; } = Array.Empty<string>();
}

public sealed record MomentumPressureExplainerItem
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("detail")]
    public string Detail { get; init; } = "";
}
