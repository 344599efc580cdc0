using System;

namespace Welsabex.Boundary;

/// <summary>
/// Returns the checker/adder output row contract.
/// </summary>
public sealed record AgentOutput(
    string Title,
    string KindTitle,
    AgentOutputTarget Target)
{
}

/// <summary>
/// Names where a checker/adder output row leads.
/// </summary>
public abstract partial record AgentOutputTarget
{
    /// <summary>
    /// The private constructor lets only nested records derive, so Web and Unavailable are the only
    /// cases Match handles.
    /// </summary>
    private AgentOutputTarget()
    {
    }

    /// <summary>
    /// Picks the branch that fits this target.
    /// </summary>
    public abstract T Match<T>(Func<string, T> web, Func<string, T> unavailable);
}
