/*
 * Represents the result of stopping an agent as a closed set of five cases: stopped, already
 * ended, another attempt, unconfirmed, or failed with a reason. Callers consume a result through
 * Match, supplying one handler per case. Each nested record calls only its matching handler and
 * returns that handler's result. It follows the same shape as the reopen result, with two extra
 * cases and no "no longer done" case.
 */
using System.Diagnostics.CodeAnalysis;

namespace Welsabex.Boundary;

[ExcludeFromCodeCoverage]
public abstract record AgentStopOutcome
{
	/// <summary>
	/// Because the constructor is private, only the nested records below can derive from this type,
	/// so no case can be added outside this file.
	/// </summary>
	private AgentStopOutcome()
	{
	}

	/// <summary>
	/// Handlers are positional, so a caller that swaps two same-typed delegates, such as
	/// alreadyEnded and anotherAttempt, still compiles but runs the wrong branch.
	/// </summary>
	public abstract T Match<T>(
		Func<T> stopped,
		Func<T> alreadyEnded,
		Func<T> anotherAttempt,
		Func<T> unconfirmed,
		Func<AgentOperationFailureReason, T> failed);

	public sealed record Stopped : AgentStopOutcome
	{
		public override T Match<T>(
			Func<T> stopped,
			Func<T> alreadyEnded,
			Func<T> anotherAttempt,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => stopped();
	}

	public sealed record AlreadyEnded : AgentStopOutcome
	{
		public override T Match<T>(
			Func<T> stopped,
			Func<T> alreadyEnded,
			Func<T> anotherAttempt,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => alreadyEnded();
	}

	public sealed record AnotherAttempt : AgentStopOutcome
	{
		public override T Match<T>(
			Func<T> stopped,
			Func<T> alreadyEnded,
			Func<T> anotherAttempt,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => anotherAttempt();
	}

	public sealed record Unconfirmed : AgentStopOutcome
	{
		public override T Match<T>(
			Func<T> stopped,
			Func<T> alreadyEnded,
			Func<T> anotherAttempt,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => unconfirmed();
	}

	/// <summary>
	/// This is the only case with a payload, and Match forwards its Reason to the failed handler.
	/// </summary>
	public sealed record Failed(AgentOperationFailureReason Reason) : AgentStopOutcome
	{
		public override T Match<T>(
			Func<T> stopped,
			Func<T> alreadyEnded,
			Func<T> anotherAttempt,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => failed(Reason);
	}
}
