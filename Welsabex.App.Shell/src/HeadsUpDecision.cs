using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// A leader's answer on the Heads Up blocker — the live client's write for this kind of blocker.
///
/// The blocker's own key says which of the two arms is answered: a live assumption, or a
/// response to a challenge on it. Wording and the command written follow that arm.
public sealed record HeadsUpDecision(string AssumptionId, HeadsUpDecisionArm Arm)
{
	/// <summary>
	/// This wording is the same for both arms, unlike Proceed and Stop.
	/// </summary>
	public const string Comment = "Comment without deciding";

	private bool IsChallenge => Arm == HeadsUpDecisionArm.Challenge;

	/// What the reason is asking about, named for the key in hand: a challenge response asks
	/// for a revised answer, a live assumption asks whether it holds.
	public string Label => IsChallenge ? "Your response" : "Your decision";

	public string Explanation => IsChallenge
		? "Your assumption was challenged — the linked work is paused until you respond."
		: "Confirm it holds and the work keeps moving. If it doesn't, the linked tasks pause until it's worked out.";

	public string Placeholder => IsChallenge
		? "Explain what you changed, or why it still holds."
		: "Add a reason — the person who raised this will see it.";

	public string Proceed => IsChallenge ? "Reworked it — resume the work" : "Holds — keep going";

	public string Stop => IsChallenge ? "Drop it — leave the work stopped" : "Doesn't hold — pause linked work";

	/// The decision this key's own shape calls for, or `null` unless the key carries exactly
	/// one non-empty id of the two kinds and no blocker.
	public static HeadsUpDecision? For(HeadsUpRef? key)
	{
		ArgumentNullException.ThrowIfNull(key);

		// A key with both ids, any blocker or an empty id matches neither pattern and falls
		// through to null.
		if (key is { Assumption: { Value.Length: > 0 } assumption, Blocker: null, ChallengeResponse: null })
			return new HeadsUpDecision(assumption.Value, HeadsUpDecisionArm.Assumption);

		if (key is { Assumption: null, ChallengeResponse: { Value.Length: > 0 } response, Blocker: null })
			return new HeadsUpDecision(response.Value, HeadsUpDecisionArm.Challenge);

		return null;
	}

	/// The command a chosen answer writes for this decision's key and arm. Commenting with
	/// blank text writes nothing.
	public WorkspaceCommand? Command(HeadsUpDecisionAnswer answer, string text, ViewerProjection viewer, string commandId)
	{
		// Null text throws, but blank text is allowed; only Comment treats blank as nothing to
		// send.
		ArgumentNullException.ThrowIfNull(text);

		// Trimming only decides blankness and the Stop reason; every other arm sends the text as
		// typed.
		var trimmed = text.Trim();
		// Stop on a live assumption writes a challenge, while both answers on a challenge write a
		// resolution and differ only in outcome. Blank text on that Stop is replaced by a fixed
		// reason, so the challenge never carries an empty one.
		return (answer, Arm) switch
		{
			(HeadsUpDecisionAnswer.Proceed, HeadsUpDecisionArm.Assumption) =>
				WorkspaceCommand.ForResolveAssumption(
					commandId, viewer, AssumptionId,
					AssumptionResolutionOutcome.MaintainedAsProvided, text),

			(HeadsUpDecisionAnswer.Stop, HeadsUpDecisionArm.Assumption) =>
				WorkspaceCommand.ForChallengeAssumption(
					commandId, viewer, AssumptionId,
					ChallengeType.RecordedFact,
					trimmed.Length == 0 ? "Rejected by leader — needs to be worked out." : trimmed),

			(HeadsUpDecisionAnswer.Proceed, HeadsUpDecisionArm.Challenge) =>
				WorkspaceCommand.ForResolveAssumption(
					commandId, viewer, AssumptionId,
					AssumptionResolutionOutcome.NegotiationAccepted, text),

			(HeadsUpDecisionAnswer.Stop, HeadsUpDecisionArm.Challenge) =>
				WorkspaceCommand.ForResolveAssumption(
					commandId, viewer, AssumptionId,
					AssumptionResolutionOutcome.ConditionallyAccepted, text),

			(HeadsUpDecisionAnswer.Comment, _) =>
				trimmed.Length == 0
					? null
					: WorkspaceCommand.ForCommentOnAssumption(commandId, viewer, AssumptionId, text),

			// `ArgumentOutOfRangeException` reads as a bug here, not defensive programming:
			// the arms above cover every known pair, so reaching this means an enum changed
			// without this switch.
			_ => throw new ArgumentOutOfRangeException(nameof(answer), answer, "Not a decision answer for this arm."),
		};
	}
}
