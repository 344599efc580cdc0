using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>One "Waiting on" card (server-derived).</summary>
public sealed record MomentumWaitingOnRow
{
    /// <summary>
    /// Detail, Id and Name have no initializer and are not required, so a payload without those
    /// keys leaves them null despite the non-nullable type.
    /// </summary>
    [JsonPropertyName("detail")] public string Detail { get; init; }
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("isLongWait")] public bool IsLongWait { get; init; }
    [JsonPropertyName("isUnassigned")] public bool IsUnassigned { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; }
}

/// <summary>Momentum's own badge numbers — <c>*.inboundOpenCount</c> on each dependency rollup.
/// Deliberately NOT the held-item counts, which Inbox/Activity carry.</summary>
public sealed record MomentumBadges
{
    /// <summary>
    /// A missing key deserializes as zero, so an absent count reads the same as nothing blocking.
    /// </summary>
    [JsonPropertyName("tasksBlockingYou")] public int TasksBlockingYou { get; init; }
    [JsonPropertyName("tasksYoureBlocking")] public int TasksYoureBlocking { get; init; }
}
