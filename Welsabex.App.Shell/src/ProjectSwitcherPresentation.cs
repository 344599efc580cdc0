using System.Diagnostics.CodeAnalysis;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What the project switcher presents, derived from the boundary observation alone.
/// </summary>
/// <remarks>
/// The active project is deliberately what the observation says, not what the current
/// window holds, so constituting this after a switch shows the truth rather than what
/// was asked, and a switch that did not land can never read as one that did.
/// </remarks>
public sealed record ProjectSwitcherPresentation
{
    /// <summary>The projects the host knows of, in the catalog's own order.</summary>
    public required IReadOnlyList<ProjectTile> Projects { get; init; }

    /// <summary>True until the project library has been observed at least once.</summary>
    public required bool IsLoading { get; init; }

    /// <summary>The read failure, or <see langword="null"/>.</summary>
    public required FailurePresentation? Failure { get; init; }

    /// <summary>
    /// Presentation for the observed <paramref name="catalog"/> at the given moment, which
    /// names how long ago each project was opened rather than leaving the host to compose it.
    /// </summary>
    /// <param name="sharedProjects">
    /// The caller-observed shared projects, or <see langword="null"/> when none accompany
    /// the catalog.
    /// </param>
    /// <returns>The presentation for <paramref name="catalog"/> observed at <paramref name="now"/>.</returns>
    /// <remarks>
    /// <paramref name="sharedProjects"/> comes from a <em>separate</em> observation rather
    /// than the catalog, so every project whose join target carries an observed fault is
    /// left out here.
    /// </remarks>
    public static ProjectSwitcherPresentation From(
        CatalogCondition catalog,
        DateTimeOffset? now = null,
        IReadOnlyList<SharedProjectSync>? sharedProjects = null)
    {
        // A null catalog has no state to present, so it fails here rather than inside Match.
        ArgumentNullException.ThrowIfNull(catalog);
        // The instant is read once, so every tile's age is measured against the same moment. A
        // caller can pass a fixed time to get repeatable captions.
        var moment = now ?? DateTimeOffset.UtcNow;

        // Only the available case lists projects and applies the shared-project filter. Loading
        // and unavailable always present an empty list, so a failure never shows stale tiles. A
        // null sharedProjects keeps every catalog entry, and the catalog's order is preserved.
        return catalog.Match(
            loading: static () => new ProjectSwitcherPresentation
            {
                Projects = [],
                IsLoading = true,
                Failure = null,
            },
            ready: value => new ProjectSwitcherPresentation
            {
                Projects = [.. value.Projects
                    .Where(project => CanSwitch(project.Id, sharedProjects))
                    .Select(project => ProjectTile.From(project, value.ActiveProjectID, moment))],
                IsLoading = false,
                Failure = null,
            },
            failed: static error => new ProjectSwitcherPresentation
            {
                Projects = [],
                IsLoading = false,
                Failure = FailurePresentation.For(error),
            });
    }

    /// <summary>
    /// Whether <paramref name="projectId"/> can be switched to, judged from the
    /// caller-observed <paramref name="sharedProjects"/>.
    /// </summary>
    /// <param name="projectId">The project a switch would open.</param>
    /// <param name="sharedProjects">
    /// The observed shared projects, or <see langword="null"/> when no observation
    /// accompanies the answer (see <see cref="From(CatalogCondition, DateTimeOffset?, IReadOnlyList{SharedProjectSync}?)"/>).
    /// </param>
    /// <returns>
    /// <see langword="false"/> only when a shared project with this id is observed as not
    /// switchable. Everything else — no observation, no matching shared project, or
    /// <see cref="SharedProjectSync.IsSwitchable"/> true or unknown — switches normally.
    /// </returns>
    public static bool CanSwitch(string projectId, IReadOnlyList<SharedProjectSync>? sharedProjects) =>
        sharedProjects is null
        || !sharedProjects.Any(project => project.Id == projectId && project.IsSwitchable == false);
}
