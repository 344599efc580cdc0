namespace Welsabex.App.Shell;

/// <summary>
/// Where one answer to one proposal stands. Four states and no
/// fifth: not even <i>Answered</i> with a boolean, because
/// <i>the proposal is accepted</i> and <i>the proposal is
/// rejected</i> are not the same narration and should not be able
/// to collapse into one.
/// </summary>
public abstract record ProposalAnswerState
{
	/// <summary>
	/// Private, so only the four records nested here can derive from it. The set of states stays
	/// closed, and a switch over them needs no other case.
	/// </summary>
	private ProposalAnswerState()
	{
	}

	/// <summary>
	/// The answer is in flight. The button is not offered.
	/// </summary>
	public sealed record Sending(
		ProposalAnswer Answer,
		System.Guid CommandId,
		bool IsResend) : ProposalAnswerState;
	/// <summary>
	/// Stopped waiting, and not proven to have landed. The only
	/// control offered resends the same answer under the same
	/// command id.
	/// </summary>
	public sealed record Unconfirmed(
		ProposalAnswer Answer,
		System.Guid CommandId) : ProposalAnswerState;
	/// <summary>
	/// The Mac refused, with the sentence to show.
	/// </summary>
	public sealed record Refused(string Message) : ProposalAnswerState;
	/// <summary>
	/// The Mac settled it. Ongoing narration, not an alert.
	/// </summary>
	public sealed record Answered(ProposalAnswer Answer) : ProposalAnswerState;
}
