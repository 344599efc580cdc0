using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// A single heads-up item as carried on the wire.
/// </summary>
public sealed record HeadsUpItem
{
    /// <summary>Plain VoiceOver/spoken text for the row.</summary>
    [JsonPropertyName("accessibilityText")]
    public string AccessibilityText { get; init; } = string.Empty;

    /// <summary>The agent task this item belongs to. Absent when the sender has none.</summary>
    [JsonPropertyName("agentTaskID")]
    [JsonConverter(typeof(WireIdConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AgentTaskId { get; init; }

    /// <summary>Plain supporting line. Empty when nothing extra is owed.</summary>
    [JsonPropertyName("detail")]
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// The open question or blocker, in the sender's own words — the row's
    /// detail screen shows it verbatim, no elaboration generated. Empty for
    /// kinds that take no owner input (the generic fallback case).
    /// </summary>
    [JsonPropertyName("detailPrompt")]
    public string DetailPrompt { get; init; } = string.Empty;

    /// <summary>
    /// The drop request this item surfaces, when it is about one.
    /// </summary>
    [JsonPropertyName("dropRequest")]
    public HeadsUpDropRequest DropRequest { get; init; }

    /// <summary>
    /// Stable item id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    /// <summary>1 (small) through 5 (major).</summary>
    [JsonPropertyName("impact")]
    public int Impact { get; init; }

    /// <summary>What the item is about.</summary>
    [JsonPropertyName("kind")]
    public HeadsUpItemKind Kind { get; init; }

    /// <summary>Small source-provided labels.</summary>
    [JsonPropertyName("metaFragments")]
    public IReadOnlyList<string> MetaFragments { get; init; } = [];

    /// <summary>
    /// The revision plan + answer actions the plan-review screen needs,
    /// bundled so it never needs a second lookup.
    /// </summary>
    [JsonPropertyName("proposal")]
    public HeadsUpProposal Proposal { get; init; } = new();

    /// <summary>The item's independent refs; only the present ones matter.</summary>
    [JsonPropertyName("ref")]
    public HeadsUpRef Ref { get; init; } = new();

    /// <summary>The item expressed as a sentence.</summary>
    [JsonPropertyName("sentence")]
    public HeadsUpSentence Sentence { get; init; } = new();

    /// <summary>When this item started waiting, for quiet age text.</summary>
    [JsonPropertyName("waitingSince")]
    [JsonConverter(typeof(WireDateConverter))]
    public DateTimeOffset? WaitingSince { get; init; }
}
