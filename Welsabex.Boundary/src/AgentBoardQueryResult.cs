namespace Welsabex.Boundary;

/// <summary>Either a valid query, or the first member that makes one unusable, already named.</summary>
public abstract record AgentBoardQueryResult
{
	/// <summary>
	/// With a private constructor only Built and Refused can derive, so Match always covers every
	/// case.
	/// </summary>
	private AgentBoardQueryResult() { }

	public abstract T Match<T>(
		Func<AgentBoardQuery, T> built,
		Func<Refused, T> refused);

	/// <summary>A query that passed every check.</summary>
	public sealed record Built(AgentBoardQuery Query) : AgentBoardQueryResult
	{
		public override T Match<T>(
			Func<AgentBoardQuery, T> built,
			Func<Refused, T> refused)
			=> built(Query);
	}

	/// <summary>
	/// A query the host would dismiss as unreadable, naming the first member that would do it.
	///
	/// Only the first is named, because the checks stop at the first refusal.
	/// </summary>
	public sealed record Refused(string Field, string Reason) : AgentBoardQueryResult
	{
		public override T Match<T>(
			Func<AgentBoardQuery, T> built,
			Func<Refused, T> refused)
			=> refused(this);
	}
}
