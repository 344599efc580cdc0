namespace Welsabex.App.Shell;

/// What a host call's outcome means for the client: forget the pending reconcile, drop focus, or both.
internal readonly record struct HostVerdict(bool ForgetReconcile, bool DropFocus);

/// Decides, from the sequence numbers seen around a host call and the kind of call,
/// what the client must forget. When neither the child nor the host changed, nothing moves.
internal static class HostRestartRule
{
    public static HostVerdict VerdictFor(long seen, long before, long after, HostOp op)
    {
        // The child is new when the sequence moved between what the client saw and the value read
        // just before the call.
        bool childIsNew = before != seen;
        bool hostDecided = after != before;

        // With no change on either side, nothing is forgotten and focus stays.
        if (!childIsNew && !hostDecided) { return new(false, false); }

        // A walk forgets the reconcile only when the host itself moved the sequence.
        return op switch
        {
            HostOp.Open       => new(true, false),
            HostOp.Walk       => new(hostDecided, true),
            HostOp.RefusedWalk=> new(false, true),
            HostOp.Read or HostOp.Start => new(true, true),
        };
    }
}
