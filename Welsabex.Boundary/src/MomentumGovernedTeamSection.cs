/*
 * Team pressure section wire record: a required kind with optional notices, rows and summary
 * labels.
 */
namespace Welsabex.Boundary;

using System.Text.Json.Serialization;

public sealed record MomentumGovernedTeamSection
{
	[JsonPropertyName("emptyNotice")]
	public MomentumGovernedNotice? EmptyNotice { get; init; }

	/// <summary>
	/// System.Text.Json rejects payloads that lack this required kind.
	/// </summary>
	[JsonPropertyName("kind")]
	public required MomentumGovernedTeamKind Kind { get; init; }

	[JsonPropertyName("membersNotice")]
	public MomentumGovernedNotice? MembersNotice { get; init; }

	[JsonPropertyName("notice")]
	public MomentumGovernedNotice? Notice { get; init; }

	/// <summary>
	/// Rows and SummaryLabels stay null when the payload omits them.
	/// </summary>
	[JsonPropertyName("rows")]
	public IReadOnlyList<MomentumGovernedTeamRow> Rows { get; init; }

	[JsonPropertyName("summaryLabels")]
	public IReadOnlyList<string> SummaryLabels { get; init; }

	[JsonPropertyName("summaryNotice")]
	public MomentumGovernedNotice? SummaryNotice { get; init; }
}
