using System.Collections.Immutable;

namespace Welsabex.SharedApi;

/// <summary>
/// A selection rule for sprint coordination and Propose pick-up.
/// </summary>
public abstract record AgentRule
{
    /// <summary>
    /// Only the nested records can derive, which closes the set of rules.
    /// </summary>
    private AgentRule()
    {
    }

    /// <summary>The default: the agents the session owner created (keeps the workspace private).</summary>
    public sealed record OwnersAgents : AgentRule
    {
        private OwnersAgents()
        {
        }

        public static OwnersAgents Instance { get; } = new();
    }

    /// <summary>An explicit list of the session owner's agents.</summary>
    public sealed record Listed(ImmutableArray<Guid> AgentIds) : AgentRule
    {
        /// <summary>
        /// Record equality would compare the array by reference, so this compares the ids in order.
        /// </summary>
        public bool Equals(Listed? other) => other is not null && AgentIds.SequenceEqual(other.AgentIds);

        /// <summary>
        /// Equal lists share a length, so this hash agrees with Equals.
        /// </summary>
        public override int GetHashCode() => AgentIds.Length;
    }

    /// <summary>A rule from a newer server, preserved so old agents do not fail.</summary>
    public sealed record Unknown(string Raw) : AgentRule;
}
