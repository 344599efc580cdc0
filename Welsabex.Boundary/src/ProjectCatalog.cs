/*
 * Immutable JSON-mapped records describing a project catalog: the catalog names an active project
 * ID and lists project rows, and each row may carry introduction metadata.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>The boundary's project catalog.</summary>
public sealed record ProjectCatalog
{
    /// <summary>
    /// Defaults to an empty string when the JSON omits it; nothing here checks that it matches any
    /// row's Id.
    /// </summary>
    [JsonPropertyName("activeProjectID")]
    public string ActiveProjectID { get; init; } = string.Empty;

    [JsonPropertyName("projects")]
    public IReadOnlyList<CatalogProject> Projects { get; init; } = Array.Empty<CatalogProject>();
}

/// <summary>A boundary project row.</summary>
public sealed record CatalogProject
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("introduction")]
    public CatalogIntroduction? Introduction { get; init; }

    /// <summary>
    /// Read and written through WireDateConverter; null when absent.
    /// </summary>
    [JsonPropertyName("lastOpenedAt")]
    [JsonConverter(typeof(WireDateConverter))]
    public DateTimeOffset? LastOpenedAt { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Unlike Projects, stays null rather than empty when the key is missing.
    /// </summary>
    [JsonPropertyName("trackedContextItemIDs")]
    public IReadOnlyList<string>? TrackedContextItemIds { get; init; }
}

/// <summary>Boundary introduction metadata.</summary>
public sealed record CatalogIntroduction
{
    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("viewerPersonID")]
    public string? ViewerPersonID { get; init; }
}
