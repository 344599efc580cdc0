using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The heads-up item's five independent refs. Only the present ones matter.
/// </summary>
public sealed record HeadsUpRef
{
    /// <summary>An assumption this item wants confirmed or corrected.</summary>
    [JsonPropertyName("assumption")]
    public HeadsUpRefId Assumption { get; init; }

    /// <summary>The open question/blocker the agent needs an answer on.</summary>
    [JsonPropertyName("blocker")]
    public HeadsUpRefId Blocker { get; init; }

    /// <summary>The agent's response to a challenge from the owner, awaiting a yield/concede call.</summary>
    [JsonPropertyName("challengeResponse")]
    public HeadsUpRefId ChallengeResponse { get; init; }

    /// <summary>A drop request this item surfaces.</summary>
    [JsonPropertyName("dropRequest")]
    public HeadsUpRefId DropRequest { get; init; }

    /// <summary>A structured plan awaiting the owner's answer; drives the plan-review screen.</summary>
    [JsonPropertyName("proposal")]
    public HeadsUpRefId Proposal { get; init; }
}
