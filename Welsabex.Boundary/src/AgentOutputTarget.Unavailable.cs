using System;

namespace Welsabex.Boundary;

public abstract partial record AgentOutputTarget
{
    /// <summary>
    /// Marks an output row as having no reachable local evidence target.
    /// </summary>
    /// <param name="Note">The truthful unavailable note.</param>
    public sealed record Unavailable(
        string Note)
        : AgentOutputTarget
    {
        /// <summary>
        /// Only the unavailable branch runs, with this target's Note; the web callback is never
        /// invoked here.
        /// </summary>
        public override T Match<T>(Func<string, T> web, Func<string, T> unavailable)
        {
            return unavailable(Note);
        }
    }
}
