namespace Welsabex.Boundary;

/// <summary>
/// The board the host answered with, kept together with the host's reply to the operation.
///
/// The two are kept apart so that callers can tell the board from what the host said about the
/// operation itself.
/// </summary>
public sealed record AgentOperationSnapshot
{
	/// <summary>
	/// The parameter names match the properties, so named arguments read the same as the members
	/// they set.
	/// </summary>
	public AgentOperationSnapshot(SharedBoardSnapshot Snapshot, AgentOperationReply Operation)
	{
		this.Snapshot = Snapshot;
		this.Operation = Operation;
	}

	/// <summary>
	/// The board the host answered with, if any.
	/// </summary>
	public SharedBoardSnapshot? Snapshot { get; init; }

	/// <summary>
	/// What the host said about the operation itself. This is separate from whether a board came
	/// back.
	/// </summary>
	public AgentOperationReply Operation { get; init; }

	/// <summary>
	/// This lets callers take both parts at once, as in var (snapshot, reply) = result.
	/// </summary>
	public void Deconstruct(out SharedBoardSnapshot? Snapshot, out AgentOperationReply Operation)
	{
		Snapshot = this.Snapshot;
		Operation = this.Operation;
	}
}
