using System.Collections.Immutable;

namespace Welsabex.App.Shell;

// The Brief page, sprint settings, proposal answers and the sprint writes this device still holds.
public sealed partial record ShellState
{
    public BriefPageState Brief { get; init; } = BriefPageState.Closed;

    public SprintsSettingsState SprintsSettings { get; init; } = SprintsSettingsState.Initial;

    public ProposalAnswers ProposalAnswers { get; init; } = ProposalAnswers.Empty;

    public ImmutableArray<HeldSprintWrite> HeldSprintWrites { get; init; } = ImmutableArray<HeldSprintWrite>.Empty;

    /// <summary>Opens the Brief page on <paramref name="target"/>.</summary>
    public ShellState BriefShown(BriefTarget target) =>
        this with { Brief = Brief.Opened(target), ShowsBrief = true };

    /// <summary>Holds a sprint write, in place of any earlier one for the same task.</summary>
    public ShellState WithHeldSprintWrite(HeldSprintWrite held)
    {
        ArgumentNullException.ThrowIfNull(held);
        return this with
        {
            HeldSprintWrites = [.. HeldSprintWrites.Where(write => write.TaskId != held.TaskId), held],
        };
    }

    /// <summary>The held writes of this account and Brief target whose retry time has come.</summary>
    public IEnumerable<HeldSprintWrite> HeldSprintWritesDue(DateTimeOffset now) =>
        HeldSprintWritesHere().Where(write => write.NextAttemptAt <= now);

    /// <summary>How long until the soonest held write here is due, or null when none waits.</summary>
    public TimeSpan? HeldSprintWake(DateTimeOffset now) =>
        HeldSprintWritesHere().Select(write => write.NextAttemptAt).DefaultIfEmpty().Min() is var soonest
        && soonest != default
            ? soonest > now ? soonest - now : TimeSpan.Zero
            : null;

    private IEnumerable<HeldSprintWrite> HeldSprintWritesHere() =>
        SignedInAccountId is not { } account || BriefTarget.Of(ActiveSharedBinding) is not { } target
            ? []
            : HeldSprintWrites.Where(write => write.Account == account && write.Target == target);
}
