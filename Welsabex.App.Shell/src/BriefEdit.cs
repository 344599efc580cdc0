using System.Collections.Immutable;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public abstract record BriefEdit
{
	/// <summary>
	/// Private so that only the nested records can derive from it. Section, NewSprint and Sprint
	/// are therefore the only kinds of edit.
	/// </summary>
	private BriefEdit()
	{
	}

	/// <summary>
	/// Required, and no constructor here sets it, so each new Section, NewSprint or Sprint must set
	/// CommandId, BaseRevision and Phase in an object initializer.
	/// </summary>
	public required Guid CommandId { get; init; }

	/// <summary>
	/// The revision this edit started from.
	/// </summary>
	public required long BaseRevision { get; init; }

	public required BriefEditPhase Phase { get; init; }

	//
	// *[ Derived facts on what the command may do ]*
	//

	/// Whether Submit may fire now; gated to mirror what the server would refuse.
	public bool CanSubmit =>
		Phase is BriefEditPhase.Editing or BriefEditPhase.Uncertain
			or BriefEditPhase.Conflict.Held { IsChosen: true };

	/// Whether anything may still be typed at all.
	public bool CanType =>
		Phase is BriefEditPhase.Editing or BriefEditPhase.Conflict.Held;

	/// Whether <paramref name="section"/> may still be typed into.
	public bool CanTypeIn(BriefSectionKey section) => CanType && !UsesTheirs(section);

	/// Whether the held conflict's chosen side for <paramref name="section"/> is
	/// theirs.
	public bool UsesTheirs(BriefSectionKey section)
		=> Phase is BriefEditPhase.Conflict.Held held
			&& held.ChoiceFor(section) == BriefConflictChoice.Theirs;


	public sealed record Section : BriefEdit
	{
		public Section(
			BriefSection Base,
			BriefSection Typed,
			string Reason)
		{
			this.Base = Base;
			this.Typed = Typed;
			this.Reason = Reason;
		}

		/// Text the user is editing against.
		public BriefSection Base { get; init; }

		/// The user's current text. It may equal either <see cref="Base"/> or the
		/// current shared text.
		public BriefSection Typed { get; init; }

		public string Reason { get; init; }

		/// <summary>
		/// Yields only this kind's own fields. CommandId, BaseRevision and Phase are not included.
		/// </summary>
		public void Deconstruct(
			out BriefSection Base,
			out BriefSection Typed,
			out string Reason)
		{
			Base = this.Base;
			Typed = this.Typed;
			Reason = this.Reason;
		}
	}

	/// <summary>
	/// SprintsBefore, an ImmutableHashSet, takes part in record equality by reference, not by the
	/// ids it holds.
	/// </summary>
	public sealed record NewSprint : BriefEdit
	{
		public NewSprint(
			string Goal,
			DateOnly Starts,
			DateOnly Ends,
			string Impact,
			string BaseImpact,
			ImmutableHashSet<Guid> SprintsBefore)
		{
			this.Goal = Goal;
			this.Starts = Starts;
			this.Ends = Ends;
			this.Impact = Impact;
			this.BaseImpact = BaseImpact;
			this.SprintsBefore = SprintsBefore;
		}

		public string Goal { get; init; }

		public DateOnly Starts { get; init; }

		public DateOnly Ends { get; init; }

		public string Impact { get; init; }

		/// Impact this edit started editing from, so the conflict model can tell an
		/// unedited field from a genuinely different edit.
		public string BaseImpact { get; init; }

		/// Sprint ids that come before this one. Empty is permitted.
		public ImmutableHashSet<Guid> SprintsBefore { get; init; }

		/// <summary>
		/// Yields only this kind's own fields. CommandId, BaseRevision and Phase are not included.
		/// </summary>
		public void Deconstruct(
			out string Goal,
			out DateOnly Starts,
			out DateOnly Ends,
			out string Impact,
			out string BaseImpact,
			out ImmutableHashSet<Guid> SprintsBefore)
		{
			Goal = this.Goal;
			Starts = this.Starts;
			Ends = this.Ends;
			Impact = this.Impact;
			BaseImpact = this.BaseImpact;
			SprintsBefore = this.SprintsBefore;
		}
	}

	public sealed record Sprint : BriefEdit
	{
		public Sprint(
			Guid SprintId,
			int Number,
			string Goal,
			string BaseGoal,
			DateOnly Starts,
			DateOnly Ends,
			DateOnly BaseStarts,
			DateOnly BaseEnds,
			ImmutableArray<string> WorkWeek,
			string Impact,
			string BaseImpact)
		{
			this.SprintId = SprintId;
			this.Number = Number;
			this.Goal = Goal;
			this.BaseGoal = BaseGoal;
			this.Starts = Starts;
			this.Ends = Ends;
			this.BaseStarts = BaseStarts;
			this.BaseEnds = BaseEnds;
			this.WorkWeek = WorkWeek;
			this.Impact = Impact;
			this.BaseImpact = BaseImpact;
		}

		public Guid SprintId { get; init; }

		public int Number { get; init; }

		public string Goal { get; init; }

		/// Goal this edit started editing from, so the conflict model can tell an
		/// unedited field from a genuinely different edit.
		public string BaseGoal { get; init; }

		public DateOnly Starts { get; init; }

		public DateOnly Ends { get; init; }

		/// Range this edit started editing from.
		public DateOnly BaseStarts { get; init; }

		/// Range this edit started editing from.
		public DateOnly BaseEnds { get; init; }

		/// <summary>
		/// Record equality compares an ImmutableArray by its underlying array, not its contents, so
		/// two Sprint edits with equal but separately built work weeks are unequal. A default
		/// ImmutableArray also throws when enumerated.
		/// </summary>
		public ImmutableArray<string> WorkWeek { get; init; }

		public string Impact { get; init; }

		/// Impact this edit started editing from, so the conflict model can tell an
		/// unedited field from a genuinely different edit.
		public string BaseImpact { get; init; }

		/// <summary>
		/// Yields only this kind's own fields. CommandId, BaseRevision and Phase are not included.
		/// </summary>
		public void Deconstruct(
			out Guid SprintId,
			out int Number,
			out string Goal,
			out string BaseGoal,
			out DateOnly Starts,
			out DateOnly Ends,
			out DateOnly BaseStarts,
			out DateOnly BaseEnds,
			out ImmutableArray<string> WorkWeek,
			out string Impact,
			out string BaseImpact)
		{
			SprintId = this.SprintId;
			Number = this.Number;
			Goal = this.Goal;
			BaseGoal = this.BaseGoal;
			Starts = this.Starts;
			Ends = this.Ends;
			BaseStarts = this.BaseStarts;
			BaseEnds = this.BaseEnds;
			WorkWeek = this.WorkWeek;
			Impact = this.Impact;
			BaseImpact = this.BaseImpact;
		}
	}
}
