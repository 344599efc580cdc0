/*
 * Models the introduction stage as a set of nullable arms with one JSON property per case, so any
 * property absent from the JSON leaves its arm null.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionStage
{
    [JsonPropertyName("needsUnblockingTask")]
    public IntroductionBlockedItemArm? NeedsUnblockingTask { get; init; }

    [JsonPropertyName("needsUnblockConfirmation")]
    public IntroductionConfirmationArm? NeedsUnblockConfirmation { get; init; }

    /// <summary>
    /// NotIntroduction and ReadyToGraduate share the empty arm type, so only which property is
    /// non-null tells them apart.
    /// </summary>
    [JsonPropertyName("notIntroduction")]
    public IntroductionArm? NotIntroduction { get; init; }

    [JsonPropertyName("readyToGraduate")]
    public IntroductionArm? ReadyToGraduate { get; init; }

    [JsonPropertyName("unavailable")]
    public IntroductionUnavailableArm? Unavailable { get; init; }

    [JsonPropertyName("workingOnUnblockingTask")]
    public IntroductionItemIdArm? WorkingOnUnblockingTask { get; init; }
}
