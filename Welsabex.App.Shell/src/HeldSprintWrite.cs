using System.Collections.Immutable;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// A board write the engine could not take yet. The write waits in the shell and carries the
/// dispatch's identifiers unchanged.
/// </summary>
public sealed record HeldSprintWrite(
    string Account,
    BriefTarget Target,
    string TaskId,
    Guid SprintId,
    Guid CommandId,
    int Attempts,
    DateTimeOffset NextAttemptAt,
    DateTimeOffset? NotFoundSince = null)
{
    /// <summary>The longest wait between attempts.</summary>
    public static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(5);

    /// <summary>The shortest wait while the owner is signed out. No state is entered by it.</summary>
    public static readonly TimeSpan SignInWait = TimeSpan.FromMinutes(1);

    /// <summary>How long a write may carry not-found before the task is gone.</summary>
    public static readonly TimeSpan NotFoundFor = TimeSpan.FromHours(6);

    /// <summary>A write held for the first time, attempted at once.</summary>
    public static HeldSprintWrite For(string account, BriefTarget target, string taskId, Guid sprintId, Guid commandId, DateTimeOffset now)
        => new(account, target, taskId, sprintId, commandId, Attempts: 0, NextAttemptAt: now);

    /// <summary>
    /// What a further refusal makes of this write. No refusal means it landed. A definite refusal
    /// listed in <see cref="EndsForGood"/> <em>ends</em> the handling for good, with the line the
    /// board words give for it. A signed-out refusal is not an attempt and enters no state; only
    /// the next attempt moves, never sooner than <see cref="SignInWait"/>. Anything else holds and
    /// waits, ever more slowly. A definite not-found holds until it has been carried for
    /// <see cref="NotFoundFor"/>, counted from the first such refusal.
    /// </summary>
    public HeldSprintFate After(BriefRefusal? refusal, DateTimeOffset now)
    {
        // A null refusal means the write committed; trying again would apply the same dispatch a
        // second time.
        if (refusal is null) return HeldSprintFate.Landed.Instance;

        if (refusal.IsDefinite && EndsForGood.Contains(refusal.Code))
            return new HeldSprintFate.Ended(
                BoardWords.TaskSourceWords(refusal.Code)
                ?? "Welsabex couldn’t save this change. Check it and try again.");

        // This is matched on the raw code, so it needs no BriefCode entry. Attempts stays as it is
        // and NotFoundSince is kept.
        if (refusal.RawCode == "welsabex.not_signed_in")
        {
            // The wait comes from the current count and is floored at SignInWait. At 0 attempts
            // Wait gives 1s, so the next try is a minute out; at 9 attempts it gives 256s.
            var wait = Wait(attempts: Attempts);
            return new HeldSprintFate.Retry(this with
            {
                NextAttemptAt = now + (wait > SignInWait ? wait : SignInWait),
            });
        }

        var carried = refusal.IsDefinite && (refusal.Code == BriefCode.TaskNotFound || (refusal.RawCode is null && refusal.StatusCode == 404));
        // The first not-found sets the clock and later ones keep it. Other refusals leave it as it
        // is, and this method never clears it. A first 404 at 10:00 ends on any not-found at or
        // after 16:00.
        var since = carried ? NotFoundSince ?? now : NotFoundSince;

        if (carried && now - since >= NotFoundFor)
            return new HeldSprintFate.Ended("This task no longer exists.");

        return new HeldSprintFate.Retry(this with
        {
            Attempts = Attempts + 1,
            NextAttemptAt = now + Wait(attempts: Attempts + 1),
            NotFoundSince = since,
        });
    }

    /// <summary>Doubling from a second, capped at <see cref="LongestWait"/>.</summary>
    private static TimeSpan Wait(int attempts)
    {
        // Attempt 1 waits 1s, attempt 2 waits 2s and attempt 9 waits 256s. From attempt 10 on,
        // 512s is capped at 300s. The clamp keeps 0 or negative counts at 1s and bounds the
        // exponent.
        var wait = TimeSpan.FromSeconds(Math.Pow(2, Math.Clamp(attempts - 1, 0, 9)));
        return wait < LongestWait ? wait : LongestWait;
    }

    /// <summary>
    /// Refusals that mean the write never belonged. An unrecognised code is transient until its
    /// meaning is known.
    /// </summary>
    public static ImmutableHashSet<BriefCode> EndsForGood { get; } =
        [BriefCode.WelsabexTaskReadOnly];
}

/// <summary>What a retry attempt's refusal made of a held write.</summary>
public abstract record HeldSprintFate
{
    /// <summary>
    /// The constructor is private, so only the nested records can derive and Match covers every
    /// fate.
    /// </summary>
    private HeldSprintFate()
    {
    }

    public abstract T Match<T>(Func<T> landed, Func<HeldSprintWrite, T> retry, Func<string, T> ended);

    /// <summary>The write committed; further attempts would double-apply the dispatch.</summary>
    public sealed record Landed : HeldSprintFate
    {
        private Landed()
        {
        }

        public static Landed Instance { get; } = new();

        public override T Match<T>(Func<T> landed, Func<HeldSprintWrite, T> retry, Func<string, T> ended) => landed();
    }

    /// <summary>Still held, under the next wait.</summary>
    public sealed record Retry(HeldSprintWrite Next) : HeldSprintFate
    {
        public override T Match<T>(Func<T> landed, Func<HeldSprintWrite, T> retry, Func<string, T> ended) => retry(Next);
    }

    /// <summary>Given up on, with the line that goes to the owner.</summary>
    public sealed record Ended(string Line) : HeldSprintFate
    {
        public override T Match<T>(Func<T> landed, Func<HeldSprintWrite, T> retry, Func<string, T> ended) => ended(Line);
    }
}
