using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The admitted work-type vocabulary the board read asked for with <c>vocabulary</c>: each task kind
/// with the same words a card carries for its own kind.
/// </summary>
public sealed record WorkspaceVocabularyProjection
{
    [JsonPropertyName("taskKinds")] public IReadOnlyList<WorkspaceTaskKind> TaskKinds { get; init; } = [];
}

/// <summary>One task kind: its raw key (a card's <c>taskKind</c>), glyph name, short label and title.</summary>
public sealed record WorkspaceTaskKind
{
    [JsonPropertyName("glyph")] public string Glyph { get; init; } = string.Empty;
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; init; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
}
