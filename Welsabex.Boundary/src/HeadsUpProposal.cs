using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The heads-up item's revision plan + answer actions — the slice the
/// plan-review screen renders.
/// </summary>
public sealed record HeadsUpProposal
{
    /// <summary>The answer actions offered to the owner.</summary>
    [JsonPropertyName("answers")]
    public IReadOnlyList<HeadsUpProposalAction> Answers { get; init; } = [];

    /// <summary>The revision plan itself, as authored bound runs per section.</summary>
    [JsonPropertyName("sections")]
    public IReadOnlyList<HeadsUpProposalSection> Sections { get; init; } = [];
}
