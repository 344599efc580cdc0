using System;

namespace Welsabex.App.Shell;

/// <summary>
/// The app shell's own surface state: still checking, held behind the gate by
/// local work, or showing the workspace.
/// </summary>
public abstract record ShellSurface
{
    /// <summary>
    /// Only the nested records can derive, so Match always receives one of the three surface
    /// states.
    /// </summary>
    private ShellSurface()
    {
    }

    /// <summary>
    /// Calls the caller-supplied function for the current state, passing the
    /// state's payload where it has one.
    /// </summary>
    public abstract T Match<T>(
        Func<T> checking,
        Func<LocalWorkNotice, T> gate,
        Func<T> workspace);

    public sealed record Checking : ShellSurface
    {
        /// <summary>
        /// Private, so Instance is the only Checking value.
        /// </summary>
        private Checking()
        {
        }

        public static Checking Instance { get; } = new();

        public override T Match<T>(
            Func<T> checking,
            Func<LocalWorkNotice, T> gate,
            Func<T> workspace)
        {
            return checking();
        }
    }

    public sealed record Gate(LocalWorkNotice LocalWork) : ShellSurface()
    {
        public override T Match<T>(
            Func<T> checking,
            Func<LocalWorkNotice, T> gate,
            Func<T> workspace)
        {
            // Gate is the only state with a payload; the other two call their callback with no
            // argument.
            return gate(LocalWork);
        }
    }

    public sealed record Workspace : ShellSurface
    {
        private Workspace()
        {
        }

        public static Workspace Instance { get; } = new();

        public override T Match<T>(
            Func<T> checking,
            Func<LocalWorkNotice, T> gate,
            Func<T> workspace)
        {
            return workspace();
        }
    }
}
