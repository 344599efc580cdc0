using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>Whether a proposal run adds to the plan or takes from it.</summary>
[JsonConverter(typeof(WireEnumConverter<HeadsUpProposalChange>))]
public enum HeadsUpProposalChange
{
    Unknown,
    [WireName("added")] Added,
    [WireName("removed")] Removed,
}

/// <summary>The answer an owner gives a proposal on its plan-review screen (the words the Brief API decides with).</summary>
[JsonConverter(typeof(WireEnumConverter<HeadsUpProposalAnswer>))]
public enum HeadsUpProposalAnswer
{
    Unknown,
    [WireName("accept")] Accept,
    [WireName("reject")] Reject,
}
