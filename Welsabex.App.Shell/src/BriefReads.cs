/*
 * Null-checked BriefRead predicates: sprints may turn off only with none open; unfinished tasks
 * show only if no sprint ever existed.
 */
using System;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public static class BriefReads
{
    public static bool CanTurnSprintsOff(BriefRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        return read.SprintsOpen.IsEmpty;
    }

    public static bool OffersUnfinishedTasks(BriefRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        return !read.HasEverHadASprint;
    }
}
