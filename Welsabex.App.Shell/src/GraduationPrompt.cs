using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>A project whose graduation is waiting, with its name and the failure to present.</summary>
public sealed record PendingGraduation(string ProjectId, string Name, FailurePresentation Failure);

/// <summary>A graduation waiting on the person. It holds the intent, the introduction stage, the pending graduation that was refused, and
/// optionally the coach step to put away when the prompt closes.</summary>
public sealed record GraduationPrompt(
    GraduationIntent Intent,
    IntroductionStage Stage,
    PendingGraduation Refused,
    IntroductionCoachStep? PutAwayOnClose = null);
