using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>One step of the feed: the outcome of a read, a wait, or a stop.</summary>
public abstract record PollTick
{
    /// <summary>
    /// Private, so only the four nested records can derive from PollTick, and no other case can
    /// exist; this is what lets Match act as an exhaustive switch. A new case needs a new Match
    /// parameter, which breaks every caller until it handles that case.
    /// </summary>
    private PollTick()
    {
    }

    /// <summary>Folds the tick into a value, with one function per case.</summary>
    public abstract T Match<T>(
        Func<SharedBoardSnapshot, T> polled,
        Func<BoundaryError, T> failed,
        Func<TimeSpan, T> waited,
        Func<PollStopReason, T> stopped);

    /// <summary>A fresh snapshot was read this tick.</summary>
    public sealed record Polled(SharedBoardSnapshot Snapshot) : PollTick
    {
        /// <summary>
        /// Only the matching function runs and the other three are never called, so a null passed
        /// for an unused case is not noticed here.
        /// </summary>
        public override T Match<T>(
            Func<SharedBoardSnapshot, T> polled,
            Func<BoundaryError, T> failed,
            Func<TimeSpan, T> waited,
            Func<PollStopReason, T> stopped) => polled(Snapshot);
    }

    /// <summary>The read failed.</summary>
    public sealed record Failed(BoundaryError Error) : PollTick
    {
        public override T Match<T>(
            Func<SharedBoardSnapshot, T> polled,
            Func<BoundaryError, T> failed,
            Func<TimeSpan, T> waited,
            Func<PollStopReason, T> stopped) => failed(Error);
    }

    /// <summary>No read this tick; <see cref="Remaining"/> is the wait still due.</summary>
    public sealed record Waited(TimeSpan Remaining) : PollTick
    {
        public override T Match<T>(
            Func<SharedBoardSnapshot, T> polled,
            Func<BoundaryError, T> failed,
            Func<TimeSpan, T> waited,
            Func<PollStopReason, T> stopped) => waited(Remaining);
    }

    /// <summary>The feed stopped without reading.</summary>
    public sealed record Stopped(PollStopReason Reason) : PollTick
    {
        public override T Match<T>(
            Func<SharedBoardSnapshot, T> polled,
            Func<BoundaryError, T> failed,
            Func<TimeSpan, T> waited,
            Func<PollStopReason, T> stopped) => stopped(Reason);
    }
}
