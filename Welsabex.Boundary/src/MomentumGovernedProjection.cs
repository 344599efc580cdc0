namespace Welsabex.Boundary;

using System.Text.Json.Serialization;

/// <summary>Governed wire contract for Momentum's shared report.</summary>
public sealed record MomentumGovernedProjection
{
	/// <summary>
	/// Required, so System.Text.Json rejects a payload without availability, range or teamPressure.
	/// </summary>
	[JsonPropertyName("availability")]
	public required MomentumAvailability Availability { get; init; }

	[JsonPropertyName("badges")]
	public MomentumGovernedBadges Badges { get; init; } = new();

	[JsonPropertyName("banner")]
	public MomentumGovernedNotice Banner { get; init; } = new();

	[JsonPropertyName("gatedSurfaces")]
	public IReadOnlyList<MomentumGovernedGatedSurface> GatedSurfaces { get; init; }
		= [];

	[JsonPropertyName("isFactualOnly")]
	public bool IsFactualOnly { get; init; }

	[JsonPropertyName("range")]
	public required MomentumTimeRange Range { get; init; }

	[JsonPropertyName("tasksBlockingYou")]
	public MomentumGovernedTaskSection TasksBlockingYou { get; init; } = new();

	[JsonPropertyName("tasksYoureBlocking")]
	public MomentumGovernedTaskSection TasksYoureBlocking { get; init; } = new();

	[JsonPropertyName("teamPressure")]
	public required MomentumGovernedTeamSection TeamPressure { get; init; }

	/// <summary>Consumer-side normalization of the wire availability.</summary>
	[JsonIgnore]
	public MomentumAvailability NormalizedAvailability =>
		MomentumAvailabilityRules.Normalize(Availability);

	/// <summary>Rows that may be treated as ordinary list content. Returns an empty list when the section holds no rows or rows may not be drawn.</summary>
	public IReadOnlyList<MomentumGovernedTaskRow> DrawnRows(
		MomentumGovernedTaskSection section
	)
	{
		ArgumentNullException.ThrowIfNull(section);

		// Rows appear only when the list kind is Rows and MayDrawRows holds. Every other case
		// yields an empty list, never null.
		return section.List.Kind == MomentumGovernedListKind.Rows && MayDrawRows
			? section.List.Rows
			: [];
	}

	/// <summary>
	/// Factual-only reports draw rows only when the normalized availability is NotApplicable.
	/// Otherwise the availability rules decide, applied to the raw wire value.
	/// </summary>
	[JsonIgnore]
	public bool MayDrawRows =>
		IsFactualOnly
			? NormalizedAvailability == MomentumAvailability.NotApplicable
			: MomentumAvailabilityRules.ExposesRows(Availability);
}
