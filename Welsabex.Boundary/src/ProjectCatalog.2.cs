/*
 * Describes the project catalog as wire records: the catalog holds the open project's ID and its
 * projects, and each project has an ID, a name, and optionally an introduction, a last-opened time
 * and tracked context item IDs.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>Every known project, and which one is currently open.</summary>
public sealed record ProjectCatalog
{
    /// <summary>Empty when no project is open.</summary>
    [JsonPropertyName("activeProjectID")]
    public string ActiveProjectID { get; init; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    [JsonPropertyName("projects")]
    public IReadOnlyList<CatalogProject> Projects { get; init; } = [];
}

public sealed record CatalogProject
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("introduction")]
    public CatalogIntroduction? Introduction { get; init; }

    /// <summary>
    /// WireDateConverter, not the default date handling, reads and writes this value.
    /// </summary>
    [JsonPropertyName("lastOpenedAt")]
    [JsonConverter(typeof(WireDateConverter))]
    public DateTimeOffset? LastOpenedAt { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, unlike Projects, so a missing list stays null rather than becoming empty.
    /// </summary>
    [JsonPropertyName("trackedContextItemIDs")]
    public IReadOnlyList<string>? TrackedContextItemIds { get; init; }
}

public sealed record CatalogIntroduction
{
    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("viewerPersonID")]
    public string? ViewerPersonID { get; init; }
}
