using System;
using System.Linq;

using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>Where the project surface lands once the operator takes the
/// introduction's exit door.</summary>
/// <remarks>A sum type rather than a nullable project id, so the
/// nothing-to-open case is said outright.</remarks>
public abstract record IntroductionExit
{
    /// <summary>
    /// A private constructor means only the two nested records can derive from this type, so Match
    /// covers every case.
    /// </summary>
    private IntroductionExit()
    {
    }

    /// <summary>The project to switch to.</summary>
    public sealed record OpenProject(string ProjectId) : IntroductionExit
    {
        /// <inheritdoc />
        public override T Match<T>(Func<string, T> openProject, Func<T> needsNewProject) =>
            openProject(ProjectId);
    }

    /// <summary>There is nothing to switch to yet — keep the introduction and wait.</summary>
    public sealed record NeedsNewProject : IntroductionExit
    {
        private NeedsNewProject()
        {
        }

        /// <summary>The one instance — there is only one way to say it.</summary>
        public static NeedsNewProject Instance { get; } = new();

        /// <inheritdoc />
        public override T Match<T>(Func<string, T> openProject, Func<T> needsNewProject) =>
            needsNewProject();
    }

    /// <summary>Fold the exit.</summary>
    public abstract T Match<T>(Func<string, T> openProject, Func<T> needsNewProject);

    /// <summary>Where the exit lands, given the feed's projects, the
    /// introduction's id, and which of them the feed may switch to.</summary>
    /// <remarks>
    ///   The exit lands on the first project in the catalog that is not the
    ///   introduction itself, is not an introduction, and can be switched to;
    ///   when there is none, there is nothing to switch to yet.
    /// </remarks>
    public static IntroductionExit For(
        ProjectCatalog catalog, string introductionId, Func<string, bool> canSwitch)
    {
        // Fails at the call rather than later inside the predicate.
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(canSwitch);

        // FirstOrDefault keeps catalog order, so the earliest qualifying project wins. The &&
        // short-circuits, so canSwitch is only asked about projects that are neither the
        // introduction nor another introduction.
        var next = catalog.Projects.FirstOrDefault(project =>
            project.Id != introductionId
            && project.Introduction is null
            && canSwitch(project.Id));
        // Null means no project qualified, which includes an empty catalog; that case yields the
        // shared NeedsNewProject instance.
        return next is null ? NeedsNewProject.Instance : new OpenProject(next.Id);
    }
}
