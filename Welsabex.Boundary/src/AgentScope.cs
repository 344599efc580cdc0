using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// This turn's scope between the boundary and its sprint folders, as the host says it.
///
/// A boundary that is permitted to act is permitted to act *somewhere*, and it cannot
/// choose that for itself. The rule that the host owns the boundary's movement between
/// sprints keeps it that way: the host is the only thing that wanders.
///
/// There are two ways to come down out of a sprint:
/// <list type="bullet">
///   <item><description><b>Relegate</b>: back to the boundary entirely — nothing of one
///   project is in scope, and the turn runs against an *empty* build folder. The
///   boundary's own work happens here.</description></item>
///   <item><description><b>Pull-in</b>: still inside one project, but read <i>across</i>
///   that project's *other* sprint folders — the boundary stepping back to look at them
///   together. However wide that reads, nothing mutates.</description></item>
/// </list>
///
/// A new case is a source edit and a boundary rebuild, not a field the caller supplies;
/// the closed set is the point.
/// </summary>
public abstract record AgentScope
{
    /// <summary>
    /// The only constructor is private, so only the nested cases can derive, which keeps the set of
    /// scopes closed.
    /// </summary>
    private AgentScope()
    {
    }

    /// <summary>
    /// Each case overrides this. Being private protected, it cannot be overridden by any type
    /// outside this assembly.
    /// </summary>
    private protected abstract void Seal();

    /// <summary>Dispatches over the scope's cases. There is no default branch.</summary>
    public abstract T Match<T>(
        Func<T> relegate,
        Func<SprintFilter, T> pullIn);

    public static AgentScope PullIn(SprintFilter target)
    {
        // A null target fails here, before Match is called on it.
        ArgumentNullException.ThrowIfNull(target);

        // Only a named sprint or None becomes a PullInCase. All and an unreadable pick both throw,
        // so the pullIn branch of Match never receives either.
        return target.Match(
            [System.Diagnostics.CodeAnalysis.DoesNotReturn] () => throw new ArgumentException(
                "A pull-in names its target: a sprint, or None for no sprint. All is not a target.",
                nameof(target)),
            () => new PullInCase(target),
            _ => new PullInCase(target),
            detail => throw new ArgumentException(
                $"An unreadable sprint pick ({detail}) cannot be a pull-in's target.",
                nameof(target)));
    }

    /// <summary>Relegated back to the boundary — no sprint in scope at all.</summary>
    public static AgentScope Relegate { get; } = new RelegateCase();

    /// <summary>The JSON companion for <see cref="PullIn"/>; null for every other case.</summary>
    [JsonInclude, JsonPropertyName("pullIn")]
    internal SprintFilter? PullInKey => this is PullInCase pullIn ? pullIn.Target : null;

    /// <summary>The JSON companion for <see cref="Relegate"/>; null for every other case.</summary>
    [JsonInclude, JsonPropertyName("relegate")]
    internal WireEmptyObject? RelegateKey => this is RelegateCase ? WireEmptyObject.Instance : null;

    /// <summary>Scope at the boundary level — the boundary itself, reading and writing outside any sprint folder.</summary>
    private sealed record RelegateCase : AgentScope
    {
        private protected override void Seal()
        {
        }
        /// <summary>
        /// Ignores pullIn, because a relegated scope carries no sprint.
        /// </summary>
        public override T Match<T>(
            Func<T> relegate,
            Func<SprintFilter, T> pullIn) =>
            relegate();
    }

    /// <summary>
    /// Relegated further, by pull-in: out of the chosen sprint and back into the
    /// boundary, with that sprint's siblings read across it (read-only). The sprint
    /// may be <see cref="SprintFilter.None"/> — no sprint to leave — which still
    /// reads across every enumerable folder, carry-overs included.
    /// </summary>
    private sealed record PullInCase(SprintFilter Target) : AgentScope
    {
        private protected override void Seal()
        {
        }
        /// <summary>
        /// Hands back the target that PullIn already checked, which is a sprint or None.
        /// </summary>
        public override T Match<T>(
            Func<T> relegate,
            Func<SprintFilter, T> pullIn) =>
            pullIn(Target);
    }
}
