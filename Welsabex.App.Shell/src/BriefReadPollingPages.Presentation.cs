using System;
using System.Collections.Immutable;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The pure page model rendered by Brief tabs.
/// </summary>
public sealed record BriefSectionPagePresentation
{
    /// <summary>The section name.</summary>
    public required BriefSectionName Name { get; init; }
    /// <summary>The fixed section title.</summary>
    public string Title { get => BriefWords.SectionTitle(Name); }
    /// <summary>The latest read body.</summary>
    public required BriefSection Read { get; init; }
    /// <summary>The editable typed body.</summary>
    public required BriefSection Typed { get; init; }
    /// <summary>The Sprint reason input.</summary>
    public required string Reason { get; init; }
    /// <summary>Whether editing is possible.</summary>
    public required bool CanEdit { get; init; }
    /// <summary>The displayed reason or revalidation message.</summary>
    public required string Message { get; init; }
    /// <summary>Whether the body input can be changed.</summary>
    public required bool CanType { get; init; }
    /// <summary>Whether the Sprint reason input can be changed.</summary>
    public required bool CanTypeReason { get; init; }
    /// <summary>The neutral comparison state.</summary>
    public required BriefConflictPresentation<BriefSection> Conflict { get; init; }
    /// <summary>The polling wait state.</summary>
    public required BriefTheirsWait TheirsWait { get; init; }
    /// <summary>Whether saving or overwriting is possible.</summary>
    public required bool CanSubmit { get; init; }
    /// <summary>Whether a same-section submission is live.</summary>
    public required bool IsSaving { get; init; }
    /// <summary>The descendant-inclusive selectable scopes.</summary>
    public required ImmutableArray<(Guid? Sprint, string Title)> Scopes { get; init; }
    /// <summary>The Sprint id-to-title map.</summary>
    public required ImmutableDictionary<Guid, string> SprintTitles { get; init; }
}
