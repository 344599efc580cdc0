/*
 * Represents the result of reopening an agent as a closed set of four cases: reopened, no longer
 * done, unconfirmed, or failed with a reason. Callers consume a result through Match, which makes
 * them give a handler for every case. Each nested record invokes only its own handler and returns
 * that handler's value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Welsabex.Boundary;

[ExcludeFromCodeCoverage]
public abstract record AgentReopenOutcome
{
	/// <summary>
	/// A private constructor lets only the nested records derive from this type, so the four Match
	/// handlers cover every possible instance.
	/// </summary>
	private AgentReopenOutcome()
	{
	}

	public abstract T Match<T>(
		Func<T> reopened,
		Func<T> noLongerDone,
		Func<T> unconfirmed,
		Func<AgentOperationFailureReason, T> failed);

	public sealed record Reopened : AgentReopenOutcome
	{
		public override T Match<T>(
			Func<T> reopened,
			Func<T> noLongerDone,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => reopened();
	}

	public sealed record NoLongerDone : AgentReopenOutcome
	{
		public override T Match<T>(
			Func<T> reopened,
			Func<T> noLongerDone,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => noLongerDone();
	}

	public sealed record Unconfirmed : AgentReopenOutcome
	{
		public override T Match<T>(
			Func<T> reopened,
			Func<T> noLongerDone,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => unconfirmed();
	}

	/// <summary>
	/// This is the one case carrying data, and its Reason is handed to the failed handler.
	/// </summary>
	public sealed record Failed(AgentOperationFailureReason Reason) : AgentReopenOutcome
	{
		public override T Match<T>(
			Func<T> reopened,
			Func<T> noLongerDone,
			Func<T> unconfirmed,
			Func<AgentOperationFailureReason, T> failed) => failed(Reason);
	}
}
