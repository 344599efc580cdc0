namespace Welsabex.App.Shell;

/// <summary>
/// The version decision, at launch and before every host spawn: behind the mark refuses, level
/// with it carries on, ahead of it (or with no mark yet) levels the mark to this version and
/// carries on. A mark that cannot be read refuses, since it may name a newer release.
/// </summary>
public static class ReleaseMarkRule
{
    public static ReleaseMarkDecision Decide(ReleaseVersion ours, RecordedRelease recorded)
    {
        ArgumentNullException.ThrowIfNull(recorded);
        return recorded.Match<ReleaseMarkDecision>(
            none: () => ReleaseMarkDecision.LevelAndCarryOn.Instance,
            at: mark => mark > ours ? new ReleaseMarkDecision.Refuse(new Refusal.Newer(ours, mark))
                : mark == ours ? ReleaseMarkDecision.CarryOn.Instance
                : ReleaseMarkDecision.LevelAndCarryOn.Instance,
            unreadable: reason => new ReleaseMarkDecision.Refuse(new Refusal.Unreadable(ours, reason)));
    }
}

/// <summary>What <see cref="ReleaseMarkRule.Decide"/> found.</summary>
public abstract record ReleaseMarkDecision
{
    private ReleaseMarkDecision() { }

    public abstract T Match<T>(Func<T> levelAndCarryOn, Func<T> carryOn, Func<Refusal, T> refuse);

    /// <summary>
    /// The form App.cs calls, where each handler returns the step to run: a lambda that returns a
    /// lambda gives Match&lt;T&gt; no type to infer.
    /// </summary>
    public Action Match(Func<Action> levelAndCarryOn, Func<Action> carryOn, Func<Refusal, Action> refuse) =>
        Match<Action>(levelAndCarryOn, carryOn, refuse);

    public sealed record LevelAndCarryOn : ReleaseMarkDecision
    {
        public static LevelAndCarryOn Instance { get; } = new();

        public override T Match<T>(Func<T> levelAndCarryOn, Func<T> carryOn, Func<Refusal, T> refuse) => levelAndCarryOn();
    }

    public sealed record CarryOn : ReleaseMarkDecision
    {
        public static CarryOn Instance { get; } = new();

        public override T Match<T>(Func<T> levelAndCarryOn, Func<T> carryOn, Func<Refusal, T> refuse) => carryOn();
    }

    public sealed record Refuse(Refusal Why) : ReleaseMarkDecision
    {
        public override T Match<T>(Func<T> levelAndCarryOn, Func<T> carryOn, Func<Refusal, T> refuse) => refuse(Why);
    }
}
