namespace Welsabex.App.Shell;

/// <summary>
/// The record shape holding the owner-only notice, worded by <see cref="TaskOwnershipWording"/>.
/// </summary>
public sealed record OwnerOnlyNotice(bool OffersTake)
{
    /// <summary>The owner-only sentence, worded by <see cref="TaskOwnershipWording"/>.</summary>
    public string Sentence => TaskOwnershipWording.OwnerOnly(OffersTake);
}
