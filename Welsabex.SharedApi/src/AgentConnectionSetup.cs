/*
 * Immutable record describing how agent clients connect to one project's MCP endpoint: URL, server
 * and project names, per-client lists of setup strings, and optional install links. Equality is
 * overridden to compare both dictionaries by content with ordinal matching, so separately built
 * instances holding the same entries compare equal.
 */
using System.Collections.Frozen;

namespace Welsabex.SharedApi;

public sealed record AgentConnectionSetup
{
    public required string McpUrl { get; init; }
    public required string ServerName { get; init; }
    public required string ProjectName { get; init; }

    public required IReadOnlyDictionary<string, IReadOnlyList<string>> Clients { get; init; }

    // Absent map = no recorded info links are supplied; views must not invent
    // per-client install context behind the domain result.
    public IReadOnlyDictionary<string, string> InstallLinks { get; init; } = FrozenDictionary<string, string>.Empty;

    /// <summary>
    /// Key order is ignored, but each client's list must match element by element in the same
    /// order; a key missing from other fails the comparison.
    /// </summary>
    public bool Equals(AgentConnectionSetup? other) =>
        other is not null
        && McpUrl == other.McpUrl
        && ServerName == other.ServerName
        && ProjectName == other.ProjectName
        && Clients.Count == other.Clients.Count
        && Clients.All(pair =>
            other.Clients.TryGetValue(pair.Key, out var setups)
            && pair.Value.SequenceEqual(setups, StringComparer.Ordinal))
        && InstallLinks.Count == other.InstallLinks.Count
        && InstallLinks.All(pair =>
            other.InstallLinks.TryGetValue(pair.Key, out var link)
            && string.Equals(pair.Value, link, StringComparison.Ordinal));

    /// <summary>
    /// Counts stand in for entries, which keeps the hash consistent with the content-based Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(McpUrl, ServerName, ProjectName, Clients.Count, InstallLinks.Count);
}
