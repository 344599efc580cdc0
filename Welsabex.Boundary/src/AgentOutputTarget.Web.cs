using System;

namespace Welsabex.Boundary;

public abstract partial record AgentOutputTarget
{
    /// <summary>
    /// Gives an output row a local evidence page target.
    /// </summary>
    /// <param name="Url">The local evidence URL.</param>
    public sealed record Web(
        string Url)
        : AgentOutputTarget
    {
        /// <summary>
        /// Only the web branch runs, with this target's Url; the unavailable callback is never
        /// invoked.
        /// </summary>
        public override T Match<T>(Func<string, T> web, Func<string, T> unavailable)
        {
            return web(Url);
        }
    }
}
