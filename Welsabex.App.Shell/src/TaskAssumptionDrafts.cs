/*
 * Immutable record pairing an item identifier with its assumption drafts, compared by value.
 */
namespace Welsabex.App.Shell;

public sealed record TaskAssumptionDrafts(string ItemId, AssumptionDrafts Drafts);
