using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>One status lane on the requirement board.</summary>
public sealed record BoardColumn
{
    /// <summary>Gets the items still in progress in this lane.</summary>
    [JsonPropertyName("activeItems")]
    public IReadOnlyList<WorkItemCard> ActiveItems { get; init; } = Array.Empty<WorkItemCard>();

    /// <summary>Gets the items blocked and awaiting input in this lane.</summary>
    [JsonPropertyName("blockedItems")]
    public IReadOnlyList<WorkItemCard> BlockedItems { get; init; } = Array.Empty<WorkItemCard>();

    /// <summary>Gets the lane this column presents.</summary>
    [JsonPropertyName("id")]
    public WorkLane Id { get; init; } = default;

    /// <summary>Gets the lane's display title.</summary>
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;
}
