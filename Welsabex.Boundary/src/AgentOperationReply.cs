using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The presence gate's response to a normative request: either a readable
/// <see cref="AgentOperation"/> from which the agent adopts at most one proposed action,
/// or a refusal. An unreadable response is a defect named here, never a silence the
/// agent proceeds through. The two outcomes are exhaustive and disjoint by
/// construction — a reply with both or neither does not exist for the agent to misread —
/// so <c>Match</c> cannot be mistaken for it. (Enacted path 18.9.36.)
/// </summary>
[JsonConverter(typeof(AgentOperationReplyConverter))]
public abstract record AgentOperationReply
{
    /// <summary>
    /// The constructor is private so the nested Readable and Unreadable records, which can reach
    /// it, are the cases built through it; Match declares one handler for each, so a caller covers
    /// every reply by supplying both. Adding another case needs its own Match override, and the
    /// JSON converter named above must be able to produce it.
    /// </summary>
    private AgentOperationReply() { }

    /// <summary>
    /// The operation was returned readable.
    /// </summary>
    /// <param name="Operation">
    /// As returned: exactly one action, the <c>entry_hash</c> leading, the context nested.
    /// Never a set from which a client may select (18.9.36 res. 2).
    /// </param>
    public sealed record Readable(AgentOperation Operation) : AgentOperationReply
    {
        /// <inheritdoc />
        public override T Match<T>(Func<AgentOperation, T> readable, Func<AgentWireDefect, string, T> unreadable) =>
            readable(Operation);
    }

    /// <summary>
    /// The response could not be adopted as an operation.
    /// </summary>
    /// <param name="Defect">The badly formed response that refused the read.</param>
    /// <param name="Detail">
    /// The reported detail. Names only what the presence gate surfaced anyway.
    ///
    /// The wire does not field a response-body snippet alongside this defect — see the transport
    /// schema <c>wire_error</c>, whose fields are fixed scalars; a snippet is not among them.
    /// </param>
    public sealed record Unreadable(AgentWireDefect Defect, string Detail) : AgentOperationReply
    {
        /// <inheritdoc />
        public override T Match<T>(Func<AgentOperation, T> readable, Func<AgentWireDefect, string, T> unreadable) =>
            unreadable(Defect, Detail);
    }

    /// <summary>Apply the matching function for whichever reply is present.</summary>
    public abstract T Match<T>(Func<AgentOperation, T> readable, Func<AgentWireDefect, string, T> unreadable);
}
