using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// One row in the project switcher, derived from a catalog entry against the origin's
/// declared active project.
/// </summary>
/// <remarks>
/// Only the boundary declares what "active" means, so this compares against
/// <see cref="ProjectCatalog.ActiveProjectID"/> rather than inferring the current
/// project.
/// </remarks>
public sealed record ProjectTile
{
    /// <summary>The stable boundary-assigned id.</summary>
    public required string Id { get; init; }

    /// <summary>The display name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// A short secondary line, so indistinguishable names stay distinguishable: opening
    /// age, "Current project" for the active one, and "Demo project" for the bundled project.
    /// </summary>
    public required string Detail { get; init; }

    /// <summary>Whether this is the project the origin declares active.</summary>
    public required bool IsActive { get; init; }

    /// <summary>
    /// The combined name an assistive reader should announce for this tile, so the
    /// complete result is activatable by name rather than by guessing which icon or line
    /// of text belongs to it.
    /// </summary>
    public string AccessibleName => string.Join(". ",
        new[] { Name, Detail, IsActive ? "Current project" : null }
            .Where(fragment => !string.IsNullOrEmpty(fragment))
            .Distinct(StringComparer.Ordinal));

    /// <summary>
    /// Caption and IsActive both use ordinal string equality on the id, so the flag and the
    /// "Current project" caption cannot disagree for a non-demo tile.
    /// </summary>
    internal static ProjectTile From(CatalogProject project, string activeProjectId, DateTimeOffset now) =>
        new()
        {
            Id = project.Id,
            Name = project.Name,
            Detail = Caption(project, project.Id == activeProjectId, now),
            IsActive = project.Id == activeProjectId,
        };

    /// <remarks>
    /// The Demo-project special case comes first; otherwise <paramref name="isActive"/>
    /// decides the caption. They are not assumed to agree: the flag comes from the
    /// boundary's declared active project, the entry from the catalog.
    /// </remarks>
    internal static string Caption(CatalogProject project, bool isActive, DateTimeOffset now)
    {
        // The bundled project is the one that carries an introduction.
        if (project is { Introduction: not null })
        {
            // This wins even for the active project. In that case AccessibleName still adds
            // "Current project", because Detail no longer carries it.
            return "Demo project";
        }

        // An inactive project with no recorded opening gets an empty caption, which AccessibleName
        // then drops. For the active one, Distinct in AccessibleName keeps "Current project" from
        // being announced twice.
        return isActive
            ? "Current project"
            : project?.LastOpenedAt is { } opened ? $"Opened {Age(now - opened)}" : string.Empty;
    }

    /// <summary>
    /// Each unit is truncated, not rounded: 59 seconds reads "just now", 90 minutes reads "1h ago",
    /// and 2 days 5 hours reads "2d ago". A negative span, from an opening time after now, also
    /// falls under a minute and reads "just now".
    /// </summary>
    private static string Age(TimeSpan since) =>
        since.TotalMinutes < 1
            ? "just now"
            : since.TotalHours < 1
                ? $"{(int)since.TotalMinutes}m ago"
                : since.TotalDays < 1
                    ? $"{(int)since.TotalHours}h ago"
                    : $"{(int)since.TotalDays}d ago";
}
