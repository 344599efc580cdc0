namespace Welsabex.App.Shell;

/// <summary>
/// The user's pending kind choice. The <see cref="Raw" /> projection of every
/// member is the wire text the local daemon's save boundary speaks.
/// </summary>
public abstract record KindChoice
{
    /// <summary>
    /// Only the nested records can derive, so every choice is either Set or Clear.
    /// </summary>
    private KindChoice()
    {
    }

    /// <summary>
    /// The wire text of the choice; null when no choice is pending.
    /// </summary>
    public abstract string? Raw { get; }

    /// <summary>
    /// A single-axis choice: one of the shared <see cref="TaskKinds.Kind" />
    /// headline names.
    /// </summary>
    public sealed record Set(TaskKinds.Kind Kind) : KindChoice()
    {
        public override string? Raw => Kind.Raw;
    }

    /// <summary>
    /// No choice pending.
    /// </summary>
    public sealed record Clear : KindChoice
    {
        private Clear()
        {
        }

        public override string? Raw => null;

        /// <summary>
        /// No choice pending.
        /// </summary>
        public static Clear Instance { get; } = new();
    }

    /// <summary>
    /// Parses a raw wire kind. A null value is <see cref="Clear" />, every
    /// known kind name yields a <see cref="Set" />, and any other value is
    /// null.
    /// </summary>
    public static KindChoice? Of(string? raw)
    {
        // Null is tested before TaskKinds.Of is called, so missing wire text means Clear. Unknown
        // non-null text returns null rather than Clear, so callers can tell a rejected value from
        // no choice.
        return raw is null
            ? Clear.Instance
            : TaskKinds.Of(raw) is { } kind
                ? new Set(kind)
                : null;
    }
}

/// <summary>
/// The pending kind choice the shell remembers while the request that sets it
/// is in flight, with the time the daemon acknowledged it, if any.
/// </summary>
public sealed record PendingKind(KindChoice Choice, long? AcknowledgedAt = null);
