namespace Welsabex.Boundary;

/// <summary>
/// One host session's stderr diagnostics as the harness captured
/// them: the bounded tail (the first eight lines and the eight per
/// second plus the last eight, each capped at 512 characters — two
/// recorded hang-into-crash shapes held 1499 and 3648 such lines, so
/// the bound is real) plus a lifetime count. Overflow of either
/// bound is <i>observability</i>: a diagnostic that itself thrashed
/// the window claiming failure would rank as a product failure
/// (north star clause 6), which is why the rendered absence says
/// “trimmed” rather than “failure” — while host silence
/// (<c>LinesSeen == 0</c>) renders “silent”, because a host that
/// ships never stderr at all is a real diagnostic state of its own.
/// </summary>
internal sealed record HostLog(string Tail, long LinesSeen)
{
    // Established value from the boundary host-log probe
    // (DUZ-e1aa0e03-boundary-probes-validate-host-log-overflow), which
    // proves a window still holding every tail line counts the lines it
    // rejected instead of discarding them.
    internal bool Overflowed => LinesSeen > 64;

    /// <summary>
    /// Pairs the host's stderr tail with its lifetime line count as read at this call. The count is
    /// not limited by the tail's bound, so 65 lines seen already reports Overflowed while the tail
    /// holds fewer.
    /// </summary>
    internal static HostLog Of(HostProcess host) =>
        new(host.StderrTail, host.StderrLinesSeen);
}

/// <summary>
/// Every diagnostic the boundary attempted to observe against one
/// window, oldest first, plus the observations shed against the
/// per-window capacity. A window is an exchange client's lifetime —
/// one per browser session, since <see cref="BoundaryWorkspace"/>
/// constructs its own — not a process run: the update path may fork
/// and replace a host mid exchange, and a redirected window keeps its
/// whole path while an abandoned one shows only its earliest
/// sessions.
/// </summary>
internal sealed record HostLogSet(IReadOnlyList<HostLog> Logs, long Dropped)
{
    /// <summary>
    /// <paramref name="later"/> is an exchange that began later. Both
    /// sets, in order: a window that has abandoned hosts and then
    /// failed must report all of them — the abandonment is the common
    /// trigger, and believing the current host alone reports a window
    /// as silent while hiding its most relevant host's tail.
    /// </summary>
    internal HostLogSet Then(HostLogSet later) => new(
        [.. Logs, .. later.Logs],
        Dropped + later.Dropped);
}
