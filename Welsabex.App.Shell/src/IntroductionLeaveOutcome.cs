using System;

namespace Welsabex.App.Shell;

/// <summary>What the introduction's exit door did when the operator took it.</summary>
public abstract record IntroductionLeaveOutcome
{
    /// <summary>
    /// A private constructor means only these four nested records can derive from this type, so any
    /// Match caller handles every outcome.
    /// </summary>
    private IntroductionLeaveOutcome()
    {
    }

    /// <summary>The introduction was left; the feed opened the project instead.</summary>
    public sealed record Opened(string ProjectId) : IntroductionLeaveOutcome
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<string, T> opened,
            Func<T> needsNewProject,
            Func<T> failed,
            Func<T> notOnIntroduction) => opened(ProjectId);
    }

    /// <summary>There was nowhere to go yet — the screen stays on for the operator to
    /// start a second project and come back.</summary>
    public sealed record NeedsNewProject : IntroductionLeaveOutcome
    {
        /// <summary>
        /// Private so that Instance is the only value. Callers can compare it by reference.
        /// </summary>
        private NeedsNewProject()
        {
        }

        /// <summary>The one instance — there is only one way nowhere is said.</summary>
        public static NeedsNewProject Instance { get; } = new();

        /// <inheritdoc />
        public override T Match<T>(
            Func<string, T> opened,
            Func<T> needsNewProject,
            Func<T> failed,
            Func<T> notOnIntroduction) => needsNewProject();
    }

    /// <summary>The feed refused — the screen stayed put, and the failure stays
    /// private: the operator need not know a door can fail, only that the screen
    /// is still there.</summary>
    public sealed record Failed : IntroductionLeaveOutcome
    {
        /// <summary>
        /// Private so that Instance is the only value. With no fields, record equality already
        /// treats any two as equal, and reference comparison also holds.
        /// </summary>
        private Failed()
        {
        }

        /// <summary>The one instance — there is only one way it went wrong.</summary>
        public static Failed Instance { get; } = new();

        /// <inheritdoc />
        public override T Match<T>(
            Func<string, T> opened,
            Func<T> needsNewProject,
            Func<T> failed,
            Func<T> notOnIntroduction) => failed();
    }

    /// <summary>The screen is no longer the introduction (a second project appeared
    /// between showing the screen and taking the door) — nothing to do.</summary>
    public sealed record NotOnIntroduction : IntroductionLeaveOutcome
    {
        /// <summary>
        /// Private so that Instance is the only value, as for NeedsNewProject and Failed.
        /// </summary>
        private NotOnIntroduction()
        {
        }

        /// <summary>The one instance — there is only one way it went unasked.</summary>
        public static NotOnIntroduction Instance { get; } = new();

        /// <inheritdoc />
        public override T Match<T>(
            Func<string, T> opened,
            Func<T> needsNewProject,
            Func<T> failed,
            Func<T> notOnIntroduction) => notOnIntroduction();
    }

    /// <summary>Fold the outcome.</summary>
    public abstract T Match<T>(
        Func<string, T> opened,
        Func<T> needsNewProject,
        Func<T> failed,
        Func<T> notOnIntroduction);
}
