using System.Linq;
using System.Collections.Immutable;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Lives in Shell, and lives alone. Whether a brief read inside an attempt's window shows
/// everything that attempt wrote is a question about the brief alone, so it belongs to no pane
/// or conversation: moving it into either would bind the shell to one caller. Read-only.
/// </summary>
internal static class BriefLanded
{
    /// <summary>True when <paramref name="read"/> shows everything <paramref name="sent"/> wrote.</summary>
    /// <remarks>
    /// What the write carried is what we compare, and a section we left unsaid that has since
    /// moved is another fact's to speak, so it never counts against this write.
    ///
    /// A new sprint shows once a sprint that was not open before the edit is open with the dates
    /// and goal the start set. A sprint edit shows once its read holds what it set. An ended
    /// sprint shows once it is closed; a reopened one once it is open with the end it set.
    /// </remarks>
    internal static bool Shows(BriefWrite sent, BriefEdit edit, BriefRead read) => sent switch
    {
        BriefWrite.Sections wrote => wrote.Written.All(section => read.Sections.Section(section.Name).SameContent(section)),
        BriefWrite.Start start => edit is BriefEdit.NewSprint created
            && read.SprintsOpen.Any(sprint => !created.SprintsBefore.Contains(sprint.Id)
                && sprint.Starts == start.Body.Starts
                && sprint.Ends == start.Body.Ends
                && SameText(sprint.Goal ?? string.Empty, start.Body.Goal ?? string.Empty)),
        BriefWrite.EditSprint edited => read.Open(edited.SprintId) is { } sprint
            && (edited.Body.Goal is not { } goal || SameText(sprint.Goal ?? string.Empty, goal))
            && (edited.Body.Impact is not { } impact || SameText(read.Sections.Impact.Text, impact))
            && (edited.Body.Dates is not { } dates || (sprint.Starts == dates.Starts && sprint.Ends == dates.Ends)),
        BriefWrite.EndSprint ended => read.Closed(ended.SprintId) is not null,
        BriefWrite.ReopenSprint reopened => read.Open(reopened.SprintId) is { } sprint
            && (reopened.Ends is not { } ends || sprint.Ends == ends),
        _ => false,
    };

    /// <summary>
    /// Both sides go through BriefCanonical.Text before an ordinal compare, so a read counts as
    /// landed when it differs from what was sent only in what canonicalising evens out. Callers
    /// turn a null goal into empty first, so a start that set no goal matches a sprint read back
    /// with none. Keep this compare in step with Same in BriefRebase and BriefConflicts, or a write
    /// could land yet still look unsent.
    /// </summary>
    private static bool SameText(string left, string right)
        => string.Equals(BriefCanonical.Text(left), BriefCanonical.Text(right), StringComparison.Ordinal);
}
