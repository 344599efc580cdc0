/*
 * Holds an action row as either a stop sentence or a done note; Match calls only the handler for
 * the actual case.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public abstract record AgentActionRow
{
    public sealed record StopRow(string Sentence) : AgentActionRow
    {
        public override T Match<T>(Func<StopRow, T> stopRow, Func<DoneNote, T> doneNote) => stopRow(this);
    }

    public sealed record DoneNote(AgentStateNote Note) : AgentActionRow
    {
        public override T Match<T>(Func<StopRow, T> stopRow, Func<DoneNote, T> doneNote) => doneNote(this);
    }

    /// <summary>
    /// The private constructor lets only the nested records derive, so Match's two handlers cover
    /// every case.
    /// </summary>
    private AgentActionRow() { }

    public abstract T Match<T>(Func<StopRow, T> stopRow, Func<DoneNote, T> doneNote);
}
