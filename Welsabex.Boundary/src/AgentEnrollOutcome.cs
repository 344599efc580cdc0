/*
 * Models the result of enrolling an agent as a closed set of six nested records, each representing
 * one case. Callers read a result through Match, passing one delegate per case. Each record
 * invokes only its own delegate and returns that delegate's value. HandedOver and Unconfirmed pass
 * their OnAgentsBoard flag, Failed passes its Reason, and the other cases pass nothing.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Welsabex.Boundary;

/// <summary>
/// What enrolling an agent gave back.
/// </summary>
public abstract record AgentEnrollOutcome
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so Match
    /// never meets a case outside these six.
    /// </summary>
    private AgentEnrollOutcome()
    {
    }

    /// <summary>
    /// Every delegate is required because the caller cannot know in advance which case it holds.
    /// For example, new Failed(r).Match(...) returns failed(r) and never runs the other five
    /// delegates.
    /// </summary>
    public abstract T Match<T>(
        Func<bool, T> handedOver,
        Func<T> changed,
        Func<T> refused,
        Func<T> editNotSaved,
        Func<bool, T> unconfirmed,
        Func<AgentOperationFailureReason, T> failed);

    /// <summary>The run reached its end; <c>OnAgentsBoard</c> is whether the board still lists the agents.</summary>
    public sealed record HandedOver(bool OnAgentsBoard) : AgentEnrollOutcome
    {
        /// <summary>
        /// HandedOver(false).Match(...) yields handedOver(false), so the caller learns whether the
        /// board still lists the agents.
        /// </summary>
        public override T Match<T>(
            Func<bool, T> handedOver,
            Func<T> changed,
            Func<T> refused,
            Func<T> editNotSaved,
            Func<bool, T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => handedOver(OnAgentsBoard);
    }

    /// <summary>The granting stuck and the board lists it.</summary>
    public sealed record Changed : AgentEnrollOutcome
    {
        /// <summary>
        /// Takes no argument because this case already implies the board lists the grant.
        /// </summary>
        public override T Match<T>(
            Func<bool, T> handedOver,
            Func<T> changed,
            Func<T> refused,
            Func<T> editNotSaved,
            Func<bool, T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => changed();
    }

    /// <summary>Nothing is granted.</summary>
    public sealed record Refused : AgentEnrollOutcome
    {
        /// <summary>
        /// Refused carries no data.
        /// </summary>
        public override T Match<T>(
            Func<bool, T> handedOver,
            Func<T> changed,
            Func<T> refused,
            Func<T> editNotSaved,
            Func<bool, T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => refused();
    }

    /// <summary>The opening grant came back unchanged — nothing is granted.</summary>
    public sealed record EditNotSaved : AgentEnrollOutcome
    {
        /// <summary>
        /// EditNotSaved also carries no data.
        /// </summary>
        public override T Match<T>(
            Func<bool, T> handedOver,
            Func<T> changed,
            Func<T> refused,
            Func<T> editNotSaved,
            Func<bool, T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => editNotSaved();
    }

    /// <summary>The readback disagreed with what was asked.</summary>
    public sealed record Unconfirmed(bool OnAgentsBoard) : AgentEnrollOutcome
    {
        /// <summary>
        /// Carries the same flag as HandedOver but goes to its own delegate, so a readback mismatch
        /// is never treated as a completed run.
        /// </summary>
        public override T Match<T>(
            Func<bool, T> handedOver,
            Func<T> changed,
            Func<T> refused,
            Func<T> editNotSaved,
            Func<bool, T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => unconfirmed(OnAgentsBoard);
    }

    /// <summary>An operator-facing failure with its reason.</summary>
    public sealed record Failed(AgentOperationFailureReason Reason) : AgentEnrollOutcome
    {
        /// <summary>
        /// Hands Reason to failed exactly as stored.
        /// </summary>
        public override T Match<T>(
            Func<bool, T> handedOver,
            Func<T> changed,
            Func<T> refused,
            Func<T> editNotSaved,
            Func<bool, T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => failed(Reason);
    }
}
