/*
 * JSON wire records: each badge pairs a count with detail text, and the group holds three badges.
 */
namespace Welsabex.Boundary;

using System.Text.Json.Serialization;

public sealed record MomentumGovernedBadge
{
	[JsonPropertyName("count")]
	public int Count { get; init; }

	[JsonPropertyName("detail")]
	public string Detail { get; init; } = "";
}

public sealed record MomentumGovernedBadges
{
	/// <summary>
	/// Unlike Detail, these badges have no initializer, so they stay null when the JSON omits them.
	/// </summary>
	[JsonPropertyName("tasksBlockingYou")]
	public MomentumGovernedBadge TasksBlockingYou { get; init; }

	[JsonPropertyName("tasksYoureBlocking")]
	public MomentumGovernedBadge TasksYoureBlocking { get; init; }

	[JsonPropertyName("teamPressure")]
	public MomentumGovernedBadge TeamPressure { get; init; }
}
