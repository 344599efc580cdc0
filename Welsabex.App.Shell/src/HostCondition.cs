using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What the workspace session reports of its host: starting, ready with the board it last read, or
/// failed with the boundary's error. Each report is one notice (<see cref="WorkspaceSession.NoticeGeneration"/>).
/// </summary>
public abstract record HostCondition
{
    private HostCondition()
    {
    }

    public abstract T Match<T>(
        Func<T> starting,
        Func<BoardSnapshot, T> ready,
        Func<BoundaryError, T> failed);

    public sealed record Starting : HostCondition
    {
        public static Starting Instance { get; } = new();

        public override T Match<T>(
            Func<T> starting,
            Func<BoardSnapshot, T> ready,
            Func<BoundaryError, T> failed) => starting();
    }

    public sealed record Ready(BoardSnapshot Board) : HostCondition
    {
        public override T Match<T>(
            Func<T> starting,
            Func<BoardSnapshot, T> ready,
            Func<BoundaryError, T> failed) => ready(Board);
    }

    public sealed record Failed(BoundaryError Error) : HostCondition
    {
        public override T Match<T>(
            Func<T> starting,
            Func<BoardSnapshot, T> ready,
            Func<BoundaryError, T> failed) => failed(Error);
    }
}
