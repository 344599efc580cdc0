using System;
using System.Diagnostics;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;
using System.Collections.Immutable;

namespace Welsabex.App.Shell;

/// <summary>
/// What pressing Save on the Brief page does, given what was typed and the state read since.
/// </summary>
internal abstract record BriefSubmit
{
    private BriefSubmit()
    {
    }

    /// <summary>The one command to send.</summary>
    internal sealed record Send(BriefWrite Write) : BriefSubmit;

    /// <summary>Nothing changed: close the form without sending.</summary>
    internal sealed record Nothing : BriefSubmit;

    /// <summary>Typed wrongly. The form stays open and nothing is sent.</summary>
    internal sealed record Problem(string Message) : BriefSubmit;

    /// <summary>
    /// Turns a submitted form into the command it means, checking what can be checked without
    /// asking the server.
    /// </summary>
    internal static BriefSubmit For(BriefEdit edit, BriefRead read, DeviceDay day) => edit switch
    {
        BriefEdit.Section section => ForSection(section, read),
        BriefEdit.NewSprint created => ForNewSprint(created, read, day),
        BriefEdit.Sprint sprint => ForSprint(sprint, read),
        _ => throw new UnreachableException("Every edit is a section, a new sprint or a sprint."),
    };

    private static BriefSubmit ForSection(BriefEdit.Section section, BriefRead read)
    {
        // Compared in prepared form, so differences that preparation removes do not count as a
        // change.
        var prepared = BriefSectionEdits.Prepared(section.Typed);
        // Both content and name must match for Nothing, so a rename alone still sends. This runs
        // before any check, so an unchanged form closes even if its base text breaks a limit.
        if (prepared.SameContent(section.Base) && prepared.Name == section.Base.Name)
            return new Nothing();
        if (BriefSectionEdits.Problem(prepared) is { } problem) return new Problem(problem);
        // The reason has its own 500 limit, apart from the 2000 that goals and impact get.
        if (!BriefTextLimits.Fits(section.Reason, BriefTextLimits.Reason))
            return new Problem(BriefWords.TooLong(BriefTextLimits.Reason));

        // The editor's text can be too long to fit together with the rest, then no revision
        // of it would save at all; that shows here instead of as a refusal afterwards.
        if (RevisionProblem(BriefTextLimits.With(read.Sections, prepared)) is { } tooBig)
            return new Problem(tooBig);

        // A blank or whitespace-only reason is sent as null, not as an empty string.
        var write = new BriefWrite.Sections(section.BaseRevision, [prepared],
            string.IsNullOrWhiteSpace(section.Reason) ? null : section.Reason)
        { CommandId = section.CommandId };
        return new Send(write);
    }

    private static BriefSubmit ForNewSprint(BriefEdit.NewSprint created, BriefRead read, DeviceDay day)
    {
        // A device that cannot say what time its day begins cannot start a sprint at all.
        if (day is not DeviceDay.Valid deviceDay)
            return new Problem("This device’s time zone isn’t one Welsabex knows, so a sprint can’t use it.");

        // A new sprint is always checked against the default working week. Edits use the week
        // chosen when the page opened.
        var dates = SprintDates.Check(created.Starts, created.Ends, SprintDates.DefaultWorkWeek);
        if (!dates.Fits) return new Problem(BriefPageState.DatesProblem(dates.Verdict));

        var changedImpact = !new BriefSection.Impact(created.Impact)
            .SameContent(new BriefSection.Impact(created.BaseImpact));

        // The goal is always checked; the impact only when Save would actually save it.
        var goalProblem = TextProblem(created.Goal) ?? (changedImpact ? TextProblem(created.Impact) : null);
        if (goalProblem is not null) return new Problem(goalProblem);

        // A goal that is empty after canonical form is sent as null. The sprint then starts
        // without a goal, and the goal does not count toward the total below.
        var goal = BriefCanonical.Text(created.Goal).Length > 0 ? created.Goal : null;

        // Same as for a section: a sprint whose goal and impact together cannot be revised
        // must not start.
        var wouldBe = read.Sections with
        {
            Impact = changedImpact ? new BriefSection.Impact(created.Impact) : read.Sections.Impact,
            SprintGoals = goal is null ? read.Sections.SprintGoals : read.Sections.SprintGoals.SetItem(Guid.Empty, goal),
        };
        if (RevisionProblem(wouldBe) is { } tooBig)
            return new Problem(tooBig);

        // Impact and its base revision go together. Both are null unless the impact changed, so an
        // untouched impact is never sent.
        var start = new SprintStart(created.Starts, created.Ends, deviceDay.TimeZone, goal,
            changedImpact ? created.Impact : null, changedImpact ? created.BaseRevision : null);
        return new Send(new BriefWrite.Start(start) { CommandId = created.CommandId });
    }

    private static BriefSubmit ForSprint(BriefEdit.Sprint sprint, BriefRead read)
    {
        // Texts that are equal after canonical form count as unchanged, so such an edit alone
        // yields Nothing.
        var goalChanged = !SameText(sprint.Goal, sprint.BaseGoal);
        var impactChanged = !SameText(sprint.Impact, sprint.BaseImpact);
        var datesChanged = sprint.Starts != sprint.BaseStarts || sprint.Ends != sprint.BaseEnds;
        if (!goalChanged && !impactChanged && !datesChanged) return new Nothing();

        if (datesChanged)
        {
            // Checked against the working week chosen when the page opened.
            var dates = SprintDates.Check(sprint.Starts, sprint.Ends, sprint.WorkWeek);
            if (dates is not null && !dates.Fits) return new Problem(BriefPageState.DatesProblem(dates.Verdict));
        }

        // What was left untouched is not checked, since it cannot have become too long.
        var problem = (goalChanged ? TextProblem(sprint.Goal) : null)
            ?? (impactChanged ? TextProblem(sprint.Impact) : null);
        if (problem is not null) return new Problem(problem);

        // A sprint goal that no longer fits beside the rest of the Brief would save to
        // nothing but refusals, so the page says so here.
        var wouldBe = read.Sections with
        {
            Impact = impactChanged ? new BriefSection.Impact(sprint.Impact) : read.Sections.Impact,
            SprintGoals = goalChanged ? read.Sections.SprintGoals.SetItem(sprint.SprintId, sprint.Goal) : read.Sections.SprintGoals,
        };
        if (RevisionProblem(wouldBe) is { } tooBig)
            return new Problem(tooBig);

        // The base revision travels only with goal or impact text. A dates-only edit carries none.
        var edit = new SprintEdit(
            goalChanged ? sprint.Goal : null,
            impactChanged ? sprint.Impact : null,
            impactChanged || goalChanged ? sprint.BaseRevision : null,
            datesChanged ? (sprint.Starts, sprint.Ends) : null);
        return new Send(new BriefWrite.EditSprint(sprint.SprintId, edit) { CommandId = sprint.CommandId });
    }

    /// <summary>Two texts are the same text when checking them the same way gives the same string.</summary>
    private static bool SameText(string left, string right) =>
        string.Equals(BriefCanonical.Text(left), BriefCanonical.Text(right), StringComparison.Ordinal);

    /// <summary>A sentence for a goal or impact that cannot be saved; null when it fits.</summary>
    private static string? TextProblem(string text) => BriefTextLimits.Check(text, BriefTextLimits.Entry).Verdict switch
    {
        BriefTextVerdict.TooLong => BriefWords.TooLong(BriefTextLimits.Entry),
        BriefTextVerdict.ControlCharacter => "Remove the tab or other special character, then try again.",
        _ => null,
    };

    /// <summary>
    /// A sentence for text that fits by itself but not beside the rest of the Brief's text;
    /// null when it fits. Names neither piece, since more than one could be the one to
    /// shorten.
    /// </summary>
    private static string? RevisionProblem(BriefDocument document) =>
        BriefTextLimits.RevisionTotal(document) > BriefTextLimits.Revision
            ? "The Brief is too long to save. Shorten something and try again."
            : null;
}
