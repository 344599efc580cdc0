/*
 * Immutable display models for a sprint-editing shell, holding ready-made text, dates and flags
 * for a view to bind to, with no logic beyond fixed captions. The sprint edit model carries
 * optional conflict models for Goal and Impact, typed with string.
 */
using System;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Marker has no backing field, so it is the same for every instance and takes no part in record
/// equality.
/// </summary>
public sealed record ReportedLine(string Text)
{
    public string Marker => "Reported";
}

/// <summary>
/// Generic over the type of the other side's value, so one shape can serve any field.
/// </summary>
public sealed record BriefConflictPresentation<TTheirs>
{
    public required BriefSectionKey Section { get; init; }
    public required string Label { get; init; }
    public required TTheirs Theirs { get; init; }
    /// <summary>
    /// Required only forces the initializer to set it, and null is still accepted.
    /// </summary>
    public required BriefConflictChoice? Choice { get; init; }

    public string TheirsTitle => "Theirs: the Brief now";
    public string MineTitle => "Mine: as you typed it";

    public string KeepMine => "Keep Mine";
    public string UseTheirs => "Use Theirs";
}

    public sealed record SprintEditPresentation
    {
        public required string Goal { get; init; }
        public required DateOnly Starts { get; init; }
        public required DateOnly Ends { get; init; }
        public required string Impact { get; init; }
        public required bool ShowsPresets { get; init; }
        public required string Message { get; init; }
        public required bool CanType { get; init; }
        public required bool CanTypeGoal { get; init; }
        public required bool CanTypeImpact { get; init; }
        public required BriefConflictPresentation<string>? GoalConflict { get; init; }
        public required BriefConflictPresentation<string>? ImpactConflict { get; init; }
        public required BriefTheirsWait? TheirsWait { get; init; }
        public required bool CanSubmit { get; init; }
        public required bool IsSaving { get; init; }

        public string GoalPlaceholder => "What this sprint builds";
    }

    /// <summary>
    /// Being a record, two instances with equal property values compare equal.
    /// </summary>
    public sealed record SprintConfirmPresentation
    {
        public required string Question { get; init; }
        public required string ConfirmTitle { get; init; }
        public required bool ShowsNewEnd { get; init; }
        public required DateOnly? NewEnd { get; init; }
        public required bool CanChangeNewEnd { get; init; }
        public required string Message { get; init; }
        public required bool IsSending { get; init; }
    }
