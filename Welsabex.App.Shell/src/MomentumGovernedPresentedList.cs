/*
 * Immutable record grouping presented rows with one footnote and one notice.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumGovernedPresentedList(
    IReadOnlyList<MomentumGovernedPresentedRow> Rows,
    string Footnote,
    MomentumGovernedPresentedNotice Notice);
