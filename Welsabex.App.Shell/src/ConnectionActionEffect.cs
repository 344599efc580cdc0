namespace Welsabex.App.Shell;

using System;

using Welsabex.SharedApi;

/// <summary>
/// Effect to be performed by the shell after handling a connection action.
/// </summary>
public abstract record class ConnectionActionEffect
{
    /// <summary>
    /// Private so only the nested records can derive, which keeps None, Refresh and Connect the
    /// complete set of effects.
    /// </summary>
    private ConnectionActionEffect()
    {
    }

    /// <summary>Do nothing further.</summary>
    public sealed record class None : ConnectionActionEffect
    {
        /// <summary>
        /// Private so Instance is the only value.
        /// </summary>
        private None()
        {
        }

        public static None Instance { get; } = new();
    }

    /// <summary>Refresh the connection state.</summary>
    public sealed record class Refresh : ConnectionActionEffect
    {
        private Refresh()
        {
        }

        public static Refresh Instance { get; } = new();
    }

    /// <summary>Connect the given client kind to the given project.</summary>
    public sealed record class Connect(AgentConnectionClientKind Kind, Guid ProjectId) : ConnectionActionEffect;
}
