using System.Collections.Frozen;

namespace Welsabex.App.Shell;

// The agent-reporting state of each project, as the Assembly sheet shows it.
// Each id's `AgentReportingState` is the daemon's last answer. `ConfirmedOn`
// holds the ids whose `teinga_agent_reporting_on` was stored; those always
// read On, whatever the daemon later answers. `Generation` ties reads to one
// load of the sheet: an answer tagged with another generation is dropped.
public sealed record AgentReportingReads
{
	/// <summary>
	/// Every collection starts empty rather than null, so `Initial` and any `with` copy can be read
	/// without null checks.
	/// </summary>
	private readonly FrozenDictionary<Guid, AgentReportingState> _states = FrozenDictionary<Guid, AgentReportingState>.Empty;
	private readonly FrozenSet<Guid> _confirmedOn = FrozenSet<Guid>.Empty;
	private readonly int _generation;
	private readonly FrozenSet<Guid> _turningOn = FrozenSet<Guid>.Empty;
	private readonly FrozenDictionary<Guid, ReportingTurnOnSettled> _turnOnsSettled = FrozenDictionary<Guid, ReportingTurnOnSettled>.Empty;

	// Turn-ons begun and not yet settled.
	public FrozenSet<Guid> TurningOn { get => _turningOn; init => _turningOn = value; }
	public bool IsTurningOn(Guid project) => TurningOn.Contains(project);

	// The latest resolution each id's turn-on reached, tagged with the
	// generation it settled at. An answer of that generation or an earlier
	// one does not override it.
	public FrozenDictionary<Guid, ReportingTurnOnSettled> TurnOnsSettled { get => _turnOnsSettled; init => _turnOnsSettled = value; }

	/// <summary>
	/// Null both when no turn-on settled for the id and when it settled without an error.
	/// </summary>
	public string? TurnOnErrorFor(Guid project) =>
		TurnOnsSettled.GetValueOrDefault(project)?.Message;

	public FrozenDictionary<Guid, AgentReportingState> States { get => _states; init => _states = value; }
	public FrozenSet<Guid> ConfirmedOn { get => _confirmedOn; init => _confirmedOn = value; }
	public int Generation { get => _generation; init => _generation = value; }

	// A fresh load of the sheet: only the Generation moves, so an answer cast
	// for an earlier load no longer lands. The states, `ConfirmedOn`, the
	// turn-ons begun (`TurningOn`) and those resolved (`TurnOnsSettled`) stand.
	public AgentReportingReads Started(int generation) =>
		this with { Generation = generation };

	// The current set of turn-ons under way, as the projector reports it.
	// A set equal to the one already held returns this instance unchanged.
	public AgentReportingReads TurningOnNow(IReadOnlyCollection<Guid> projects)
	{
		ArgumentNullException.ThrowIfNull(projects);
		return TurningOn.SetEquals(projects) ? this : this with { TurningOn = projects.ToFrozenSet() };
	}

	// The daemon's answers, read under one load of the sheet. An answer tagged
	// with any other generation, or an empty batch, changes nothing. Answers
	// for ids whose turn-on settled at this generation are skipped; the others
	// replace the id's state and release its settled turn-on.
	public AgentReportingReads Landed(int generation, IReadOnlyDictionary<Guid, AgentReportingState> batch)
	{
		ArgumentNullException.ThrowIfNull(batch);
		if (generation != Generation || batch.Count == 0)
		{
			return this;
		}
		// Strict less-than: a turn-on settled at generation 3 blocks answers tagged 3, while an
		// answer tagged 4 lands.
		var fresh = batch.Where(answer =>
			!TurnOnsSettled.TryGetValue(answer.Key, out var settled) || settled.AtGeneration < generation).ToList();
		// Frozen maps cannot be mutated, so the states are copied, updated, then frozen again.
		var states = States.ToDictionary();
		foreach (var (project, state) in fresh)
		{
			// a confirmed id keeps reading On whatever the daemon answered
			states[project] = ConfirmedOn.Contains(project) ? AgentReportingState.On.Instance : state;
		}
		// Only ids that took a fresh answer lose their settlement; skipped ids keep blocking.
		return this with
		{
			States = states.ToFrozenDictionary(),
			TurnOnsSettled = TurnOnsSettled
				.Where(settled => !fresh.Exists(answer => answer.Key == settled.Key))
				.ToFrozenDictionary(),
		};
	}

	// Turn On begun: the id joins `TurningOn`, and a settlement left from an
	// earlier Turn On is dropped.
	public AgentReportingReads TurningOnStarted(Guid project) =>
		this with { TurningOn = TurningOn.Append(project).ToFrozenSet(), TurnOnsSettled = Without(TurnOnsSettled, project) };

	// A stored `teinga_agent_reporting_on` confirms the id: it reads On from
	// now on, and its turn-on settles without an error.
	public AgentReportingReads TurnedOn(Guid project) =>
		(this with { ConfirmedOn = ConfirmedOn.Append(project).ToFrozenSet() })
			.Settled(project, AgentReportingState.On.Instance, error: null);

	// The store was refused: the turn-on settles with the message, and the id
	// takes the re-read state, or Unknown when the re-read failed too.
	public AgentReportingReads TurnOnRefused(Guid project, string message, AgentReportingState? reread)
	{
		ArgumentNullException.ThrowIfNull(message);
		return Settled(project, reread ?? AgentReportingState.Unknown.Instance, message);
	}

	// A turn-on settled by another path: it settles without an error, and the
	// id reads Unknown unless it is confirmed.
	public AgentReportingReads TurnOnSettledElsewhere(Guid project) =>
		Settled(project, AgentReportingState.Unknown.Instance, error: null);

	// the daemon's last answer for one id, null when nothing answered yet
	public AgentReportingState State(Guid project) =>
		States.GetValueOrDefault(project);

	/// <summary>
	/// The settlement is stamped with the current Generation, which makes `Landed` skip answers of
	/// this same load for the id.
	/// </summary>
	private AgentReportingReads Settled(Guid project, AgentReportingState state, string? error)
	{
		var states = States.ToDictionary();
		states[project] = ConfirmedOn.Contains(project) ? AgentReportingState.On.Instance : state;
		return this with
		{
			States = states.ToFrozenDictionary(),
			TurningOn = TurningOn.Where(other => other != project).ToFrozenSet(),
			TurnOnsSettled = TurnOnsSettled.SetItem(project, new ReportingTurnOnSettled(Generation, error)),
		};
	}

	private static FrozenDictionary<Guid, ReportingTurnOnSettled> Without(FrozenDictionary<Guid, ReportingTurnOnSettled> settled, Guid project) =>
		settled.ContainsKey(project) ? settled.Where(entry => entry.Key != project).ToFrozenDictionary() : settled;

	/// <summary>
	/// Compares collection contents, so two instances built separately from the same data are
	/// equal.
	/// </summary>
	public bool Equals(AgentReportingReads? other) =>
		other is not null
		&& Generation == other.Generation
		&& TurningOn.SetEquals(other.TurningOn)
		&& TurnOnsSettled.Count == other.TurnOnsSettled.Count
		&& TurnOnsSettled.All(pair => other.TurnOnsSettled.TryGetValue(pair.Key, out var settled) && settled == pair.Value)
		&& States.Count == other.States.Count
		&& States.All(pair => other.States.TryGetValue(pair.Key, out var state) && state == pair.Value)
		&& ConfirmedOn.SetEquals(other.ConfirmedOn);

	/// <summary>
	/// Uses counts only, which equal instances always share; unequal ones may collide.
	/// </summary>
	public override int GetHashCode() =>
		HashCode.Combine(Generation, TurningOn.Count, States.Count, ConfirmedOn.Count);

	/// <summary>
	/// Generation 0, with nothing answered, confirmed or under way.
	/// </summary>
	public static AgentReportingReads Initial { get; } = new();
}
