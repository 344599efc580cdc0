/*
 * Immutable records for presented team rows, each with band keys, trend, tags and accessibility
 * text, plus the team view built from them.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumGovernedPresentedTeamRow(
    string Name,
    string BandLabel,
    string BandForegroundKey,
    string BandWashKey,
    string TrendLabel,
    IReadOnlyList<string> Tags,
    string AccessibilityLabel);

/// <summary>
/// Four notices are stored side by side; nothing here chooses between them.
/// </summary>
public sealed record MomentumGovernedPresentedTeam(
    IReadOnlyList<MomentumGovernedPresentedTeamRow> Rows,
    IReadOnlyList<string> SummaryLabels,
    MomentumGovernedPresentedNotice MembersNotice,
    MomentumGovernedPresentedNotice SummaryNotice,
    MomentumGovernedPresentedNotice EmptyNotice,
    MomentumGovernedPresentedNotice UnavailableNotice);
