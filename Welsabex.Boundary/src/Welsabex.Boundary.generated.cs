/*
 * Models a chosen done window with its titled options, and a lane's content as either a nonempty
 * card list or an empty state with a note. Callers read lane content through Match, which calls
 * exactly one of its two callbacks depending on the case.
 */
namespace Welsabex.Boundary;

public sealed record AgentDoneWindowChoice(AgentDoneWindow Selected, global::System.Collections.Generic.IReadOnlyList<AgentDoneWindowOption> Options);

public sealed record AgentDoneWindowOption(AgentDoneWindow Value, string Title);

public abstract record AgentLaneContent<TCard>
{
	public sealed record Cards : AgentLaneContent<TCard>
	{
		public Cards(global::System.Collections.Generic.IReadOnlyList<TCard> items)
		{
			global::System.ArgumentNullException.ThrowIfNull(items, "items");
			// ToArray snapshots the items, so later changes to the caller's list do not reach this
			// lane; the copy is wrapped before its count is checked.
			global::System.Collections.Generic.IReadOnlyList<TCard> a = new global::Welsabex.Boundary.EquatableArray<TCard>(global::System.Linq.Enumerable.ToArray<TCard>(items));
			if (a.Count <= 0)
			{
				throw new global::System.ArgumentException("A lane with no card is Empty, not Cards.", "items");
			}
			this.Items = a;
		}
		public global::System.Collections.Generic.IReadOnlyList<TCard> Items { get; }
		public override T Match<T>(global::System.Func<global::System.Collections.Generic.IReadOnlyList<TCard>, T> cards, global::System.Func<string, T> empty)
		{
			return cards(this.Items);
		}
	}

	public sealed record Empty(string Note) : AgentLaneContent<TCard>
	{
		public override T Match<T>(global::System.Func<global::System.Collections.Generic.IReadOnlyList<TCard>, T> cards, global::System.Func<string, T> empty)
		{
			return empty(this.Note);
		}
	}

	public abstract T Match<T>(global::System.Func<global::System.Collections.Generic.IReadOnlyList<TCard>, T> cards, global::System.Func<string, T> empty);
	/// <summary>
	/// The private constructor keeps Cards and Empty the only cases, so Match covers every lane.
	/// </summary>
	private AgentLaneContent()
	{
	}
}
