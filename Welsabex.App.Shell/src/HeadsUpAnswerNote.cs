using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// What to show for a Heads Up answer's submit, by its status: the words, an optional
/// reason line and an optional offer to try again.
public sealed record HeadsUpAnswerNote(string Text, string? ReasonLine, HeadsUpAnswerOffer? Offer)
{
	public const string SendingText = "Sending your answer…";

	public const string RereadingText = "Checking whether your answer reached your team…";

	public const string UnsettledText =
		"Welsabex couldn't confirm your answer reached your team, and this is still waiting. You can send the same answer again.";

	/// <summary>
	/// A link-owed note adds the status's own words after this text, separated by a space.
	/// </summary>
	public const string LinkOwedText =
		"The new task was made, but it isn't linked to this blocker yet.";

	/// The note for the answer's current status.
	public static HeadsUpAnswerNote For(HeadsUpAnswerStatus status)
	{
		ArgumentNullException.ThrowIfNull(status);

		// Only the unsettled and link-owed statuses offer another try. Sending and rereading never
		// show a reason line.
		return status.Match(
			sending: _ => new HeadsUpAnswerNote(SendingText, null, null),
			rereading: _ => new HeadsUpAnswerNote(RereadingText, null, null),
			unsettled: _ => new HeadsUpAnswerNote(UnsettledText, null, HeadsUpAnswerOffer.SendAgain),
			refused: refused => new HeadsUpAnswerNote(refused.Words, ReasonLineFor(refused.Reason), null),
			linkOwed: owed => new HeadsUpAnswerNote(
				$"{LinkOwedText} {owed.Words}",
				ReasonLineFor(owed.Reason),
				HeadsUpAnswerOffer.LinkAgain));
	}

	/// <summary>
	/// A reason line appears only for the case that carries a non-empty code. A null reason or any
	/// other case shows none.
	/// </summary>
	private static string? ReasonLineFor(HeadsUpAnswerRefusal? reason) => reason?.Match(
		() => null,
		code => code is { Length: > 0 } ? $"Refused by the server: {code}" : null,
		_ => null);
}
