/*
 * Data carriers for a momentum-pressure view. A snapshot pairs a required board snapshot with a
 * required pressure projection. The projection holds counts, labels, empty-state and explainer
 * text, plus one row per person. Every string property defaults to an empty string and every list
 * to an empty collection, so a projection built without them serializes those fields as "" and []
 * rather than null.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Both members are required, so an initializer must set them. Unlike the other records, it has no
/// JsonPropertyName attributes, so its JSON names follow the serializer options in use.
/// </summary>
public sealed record MomentumPressureSnapshot
{
    public required BoardSnapshot Board { get; init; }
    public required MomentumPressureProjection Pressure { get; init; }
}

public sealed record MomentumPressureProjection
{
    [JsonPropertyName("source")]
    public MomentumPressureSource Source { get; init; }

    [JsonPropertyName("scopeLabel")]
    public string ScopeLabel { get; init; } = "";

    /// <summary>
    /// Set independently of the counts and PersonRows; nothing in the record ties them together.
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
        [];

    [JsonPropertyName("reasonCategories")]
    public IReadOnlyList<string> ReasonCategories { get; init; } = [];

    [JsonPropertyName("aggregateLabels")]
    public IReadOnlyList<string> AggregateLabels { get; init; } = [];

    [JsonPropertyName("emptyStateTitle")]
    public string EmptyStateTitle { get; init; } = "";

    [JsonPropertyName("emptyStateDetail")]
    public string EmptyStateDetail { get; init; } = "";

    [JsonPropertyName("explainerTitle")]
    public string ExplainerTitle { get; init; } = "";

    [JsonPropertyName("explainerItems")]
    public IReadOnlyList<MomentumPressureExplainerItem> ExplainerItems { get; init; } =
        [];
}

/// <summary>
/// One person's row, where reason labels and bucket labels are separate display lists.
/// </summary>
public sealed record MomentumPressurePersonRow
{
    [JsonPropertyName("personID")]
    public string PersonID { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("bandTitle")]
    public string BandTitle { get; init; } = "";

    /// <summary>
    /// Left unset, BandTone takes the enum's zero value.
    /// </summary>
    [JsonPropertyName("bandTone")]
    public SignalTone BandTone { get; init; }

    [JsonPropertyName("trendLabel")]
    public string TrendLabel { get; init; } = "";

    [JsonPropertyName("reasonLabels")]
    public IReadOnlyList<string> ReasonLabels { get; init; } = [];

    [JsonPropertyName("bucketLabels")]
    public IReadOnlyList<string> BucketLabels { get; init; } = [];
}
