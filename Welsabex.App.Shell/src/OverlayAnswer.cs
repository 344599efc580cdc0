namespace Welsabex.App.Shell;

using System;
using Welsabex.Boundary;

public abstract record OverlayAnswer
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Confirmed and Cancelled
    /// are the only answers and Match covers every case.
    /// </summary>
    private OverlayAnswer()
    {
    }

    /// <summary>
    /// Collapses the answer to one value: the typed text on a confirmation,
    /// the fallback for a cancellation.
    /// </summary>
    public abstract T Match<T>(
        Func<string, T> confirmed,
        Func<T> cancelled);

    /// <summary>
    /// The cancellation an escape answers with: the typed reject note when
    /// the overlay carries one, so what was written carries over unsent;
    /// bare for an overlay that collects none.
    /// </summary>
    public static OverlayAnswer CancelOf(ShellOverlay? overlay, string noteText) =>
        overlay is ConfirmationOverlay { Prompt.Note: not null }
            ? new Cancelled(noteText)
            : Cancelled.Instance;

    /// <summary>
    /// The overlay answered with a text — what the confirmation prompts collect.
    /// </summary>
    public sealed record Confirmed(string Note) : OverlayAnswer
    {
        public override T Match<T>(
            Func<string, T> confirmed,
            Func<T> cancelled) =>
            confirmed(Note);
    }

    /// <summary>
    /// The overlay was backed out of. <paramref name="Note"/> carries the
    /// confirmation's typed reject note out unsent — so what was written
    /// is not lost to an escape — and <c>null</c> outside a confirmation.
    /// </summary>
    public sealed record Cancelled(string? Note = null) : OverlayAnswer
    {
        /// <summary>
        /// This is the shared bare cancellation with a null Note. Record equality makes any new
        /// Cancelled() equal to it.
        /// </summary>
        public static Cancelled Instance { get; } = new();

        /// <summary>
        /// Match drops Note here, so a note carried out by an escape reaches callers only by
        /// reading Cancelled.Note directly, never through the cancelled callback.
        /// </summary>
        public override T Match<T>(
            Func<string, T> confirmed,
            Func<T> cancelled) =>
            cancelled();
    }
}
