using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Lives in Shell, and alone. The sections of an edit that a read has moved on and the attempt
/// has also moved: the question a held card asks, of our two states alone. Each section an edit
/// put words on is recorded from before we typed (`BaseX`), never from the last read, so a read
/// that moved underneath a draft still reads as they-moved. Read-only.
/// </summary>
internal static class BriefConflicts
{
    /// <summary>One section's disagreement: whether the attempt put words there, whether the read has put some other, and whether they are the same text.</summary>
    internal sealed record Part(BriefSectionKey Section, bool Sent, bool Moved, bool TheirsIsMine)
    {
        /// <summary>The card asks when we sent and they moved and the text is not already agreed.</summary>
        public bool Conflicts => Sent && Moved && !TheirsIsMine;
    }

    /// <summary>Each section the edit put words on, with whether the read has moved it. Empty for any other kind of edit.</summary>
    internal static IEnumerable<Part> Parts(BriefEdit edit, BriefRead on)
    {
        switch (edit)
        {
            // The edited section is the card's whole subject: what we typed is the section's
            // Typed.
            case BriefEdit.Section section:
            {
                // Prepared is applied before comparing, which is the same form BriefRebase tests
                // for an edit, so Sent here and edited there agree.
                var typed = BriefSectionEdits.Prepared(section.Typed);
                var theirs = on.Sections.Section(section.Base.Name);
                yield return new(
                    BriefSectionNames.Key(section.Base.Name),
                    Sent: !typed.SameContent(section.Base),
                    Moved: !theirs.SameContent(section.Base),
                    TheirsIsMine: theirs.SameContent(typed));
                yield break;
            }

            // The start has no sprint behind it yet, so only its impact can disagree.
            case BriefEdit.NewSprint created:
            {
                yield return Text(BriefSectionKey.Impact, created.BaseImpact, created.Impact, on.Sections.Impact.Text);
                yield break;
            }

            case BriefEdit.Sprint sprint:
            {
                // A sprint that is not open in the read gives empty goal text, so with a non-empty
                // base goal it reads as moved.
                yield return Text(BriefSectionKey.Sprint, sprint.BaseGoal, sprint.Goal, on.Open(sprint.SprintId)?.Goal ?? string.Empty);
                yield return Text(BriefSectionKey.Impact, sprint.BaseImpact, sprint.Impact, on.Sections.Impact.Text);
                yield break;
            }
        }
    }

    /// <summary>
    /// For example, base "x", typed "y" and theirs "y" is sent, moved and agreed, so there is no
    /// conflict. Theirs "z" conflicts, and typed "x" is not sent and never conflicts.
    /// </summary>
    private static Part Text(BriefSectionKey section, string baseText, string typed, string theirs)
        => new(
            section,
            Sent: !Same(typed, baseText),
            Moved: !Same(theirs, baseText),
            TheirsIsMine: Same(theirs, typed));

    private static bool Same(string left, string right)
        => string.Equals(BriefCanonical.Text(left), BriefCanonical.Text(right), StringComparison.Ordinal);
}
