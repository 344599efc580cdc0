using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>One owner answer on a proposal's plan-review screen.</summary>
public sealed record HeadsUpProposalAction
{
    /// <summary>Which answer this action gives.</summary>
    [JsonPropertyName("answer")]
    public HeadsUpProposalAnswer Answer { get; init; }

    /// <summary>True for the recommended action (renders as the solid/filled one).</summary>
    [JsonPropertyName("isPrimary")]
    public bool IsPrimary { get; init; }

    /// <summary>Owner-facing action name, e.g. <c>Approve</c>.</summary>
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;
}
