/*
 * Defines the JSON shapes for an introduction coach: a target record of optional members, each
 * typed as IntroductionArm or IntroductionItemArm, and a card record that carries text plus a list
 * of numbered steps. Wire names come from the JsonPropertyName attributes, so renaming a C#
 * property leaves the JSON unchanged, but editing an attribute string breaks compatibility with
 * existing payloads.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Every member is nullable with no initializer, so a payload may supply any subset of keys and
/// each absent key stays null.
/// </summary>
public sealed record IntroductionCoachTarget
{
    [JsonPropertyName("boardLanes")]
    public IntroductionArm? BoardLanes { get; init; }

    [JsonPropertyName("clearBlockerControl")]
    public IntroductionItemArm? ClearBlockerControl { get; init; }

    [JsonPropertyName("headsUpNavigation")]
    public IntroductionArm? HeadsUpNavigation { get; init; }

    [JsonPropertyName("nothing")]
    public IntroductionArm? Nothing { get; init; }

    [JsonPropertyName("projectSwitcher")]
    public IntroductionArm? ProjectSwitcher { get; init; }

    [JsonPropertyName("requestActions")]
    public IntroductionItemArm? RequestActions { get; init; }

    [JsonPropertyName("requestContext")]
    public IntroductionItemArm? RequestContext { get; init; }

    [JsonPropertyName("storyPanel")]
    public IntroductionArm? StoryPanel { get; init; }

    [JsonPropertyName("taskCreatorRelationships")]
    public IntroductionArm? TaskCreatorRelationships { get; init; }

    [JsonPropertyName("taskCreatorSubmitControl")]
    public IntroductionArm? TaskCreatorSubmitControl { get; init; }

    [JsonPropertyName("taskCreatorTitleField")]
    public IntroductionArm? TaskCreatorTitleField { get; init; }

    [JsonPropertyName("workNavigation")]
    public IntroductionArm? WorkNavigation { get; init; }
}

/// <summary>
/// Eyebrow and Note fall back to empty strings when their keys are omitted, while SecondaryTitle
/// and Timing stay null.
/// </summary>
public sealed record IntroductionCoachCard
{
    [JsonPropertyName("eyebrow")]
    public string Eyebrow { get; init; } = string.Empty;

    [JsonPropertyName("note")]
    public string Note { get; init; } = string.Empty;

    [JsonPropertyName("secondaryTitle")]
    public string? SecondaryTitle { get; init; }

    /// <summary>
    /// Starts as an empty array, so enumerating it needs no null check when the "steps" key is
    /// missing.
    /// </summary>
    [JsonPropertyName("steps")]
    public IReadOnlyList<IntroductionCoachCardStep> Steps { get; init; } = Array.Empty<IntroductionCoachCardStep>();

    [JsonPropertyName("timing")]
    public string? Timing { get; init; }
}

public sealed record IntroductionCoachCardStep
{
    [JsonPropertyName("detail")]
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// Taken from the JSON as given; an omitted "number" key leaves it at 0.
    /// </summary>
    [JsonPropertyName("number")]
    public int Number { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;
}
