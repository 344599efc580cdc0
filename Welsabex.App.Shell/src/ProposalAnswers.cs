using System.Collections.Immutable;

namespace Welsabex.App.Shell;

/// <summary>
/// Where every answer to every proposal stands — keyed by
/// <b>target and proposal</b>, so each target shows its own
/// answers and one outcome never lands under another identity.
/// </summary>
public sealed record ProposalAnswers(
	ImmutableDictionary<(BriefTarget Target, System.Guid Proposal),
		ProposalAnswerState> ByProposal)
{
	public static ProposalAnswers Empty { get; } = new(
		ImmutableDictionary<(BriefTarget, System.Guid),
			ProposalAnswerState>.Empty);

	public ProposalAnswerState? For(BriefTarget target, System.Guid proposal)
	{
		// A null target and a pair never stored both read as no answer, while With throws on a
		// null target.
		if (target is null)
			return null;

		return ByProposal.GetValueOrDefault((target, proposal));
	}

	public ProposalAnswers With(
		BriefTarget target,
		System.Guid proposal,
		ProposalAnswerState state)
	{
		System.ArgumentNullException.ThrowIfNull(target);
		System.ArgumentNullException.ThrowIfNull(state);

		// SetItem replaces any earlier state for the same pair, and this instance is left
		// unchanged.
		return this with
		{
			ByProposal = ByProposal.SetItem((target, proposal), state),
		};
	}
}
