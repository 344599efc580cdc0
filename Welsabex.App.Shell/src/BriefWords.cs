/*
 * Builds every user-facing string for the Brief and its sprints: fixed constants, plus small
 * builders that fill in sprint numbers, dates, day counts, section lists and reason-specific error
 * texts. Dates come from fixed English day and month tables with invariant digits, so the output
 * never follows the device culture. For the sprint bar, SprintBar calls BarLine, which gets a day
 * count from SprintDays. DayLine turns that count into a phrase, and if it yields nothing BarLine
 * falls back to the first working day. ImpactFirstLine shortens the first line of an impact text
 * to HeadlineLimit runes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The words the Brief shows.
/// </summary>
public static class BriefWords
{
    /// <summary>
    /// Counted in runes (Unicode scalar values), not UTF-16 chars. A shortened headline from
    /// ImpactFirstLine is at most this many runes, counting the trailing ellipsis.
    /// </summary>
    public const int HeadlineLimit = 120;

    public const string OwnerRequired = "Only the project’s owners can change the Brief and its sprints.";

    public const string DuplicateMachineName = "Two machines can’t have the same name.";

    public const string NewSprint = "New Sprint…";

    public const string PullIntoWhichSprint = "Pull into which sprint?";

    public const string NewEndLabel = "New end date (optional)";
    public const string Reported = "Reported";

    public const string KeepMine = "Keep Mine";

    public const string UseTheirs = "Use Theirs";

    public const string TryAgain = "Try Again";

    public const string SixWeeks = "A sprint can last at most six weeks from its start.";

    public const string InvalidDocument = "This change to the Brief can’t be saved. Check it and try again.";

    public const string InvalidSettings = "These settings can’t be saved. Check them and try again.";

    public const string UnknownBriefId = "Something you edited was removed from the Brief meanwhile. Check the Brief and try again.";

    public const string InvalidTimeZone = "This device’s time zone isn’t one Welsabex knows, so a sprint can’t use it.";

    public const string InvalidDates = "A sprint ends on or after its start, has at least one working day, and lasts at most six weeks.";

    public const string SprintsOff = "This project doesn’t work in sprints. Turn on Work in sprints in Settings first.";

    public const string SprintsStillOpen = "End every open sprint before turning off Work in sprints.";

    public const string UnknownSprint = "Welsabex couldn’t find that sprint.";

    public const string SprintNotOpen = "That sprint has ended. Reopen it first.";

    public const string ProposalStale = "The Brief changed since this was proposed. Edit it to accept it.";

    public const string ProposalNotOpen = "This proposal has already been decided or withdrawn.";

    public const string ProposalNotFound = "This proposal is no longer there.";

    public const string TaskOwnerRequired = "Only this task’s owner can move it.";

    public const string TaskNotFound = "This task no longer exists.";

    public const string TaskInClosedSprint = "This task’s sprint has ended. Reopen the sprint to change it.";

    public const string TaskAlreadyComplete = "This task is done, so it stays where it is.";

    public const string TaskInTechDebt = "This task is in Tech Debt. Pull it into a sprint instead.";

    public const string TaskClaimed = "Someone is working on this task. Whoever holds it must drop it first.";

    public const string TaskAttemptRunning = "An agent is working on this task. Stop it or wait, then move it.";

    public const string AlreadyInTechDebt = "This task is already in Tech Debt.";

    public const string NotInTechDebt = "This task isn’t in Tech Debt anymore.";

    public const string AlreadyEnrolled = "This task is with the agents now. Change it from the Agents board.";

    public const string CommandTooLarge = "This change is too large to save. Shorten it and try again.";

    public const string RefusedGenerally = "Welsabex couldn’t save this change. Check it and try again.";

    public const string EndsBeforeStart = "A sprint can’t end before it starts.";

    public const string NoWorkingDay = "A sprint needs at least one working day.";

    public const string DecisionNeedsSprint = "Pick the sprint this decision is for.";

    public const string NoOpenSprint = "A sprint decision needs an open sprint. Start one, or make the decision lasting.";

    public const string Unconfirmed = "Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.";

    public const string SprintsSettingsPath = "Settings › Projects › Sprints";

    public const string RevisionTooLong = "The Brief is too long to save. Shorten something and try again.";

    public const string ControlCharacter = "Remove the tab or other special character, then try again.";

    public const string ReadFailed = "The Brief couldn’t be loaded. Try again.";

    public const string Unavailable = "The Brief is available on shared projects once you’re signed in.";

    public const string AlreadySaved = "This was already saved.";

    public const string EmptySection = "Nothing here yet.";

    public const string Theirs = "Theirs: the Brief now";

    public const string Mine = "Mine: as you typed it";

    public const string Loading = "Loading the Brief…";

    public const string LoadingShort = "Loading…";

    public const string Dismiss = "Dismiss";

    public const string Stage = "Stage";

    public const string HouseRule = "House rule";

    public const string Area = "Area";

    public const string Standard = "Standard";

    public const string AddStandard = "Add a standard";

    public const string AddArea = "Add an area";

    public const string AppliesTo = "Applies to";

    public const string Decision = "Decision";

    public const string MachineName = "Name";

    public const string OperatingSystem = "Operating system";

    public const string WhatItCanDo = "What it can do";

    public const string Expanded = "expanded";

    public const string Collapsed = "collapsed";

    public const string Selected = "Selected";

    public const string SprintsTitle = "Sprints";

    public const string BriefTitle = "Brief";

    public const string NewSprintTitle = "New Sprint";

    public const string Edit = "Edit";

    public const string Done = "Done";

    public const string Cancel = "Cancel";

    public const string GoalPlaceholder = "What this sprint builds";

    public const string NoGoal = "No goal yet";

    public const string EndedSprints = "Ended sprints";

    public const string Goal = "Goal";

    public const string DatesLabel = "Dates";

    public const string OneWeek = "1 week";

    public const string TwoWeeks = "2 weeks";

    public const string StartsLabel = "Starts";

    public const string EndsLabel = "Ends";

    public const string WhyThisChange = "Why this change";

    public const string Add = "Add";

    public const string Remove = "Remove";

    public const string WorkInSprints = "Work in sprints";

    public const string StartSprintOne = "Start Sprint 1";

    /// <summary>
    /// Built on SprintTitle, so 3 gives "Waiting on a task in ended Sprint 3" with invariant
    /// digits.
    /// </summary>
    public static string WaitingOnEndedSprint(int number) => "Waiting on a task in ended " + SprintTitle(number);
    public const string PutUnfinishedTasks = "Put the unfinished tasks in Sprint 1";

    public const string WhoMayCoordinate = "Who may coordinate";

    public const string WhoMayPropose = "Who may propose";

    public const string OwnersAgents = "The owners’ agents";

    public const string ChosenAgents = "Only the agents chosen here";

    public const string UnknownRule = "Set on a newer version of Welsabex";

    public const string Coordinator = "Coordinator";

    public const string ClearCoordinator = "Clear";

    public const string ClearCoordinatorHint = "Clear lets another allowed agent take over coordinating.";

    public const string CoordinatorCleared = "The coordinator was cleared.";

    public const string NoCoordinator = "No agent was coordinating, so there was nothing to clear.";

    public const string ChooseAnAgent = "Tick at least one agent. With none chosen, no agent could coordinate or propose.";

    public const string StartASprintNow = "Start a sprint now";

    /// <summary>
    /// A running sprint with Day 3 of 10 Days gives "day 3 of 10". An overrun sprint gives "ended "
    /// plus the short form of plannedEnd. Every other phase, or a running count whose Day is below
    /// 1, returns null so BarLine can fall back. A null count throws.
    /// </summary>
    public static string DayLine(SprintDayCount count, DateOnly plannedEnd) {
        ArgumentNullException.ThrowIfNull(count);
        return count.Phase switch {
            SprintPhase.Running when count.Day >= 1 => string.Create(CultureInfo.InvariantCulture, $"day {count.Day} of {count.Days}"),
            SprintPhase.Overrun => "ended " + ShortDate(plannedEnd),
            _ => null
        };
    }

    /// <summary>
    /// Returns null for null input and for an empty first line. Otherwise it returns the line
    /// unchanged if it fits, or cut to fit with an ellipsis.
    /// </summary>
    public static string ImpactFirstLine(string impact) {
        if (impact is null) {
            return null;
        }
        var canonical = BriefCanonical.Text(impact);
        var first = canonical.IndexOf('\n', StringComparison.Ordinal);
        // The first line is cut from the canonical text at the first '\n' and then run through
        // BriefCanonical.Text again on its own.
        var line = BriefCanonical.Text(first < 0 ? canonical : canonical[..first]);
        if (line.Length == 0) {
            return null;
        }
        // Working in runes keeps a surrogate pair, such as an emoji outside the Basic Multilingual
        // Plane, as one unit, so neither the count nor the cut can split it.
        var runes = line.EnumerateRunes().ToList();
        if (runes.Count <= HeadlineLimit) {
            return line;
        }
        // Trim back to the last space inside the limit so a word is not cut in half;
        // with no space in range (one long word), cut just short of the limit without splitting a character.
        var lastSpace = runes.Take(HeadlineLimit).ToList().FindLastIndex(rune => BriefCanonical.IsWhiteSpace(rune.Value));
        // lastSpace is an index within the first HeadlineLimit runes, so it is at most 119 and the
        // kept part plus the ellipsis never exceeds the limit.
        List<Rune> kept;
        if (lastSpace < 0) {
            // Taking 119 runes leaves room for the ellipsis, so the result is exactly 120 runes
            // before any trimming below.
            kept = runes.Take(HeadlineLimit - 1).ToList();
            // Trailing zero-width joiners (U+200D), variation selectors (U+FE0E, U+FE0F) and
            // non-spacing marks attach to a neighbouring character. Left at the cut end they would
            // dangle without it, so they are dropped until the last kept rune is not one of them.
            while (kept.Count > 0 && (kept[^1].Value is 0x200D or 0xFE0E or 0xFE0F || Rune.GetUnicodeCategory(kept[^1]) == UnicodeCategory.NonSpacingMark)) {
                kept.RemoveAt(kept.Count - 1);
            }
            // An odd run of regional indicators would leave half a flag behind.
            var regional = 0;
            // Counts the unbroken run of regional indicator symbols (U+1F1E6 to U+1F1FF) at the
            // end. Five trailing indicators is odd, so the last is removed and four remain, two
            // whole flags.
            for (var i = kept.Count - 1; i >= 0 && kept[i].Value is >= 0x1F1E6 and <= 0x1F1FF; i--) {
                regional++;
            }
            if (regional % 2 == 1) {
                kept.RemoveAt(kept.Count - 1);
            }
        } else {
            // With the last space at index 110, runes 0 to 109 are kept. The loop then drops any
            // further trailing whitespace, so "word   " ends as "word" before the ellipsis.
            kept = runes.Take(lastSpace).ToList();
            while (kept.Count > 0 && BriefCanonical.IsWhiteSpace(kept[^1].Value)) {
                kept.RemoveAt(kept.Count - 1);
            }
        }
        var builder = new StringBuilder();
        foreach (var rune in kept) {
            builder.Append(rune.ToString());
        }
        // The ellipsis (U+2026) is only added on this shortened path; text that fits is returned
        // without it.
        return builder.Append('\u2026').ToString();
    }

    /// <summary>
    /// Indexed by the DayOfWeek value (Sunday is 0) and by Month minus 1. Fixed English names keep
    /// the output the same whatever the current culture is.
    /// </summary>
    private static readonly string[] ShortDays = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];
    private static readonly string[] Days = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];
    private static readonly string[] ShortMonths = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// Full weekday name, day of month with no leading zero, then the short month name.
    /// </summary>
    public static string FullDate(DateOnly day) => Days[(int)day.DayOfWeek] + " " + day.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + ShortMonths[day.Month - 1];

    /// <summary>
    /// Same layout as FullDate but with the three-letter weekday. Dates and DayLine use this form.
    /// </summary>
    public static string ShortDate(DateOnly day) => ShortDays[(int)day.DayOfWeek] + " " + day.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + ShortMonths[day.Month - 1];

    /// <summary>
    /// There is no discard arm, so a key outside these eight makes the switch expression throw a
    /// SwitchExpressionException at run time. Sprint reuses SprintsTitle, "Sprints".
    /// </summary>
    public static string SectionName(BriefSectionKey section) => section switch {
        BriefSectionKey.Sprint => SprintsTitle,
        BriefSectionKey.Decisions => "Decisions",
        BriefSectionKey.Impact => "Impact",
        BriefSectionKey.About => "About",
        BriefSectionKey.HouseRules => "House rules",
        BriefSectionKey.Standards => "Standards",
        BriefSectionKey.Machines => "Machines",
        BriefSectionKey.TechDebt => "Tech Debt",
    };

    /// <summary>
    /// Converts the name to its key through BriefSectionNames.Key, then uses the same display names
    /// as SectionName.
    /// </summary>
    public static string SectionTitle(BriefSectionName name) => SectionName(BriefSectionNames.Key(name));

    /// <summary>
    /// Orders the keys through BriefSectionKeys.InOrder before naming them. No keys gives null, one
    /// gives its name, and three give "A, B and C" with no comma before "and".
    /// </summary>
    public static string SectionsNamed(System.Collections.Generic.IEnumerable<BriefSectionKey> sections) {
        var names = BriefSectionKeys.InOrder(sections).Select(SectionName).ToList();
        return names.Count switch {
            0 => null,
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
        };
    }

    /// <summary>
    /// When SectionsNamed returns null because no sections were given, the message falls back to
    /// "The Brief".
    /// </summary>
    public static string Conflict(System.Collections.Generic.IEnumerable<BriefSectionKey> sections) => $"{SectionsNamed(sections) ?? "The Brief"} changed while you were editing. Choose what to keep, then press Done.";

    /// <summary>
    /// Invariant culture keeps the digits in the sprint number the same on every device locale.
    /// </summary>
    public static string SprintTitle(int number) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Sprint {number}");

    public static string EndButton(int number) => "End " + SprintTitle(number) + "…";

    public static string ReopenButton(int number) => "Reopen " + SprintTitle(number) + "…";

    public static string EndConfirm(int number) => "End " + SprintTitle(number) + "? Its tasks leave the board until you reopen it. Open drop requests on them close.";
    public static string EndConfirmButton(int number) => "End " + SprintTitle(number);

    public static string ReopenConfirm(int number) => "Reopen " + SprintTitle(number) + "? Its tasks come back to the board.";
    public static string ReopenConfirmButton(int number) => "Reopen " + SprintTitle(number);

    /// <summary>
    /// With a bar line the result reads like "Sprint 2 · day 3 of 10". When BarLine returns null,
    /// only the title is shown.
    /// </summary>
    public static string SprintBar(int number, DateOnly starts, DateOnly ends, string timeZone, IReadOnlyCollection<string> workWeek, DateTimeOffset asOf) {
        var line = BarLine(starts, ends, timeZone, workWeek, asOf);
        return line is null ? SprintTitle(number) : SprintTitle(number) + " · " + line;
    }

    /// <summary>
    /// Returns null when SprintDays.For has no count. Otherwise it returns DayLine's phrase if
    /// there is one, or else the first working day on or after starts. A null workWeek throws
    /// before any work is done.
    /// </summary>
    public static string BarLine(DateOnly starts, DateOnly ends, string timeZone, IReadOnlyCollection<string> workWeek, DateTimeOffset asOf) {
        ArgumentNullException.ThrowIfNull(workWeek);
        var count = SprintDays.For(starts, ends, timeZone, workWeek, asOf);
        if (count is null) {
            return null;
        }
        var line = DayLine(count, ends);
        if (line is not null) {
            return line;
        }
        // The "starts" text is only shown if SprintDates finds a first working day and that day is
        // not after ends. Otherwise the bar shows no line at all.
        return SprintDates.FirstWorkingDay(starts, workWeek) is { } firstDay && firstDay <= ends ? "starts " + FullDate(firstDay) : null;
    }

    public static string ClearDone(bool worksInSprints) => worksInSprints ? "Clear Done in All Sprints" : "Clear Done";

    public static string StartedBy(string agent) => "Started by " + agent;

    public static string DatesChangedBy(string agent) => "Dates changed by " + agent;

    public static string EndedBy(string agent) => "Ended by " + agent;

    /// <summary>
    /// A null, zero or negative count gives the wording with no number. One gives the singular
    /// form, and 4 gives "4 of its tasks are still being worked on…".
    /// </summary>
    public static string RunningWork(int? running) {
        return running switch {
            null or <= 0 => "Some of its tasks are still being worked on. Stop them or wait, then end the sprint.",
            1 => "1 of its tasks is still being worked on. Stop it or wait, then end the sprint.",
            var count => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{count} of its tasks are still being worked on. Stop them or wait, then end the sprint."),
        };
    }

    /// <summary>
    /// Each named verdict gets its own message. Any other verdict gets InvalidDates, which states
    /// all three date rules at once.
    /// </summary>
    public static string DatesProblem(SprintDatesVerdict verdict) => verdict switch {
        SprintDatesVerdict.EndsBeforeStart => EndsBeforeStart,
        SprintDatesVerdict.NoWorkingDay => NoWorkingDay,
        SprintDatesVerdict.TooLong => SixWeeks,
        _ => InvalidDates,
    };

    /// <summary>
    /// Each known reason gets its own text. Any other reason gets a message that says nothing
    /// changed.
    /// </summary>
    public static string NotSent(BriefNotSent reason) => reason switch {
        BriefNotSent.SignedOut => "Sign in to Welsabex Buzz to change the Brief.",
        BriefNotSent.NoAccess => "You can’t change this project’s Brief from this account.",
        BriefNotSent.Unavailable => "This Welsabex server doesn’t have the Brief yet.",
        BriefNotSent.UpdateRequired => "Update Welsabex Buzz to change the Brief.",
        _ => "Welsabex couldn’t save this change. Nothing changed. Try again.",
    };

    /// <summary>
    /// Mirrors NotSent reason for reason, but every text tells the user a retry won't save the
    /// change twice. Any other reason falls back to Unconfirmed.
    /// </summary>
    public static string FailedAfterSending(BriefNotSent reason) => reason switch {
        BriefNotSent.SignedOut => "Sign in to Welsabex Buzz, then try again: this change won’t be saved twice.",
        BriefNotSent.NoAccess => "Welsabex couldn’t confirm this change from this account. Try again: it won’t be saved twice.",
        BriefNotSent.Unavailable => "This Welsabex server doesn’t have the Brief yet. Try again later: this change won’t be saved twice.",
        BriefNotSent.UpdateRequired => "Update Welsabex Buzz, then try again: this change won’t be saved twice.",
        _ => Unconfirmed,
    };

    /// <summary>
    /// The N0 format with invariant culture adds group separators and no decimals, so 5000 shows as
    /// "5,000".
    /// </summary>
    public static string TooLong(int limit) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"This is too long. Keep each entry to {limit:N0} characters.");

    public static string Dates(DateOnly starts, DateOnly ends) => ShortDate(starts) + " – " + ShortDate(ends);

    /// <summary>
    /// Only exactly 1 takes the singular form. Zero and any other number, including negatives, read
    /// as "N more agents chosen".
    /// </summary>
    public static string MoreAgentsChosen(int count) {
        if (count == 1) {
            return "1 more agent chosen";
        }
        return count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " more agents chosen";
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Sprint" or null map to "Other".
    /// </summary>
    public static string Scope(string raw) => raw switch {
        "sprint" => "This sprint",
        "lasting" => "Lasting",
        _ => "Other",
    };

    /// <summary>
    /// Wraps name in curly quotes (U+201C, U+201D). The text that follows why starts a new
    /// sentence, and why is inserted exactly as given with no punctuation added.
    /// </summary>
    public static string CreatedWithoutSprint(string name, string why) {
        return "\u201C" + name + "\u201D was created with agent reporting on, but Work in sprints is off: " + why + " You can turn it on in " + SprintsSettingsPath + ".";
    }

    public static string CreatedSprintUnconfirmed(string name) {
        return "\u201C" + name + "\u201D was created with agent reporting on, but Welsabex couldn’t confirm whether Work in sprints is on. Check " + SprintsSettingsPath + ".";
    }

    /// <summary>
    /// Starts with a space so it can be appended straight after another sentence. Being an
    /// expression-bodied property, it is rebuilt on each read.
    /// </summary>
    public static string SprintsOffToo => " Work in sprints is off too; you can turn it on in " + SprintsSettingsPath + ".";
}
