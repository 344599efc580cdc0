using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// One section of a <see cref="HeadsUpProposal"/>'s revision plan.
/// </summary>
public sealed record HeadsUpProposalSection
{
    /// <summary>The section's human title; rendered as its small-caps heading.</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// The section's authored runs.
    /// </summary>
    [JsonPropertyName("runs")]
    public IReadOnlyList<HeadsUpProposalRun> Runs { get; init; } = [];

    /// <summary>The raw source section tag; what <see cref="Name"/> humanizes.</summary>
    [JsonPropertyName("section")]
    public string Section { get; init; } = string.Empty;

    /// <summary>
    /// Disclosure of changes the plan does not show.
    /// </summary>
    [JsonPropertyName("unshownChanges")]
    public string UnshownChanges { get; init; } = string.Empty;
}
