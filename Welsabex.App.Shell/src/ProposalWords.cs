namespace Welsabex.App.Shell;

/// <summary>
/// What an answer to a proposal is said — the one place, so every
/// surface that narrates a proposal uses the same words.
/// </summary>
public static class ProposalWords
{
	/// <summary>
	/// The kind label for a proposal.
	/// </summary>
	public const string KindLabel = "Proposal";

	/// <summary>
	/// The control for an unconfirmed answer.
	/// </summary>
	public const string TryAgain   = "Try Again";
	/// <summary>
	/// Said while the answer is in flight.
	/// </summary>
	public const string Answering  = "Sending your answer…";
	/// <summary>
	/// The lost send, spoken plainly.
	/// </summary>
	public const string Unconfirmed = "Welsabex couldn’t confirm your answer to this proposal. Try again: it won’t be sent twice.";
	/// <summary>
	/// The settlements, ongoing narration.
	/// </summary>
	public const string Accepted       = "Accepted. The Brief has the change.";
	/// <summary>
	/// Answered below chooses between these two only. Any other ProposalAnswer value throws rather
	/// than getting a default sentence.
	/// </summary>
	public const string Rejected       = "Rejected. The Brief stays as it was.";
	/// <summary>
	/// The Brief moved on since the proposal was made.
	/// </summary>
	public const string StaleWithoutEdit = "The Brief changed since this was proposed. Edit it on a Mac to accept it, or reject it here.";

	/// <summary>
	/// The settlement line for an acknowledged answer.
	/// </summary>
	public static string Answered(ProposalAnswer answer)
		=> answer switch
		{
			ProposalAnswer.Accept => Accepted,
			ProposalAnswer.Reject => Rejected,
			_ => throw new System.ArgumentOutOfRangeException(
				nameof(answer), answer, "Not a proposal answer."),
		};
	/// <summary>
	/// The words for a refused answer: the stale-without-edit one
	/// when the proposal needs editing, otherwise the usual refusal
	/// sentence.
	/// </summary>
	public static string Refused(Welsabex.SharedApi.BriefRefusal refusal, bool wasHeld)
	{
		System.ArgumentNullException.ThrowIfNull(refusal);

		// Only a definite refusal with this code gets the stale sentence; an indefinite one with
		// the same code falls through. wasHeld matters only on the fall-through path.
		if (refusal.IsDefinite
			&& refusal.Code == Welsabex.SharedApi.BriefCode.ProposalsNeedEditing)
			return StaleWithoutEdit;

		// Every other refusal says what it always does
		return BriefRefusals.Sentence(
			refusal, BriefCommandKind.Proposal, wasHeld);
	}
}
