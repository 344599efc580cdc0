namespace Welsabex.App.Shell;

using System.Diagnostics;
using Welsabex.SharedApi;

/// <summary>
/// Lives in Shell, alone. Where an edit's <i>Base</i> goes when it is redone against another
/// read: the conflict agreement, which sits the edit on the read the held card put up, and the
/// new-stream, which sits it on the read the Sys holds now. Nothing to do with a review buffer,
/// only how a submitted edit's base is carried forward.
/// Copy-with only, so every kind of edit compiles without naming itself.
/// </summary>
internal static class BriefRebase
{
    /// <summary>
    /// An agreement: for each section the held card offered, the card's choice says whether the
    /// words are <i>theirs</i> or <i>mine</i>. A section it did not offer is not the card's to
    /// take, so whatever moved it before us stays moved. The Base settles on the read the card
    /// put up.
    /// </summary>
    /// <remarks>
    /// The settle writes under its own command id and goes back to editing.
    /// </remarks>
    internal static BriefEdit Onto(BriefEdit edit, BriefEditPhase.Conflict.Held held, Guid commandId)
    {
        // Choose is true and the card is passed, so held sections take the card's pick.
        // BaseRevision moves to the card's read and the phase returns to editing with no card, so
        // the settled edit is not offered the same conflict again.
        return Rebased(edit, held.On, held, choose: true) with
        {
            BaseRevision = held.On.DocumentRevision,
            CommandId = commandId,
            Phase = new BriefEditPhase.Editing(null),
        };
    }

    /// <summary>
    /// The new-stream: not a card, a base, and the edit is the caller's. The base moves to the
    /// read the Sys holds now, and each section the attempt did not edit takes the read's words.
    /// </summary>
    internal static BriefEdit Onto(BriefEdit edit, BriefRead read, Guid commandId)
    {
        // With no card, every section takes the unheld path in Value: the base comes from the
        // read, and typed words are kept only where the attempt edited.
        return Rebased(edit, read, null, choose: true) with
        {
            BaseRevision = read.DocumentRevision,
            CommandId = commandId,
            Phase = new BriefEditPhase.Editing(null),
        };
    }

    /// <summary>
    /// A card beside what comes before it: for each section the card holds, the typed words and
    /// the old base stand; every other section settles on the read the card put up. The edit
    /// goes on rendering the card.
    /// </summary>
    internal static BriefEdit Beside(BriefEdit edit, BriefEditPhase.Conflict.Held held)
    {
        // Choose false keeps the old base under held sections, so they still read as conflicting
        // against held.On. Revision and command id stay as they were.
        return Rebased(edit, held.On, held, choose: false) with { Phase = held };
    }

    /// <summary>
    /// Where an edit's <i>Base</i> goes when it is redone against another read, with the card's
    /// choice per section when one stands and the typed words with the new read under it when it
    /// does not. Copy-with compiles for every kind of edit, where a match over the kinds each
    /// affirming its own would be repeated once per caller.
    /// </summary>
    private static BriefEdit Rebased(BriefEdit edit, BriefRead read, BriefEditPhase.Conflict.Held? held, bool choose)
    {
        switch (edit)
        {
            case BriefEdit.Section section:
            {
                var (baseSection, typedSection) = Value(BriefSectionNames.Key(section.Base.Name), section.Base, section.Typed, read.Sections.Section(section.Base.Name), !BriefSectionEdits.Prepared(section.Typed).SameContent(section.Base), held, choose);
                return section with
                {
                    Base = baseSection,
                    Typed = typedSection,
                };
            }

            case BriefEdit.NewSprint created:
            {
                var (baseImpact, impact) = Value(BriefSectionKey.Impact, created.BaseImpact, created.Impact, read.Sections.Impact.Text, !Same(created.Impact, created.BaseImpact), held, choose);
                return created with
                {
                    BaseImpact = baseImpact,
                    Impact = impact,
                };
            }

            // A sprint edit whose sprint is not open in the read fails this guard and drops
            // through to the throw.
            case BriefEdit.Sprint sprint when read.Open(sprint.SprintId) is { } open:
            {
                var (baseGoal, goal) = Value(BriefSectionKey.Sprint, sprint.BaseGoal, sprint.Goal, open.Goal ?? string.Empty, !Same(sprint.Goal, sprint.BaseGoal), held, choose);
                var (baseImpact, impact) = Value(BriefSectionKey.Impact, sprint.BaseImpact, sprint.Impact, read.Sections.Impact.Text, !Same(sprint.Impact, sprint.BaseImpact), held, choose);
                // Dates have no section key, so no card ever holds them. Edited dates stay as
                // typed, unedited ones follow the read, and the base dates always move to the
                // read.
                var datesEdited = sprint.Starts != sprint.BaseStarts || sprint.Ends != sprint.BaseEnds;
                return sprint with
                {
                    BaseGoal = baseGoal,
                    Goal = goal,
                    BaseImpact = baseImpact,
                    Impact = impact,
                    BaseStarts = open.Starts,
                    BaseEnds = open.Ends,
                    Starts = datesEdited ? sprint.Starts : open.Starts,
                    Ends = datesEdited ? sprint.Ends : open.Ends,
                    WorkWeek = open.WorkWeek,
                };
            }
        }

        throw new UnreachableException("A sprint edit is rebased only onto a read in which its sprint is open.");
    }

    private static bool Same(string left, string right) => string.Equals(BriefCanonical.Text(left), BriefCanonical.Text(right), StringComparison.Ordinal);

    /// <summary>
    /// One section's base and words after the rebase: the read's base, with the typed words only
    /// where the attempt edited, when the card does not hold the section; the old base and typed
    /// words beside the card; otherwise the read's base and the card's choice.
    /// </summary>
    private static (T Base, T Edit) Value<T>(BriefSectionKey section, T old, T typed, T theirs, bool edited, BriefEditPhase.Conflict.Held? held, bool choose)
    {
        if (held is null || !held.Sections.Contains(section))
        {
            // For example, base "A", typed "A" and theirs "B" give ("B", "B"); typed "C" instead
            // gives ("B", "C").
            return (theirs, edited ? typed : theirs);
        }

        if (!choose)
        {
            return (old, typed);
        }

        // A section with no recorded choice keeps the typed words unless the default
        // BriefConflictChoice is Theirs.
        return (theirs, held.ChoiceFor(section).GetValueOrDefault() == BriefConflictChoice.Theirs ? theirs : typed);
    }
}
