namespace Welsabex.Boundary;

using System;

/// <summary>
/// Whether <c>workflow.new-task</c> offers the technical-debt move.
///
/// <para>
/// One of two values, and the combination <c>moved: true</c> with a <c>block</c> is not
/// one of them. The offer and its sentence only mean anything together: a move found in
/// one state directory tells the caller nothing for the others, so a task that is allowed
/// to move carries no block, and a task that is blocked moved nowhere and can say why.
/// </para>
///
/// <para>
/// Where that pairing is impossible the option does not exist. An agent reading
/// <c>moved: true</c> must never have to also reconcile <c>moveToTechDebtBlock</c> against
/// a second field; and an agent that receives a combination anyway must not receive a
/// value to reconcile — that is the voucher. <see cref="Of"/> is the single place the two
/// optional keys become one answer; a combined intent from a client that does not have
/// this vocabulary yet loses the block.
/// </para>
/// </summary>
public abstract record TechDebtMoveOffer
{
    /// <summary>
    /// Each case must override this; with the private constructor below, only the two nested
    /// records can derive.
    /// </summary>
    private protected abstract void Seal();

    /// <summary>
    /// Private, so the Allowed and Blocked cases are the only values and Match always has exactly
    /// two outcomes.
    /// </summary>
    private TechDebtMoveOffer() { }

    /// <summary>The one place <c>workflow.new-task</c> may take the move; no sentence attaches.</summary>
    public static TechDebtMoveOffer Allowed { get; } = new AllowedCase();

    /// <summary>
    /// Permission to take the move was denied; <paramref name="sentence"/> is the one
    /// the cutover owns, and is never produced anywhere else.
    /// </summary>
    public static TechDebtMoveOffer Blocked(string sentence)
    {
        // Null, empty and whitespace sentences throw, so every blocked value carries words to
        // show.
        ArgumentException.ThrowIfNullOrWhiteSpace(sentence);

        return new BlockedCase(sentence);
    }

    /// <summary>
    /// Reads the two optional intent keys as one answer.
    ///
    /// <para>
    /// <c>canMoveToTechDebt: true</c> alone is the offer, and a non-blank
    /// <c>moveToTechDebtBlock</c> alone is the refusal with its sentence. Both keys
    /// together, <c>canMoveToTechDebt: false</c> without a block, and a blank block are
    /// returned as no offer at all, as is the absence of both keys; a combined intent
    /// from a client that does not have the vocabulary yet loses the block.
    /// </para>
    /// </summary>
    public static TechDebtMoveOffer? Of(bool? canMove, string? block) =>
        (canMove, block) switch
        {
            (true, null) => Allowed,
            (null, not null) when !string.IsNullOrWhiteSpace(block) => new BlockedCase(block),
            (null, null) => null,
            (false, null) => Broken("canMoveToTechDebt is false"),
            (null, string) => Broken("moveToTechDebtBlock is blank"),
            (_, string) => Broken("both keys"),
        };

    /// <summary>
    /// Every malformed shape, such as canMove false or both keys set, resolves to no offer, the
    /// same result as both keys absent.
    /// </summary>
    private static TechDebtMoveOffer? Broken(string shape) =>
        null;

    /// <summary>
    /// Permission to take the move, as the bridge's single decoding point reads it: the
    /// <c>canMoveToTechDebt</c> key, which only ever appears on the value
    /// <see cref="Of"/> built from both optional keys.
    /// </summary>
    internal bool CanMove => this is AllowedCase;

    /// <summary>
    /// The sentence to carry when the offer is absent or refused; <see langword="null"/> is
    /// permission, and the bridge's single decoding point reads it through
    /// <c>moveToTechDebtBlock</c>.
    /// </summary>
    internal string? Block => (this as BlockedCase)?.Sentence;

    /// <summary>
    /// Offers the move, and refusal carries its sentence; nothing else, and one method in
    /// one language for getting either out.
    /// </summary>
    public abstract T Match<T>(Func<T> allowed, Func<string, T> blocked);

    /// <summary>The offer permits the move, so it carries no sentence.</summary>
    private sealed record AllowedCase : TechDebtMoveOffer
    {
        private protected override void Seal() { }

        /// <summary>
        /// Ignores blocked, since this case has no sentence to pass.
        /// </summary>
        public override T Match<T>(Func<T> allowed, Func<string, T> blocked) =>
            allowed();

        /// <summary>
        /// Replaces the record-generated text; the case has no members to print.
        /// </summary>
        public override string ToString() => "TechDebtMoveOffer.Allowed";
    }

    /// <summary>The move is not offered, and the sentence carries why.</summary>
    /// <param name="Sentence">Why the move is not offered.</param>
    private sealed record BlockedCase(string Sentence) : TechDebtMoveOffer
    {
        private protected override void Seal() { }

        /// <summary>
        /// The sentence is handed over as it was given at construction.
        /// </summary>
        public override T Match<T>(Func<T> allowed, Func<string, T> blocked) =>
            blocked(Sentence);

        /// <summary>
        /// Shows the sentence verbatim; record equality also compares by Sentence, so two blocks
        /// with the same text are equal.
        /// </summary>
        public override string ToString() => "TechDebtMoveOffer.Blocked(" + Sentence + ")";
    }
}
