using System.Globalization;

namespace Welsabex.App.Shell;

/// <summary>One column of the Plan pane's tier comparison.</summary>
public sealed record PlanTierContent(string Name, string PriceLine, string Subtitle, IReadOnlyList<string> Features, string? Footnote);

/// <summary>The Plan pane's fixed words: the two tiers side by side, and how often a pending payment is checked.</summary>
public static class PlanCopy
{
    public static PlanTierContent Free { get; } = new(
        "Free",
        "£0",
        "What every team starts on.",
        ["Projects on this PC and shared projects", "The task board, Heads Up and the Brief", "Teams to share projects with"],
        null);

    public static PlanTierContent Team { get; } = new(
        "Team",
        "£69 a month",
        "A team carries the plan for every project it owns.",
        ["Everything in Free", "Momentum: tasks blocking you, tasks you're blocking, and team pressure"],
        "Bought a month at a time, at the website.");

    /// <summary>How often a card waiting on a payment checks again, e.g. "Checking every 5 seconds."</summary>
    public static string PollCadenceLine(TimeSpan cadence) =>
        cadence < TimeSpan.FromMinutes(1)
            ? $"Checking every {Every((int)Math.Max(1, Math.Round(cadence.TotalSeconds)), "second")}."
            : $"Checking every {Every((int)Math.Round(cadence.TotalMinutes), "minute")}.";

    private static string Every(int count, string unit) =>
        count == 1 ? unit : string.Create(CultureInfo.InvariantCulture, $"{count} {unit}s");
}
