/*
 * Immutable state for the connections surface, holding the loaded rows, load status, selected
 * connection, an optional notice and an optional connect sheet, plus closed record hierarchies for
 * notices and for copied sheet items.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
///     Connections surface state and payload records.
/// </summary>
public sealed record ConnectionsState(
    ValueList<AgentConnection> Rows,
    ConnectionsLoadState Load,
    Guid? Selection,
    ConnectionNotice? Notice,
    ConnectSheetState? Sheet)
{
    /// <summary>
    /// Starting value with no rows, an idle load, and no selection, notice or sheet.
    /// </summary>
    public static ConnectionsState Initial { get; } = new(
        ValueList<AgentConnection>.Empty,
        ConnectionsLoadState.Idle.Instance,
        null,
        null,
        null);
}

public abstract record ConnectionNotice
{
    /// <summary>
    /// Only the nested Copied and Failed records can call this private constructor, so no other
    /// notice kinds can exist.
    /// </summary>
    private ConnectionNotice(Guid connectionId)
    {
        ConnectionId = connectionId;
    }

    public Guid ConnectionId { get; }

    /// <summary>
    /// Records compare by value, so two copies of one connection with different Generation values
    /// are unequal.
    /// </summary>
    public sealed record Copied(Guid Connection, int Generation) : ConnectionNotice(Connection);

    public sealed record Failed(Guid Connection, string Message) : ConnectionNotice(Connection);
}

public abstract record ConnectSheetCopied
{
    private ConnectSheetCopied() { }

    public sealed record Name : ConnectSheetCopied
    {
        public static Name Instance { get; } = new();

        /// <summary>
        /// The private constructor leaves Instance as the only Name, so every Name is the same
        /// object.
        /// </summary>
        private Name() { }
    }

    public sealed record Url : ConnectSheetCopied
    {
        public static Url Instance { get; } = new();

        private Url() { }
    }

    public sealed record Prompt : ConnectSheetCopied
    {
        public static Prompt Instance { get; } = new();

        private Prompt() { }
    }

    /// <summary>
    /// Step is the only copied kind that carries data, and it names a step by Index.
    /// </summary>
    public sealed record Step(int Index) : ConnectSheetCopied;
}
