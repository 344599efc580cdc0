using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The Brief's transitions over a loaded section: the change itself, the
/// limit check a field gets when it is edited, and the cleanup that runs
/// before a save goes out.
/// </summary>
public static class BriefSectionEdits
{
    /// <summary>
    /// Applies one edit to a section and returns the changed section, or the
    /// section as it was when the edit does not apply.
    /// </summary>
    public static BriefSection Apply(BriefSection section, BriefSectionEdit edit)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(edit);

        // Every index guard runs before the indexer that follows it, so a stale or negative index
        // stops at the guard and falls to the last arm instead of throwing. AddArea seeds a blank
        // name with one blank item, and Prepared removes both if they are still blank at save
        // time.
        return (section, edit) switch
        {
            (BriefSection.Impact impact, BriefSectionEdit.ImpactText text) when Admits(text.Text, impact.Text)
                => impact with { Text = text.Text },

            (BriefSection.About about, BriefSectionEdit.AboutStage stage) when Admits(stage.Text, about.Stage)
                => about with { Stage = stage.Text },
            (BriefSection.About about, BriefSectionEdit.AboutText text) when Admits(text.Text, about.Text)
                => about with { Text = text.Text },

            (BriefSection.HouseRules rules, BriefSectionEdit.RuleText rule)
                when In(rules.Rules, rule.Index) && Admits(rule.Text, rules.Rules[rule.Index])
                => rules with { Rules = rules.Rules.SetItem(rule.Index, rule.Text) },
            (BriefSection.HouseRules rules, BriefSectionEdit.AddRule) => rules with { Rules = rules.Rules.Add(string.Empty) },
            (BriefSection.HouseRules rules, BriefSectionEdit.RemoveRule rule) when In(rules.Rules, rule.Index)
                => rules with { Rules = rules.Rules.RemoveAt(rule.Index) },

            (BriefSection.Standards standards, BriefSectionEdit.AreaText area)
                when In(standards.Areas, area.Area) && Admits(area.Text, standards.Areas[area.Area].Area)
                => standards with { Areas = standards.Areas.SetItem(area.Area, standards.Areas[area.Area] with { Area = area.Text }) },
            (BriefSection.Standards standards, BriefSectionEdit.ItemText item)
                when In(standards.Areas, item.Area)
                && In(standards.Areas[item.Area].Items, item.Index)
                && Admits(item.Text, standards.Areas[item.Area].Items[item.Index])
                => standards with
                {
                    Areas = standards.Areas.SetItem(item.Area,
                        standards.Areas[item.Area] with { Items = standards.Areas[item.Area].Items.SetItem(item.Index, item.Text) })
                },
            (BriefSection.Standards standards, BriefSectionEdit.AddArea)
                => standards with
                {
                    Areas = standards.Areas.Add(new BriefStandard(string.Empty, ImmutableCollectionsMarshal.AsImmutableArray(new[] { string.Empty })))
                },
            (BriefSection.Standards standards, BriefSectionEdit.RemoveArea area) when In(standards.Areas, area.Area)
                => standards with { Areas = standards.Areas.RemoveAt(area.Area) },
            (BriefSection.Standards standards, BriefSectionEdit.AddItem item) when In(standards.Areas, item.Area)
                => standards with
                {
                    Areas = standards.Areas.SetItem(item.Area, standards.Areas[item.Area] with { Items = standards.Areas[item.Area].Items.Add(string.Empty) })
                },
            (BriefSection.Standards standards, BriefSectionEdit.RemoveItem item)
                when In(standards.Areas, item.Area) && In(standards.Areas[item.Area].Items, item.Index)
                => standards with
                {
                    Areas = standards.Areas.SetItem(item.Area,
                        standards.Areas[item.Area] with { Items = standards.Areas[item.Area].Items.RemoveAt(item.Index) })
                },

            (BriefSection.Decisions decisions, BriefSectionEdit.DecisionText row)
                when In(decisions.Rows, row.Index) && Admits(row.Text, decisions.Rows[row.Index].Text)
                => decisions with { Rows = decisions.Rows.SetItem(row.Index, decisions.Rows[row.Index] with { Text = row.Text }) },
            (BriefSection.Decisions decisions, BriefSectionEdit.AddDecision add)
                => decisions with { Rows = decisions.Rows.Add(NewDecision(add.Date, add.SprintId)) },
            (BriefSection.Decisions decisions, BriefSectionEdit.DecisionScope row)
                when In(decisions.Rows, row.Index) && decisions.Rows[row.Index].Id is null
                => decisions with { Rows = decisions.Rows.SetItem(row.Index, NewDecision(decisions.Rows[row.Index].Date, row.SprintId) with { Text = decisions.Rows[row.Index].Text }) },
            (BriefSection.Decisions decisions, BriefSectionEdit.RemoveDecision row) when In(decisions.Rows, row.Index)
                => decisions with { Rows = decisions.Rows.RemoveAt(row.Index) },

            (BriefSection.Machines machines, BriefSectionEdit.MachineText row)
                when In(machines.Rows, row.Index) && Admits(row.Text, Field(machines.Rows[row.Index], row.Field))
                => machines with { Rows = machines.Rows.SetItem(row.Index, WithField(machines.Rows[row.Index], row.Field, row.Text)) },
            (BriefSection.Machines machines, BriefSectionEdit.AddMachine)
                => machines with { Rows = machines.Rows.Add(new BriefMachine(null, string.Empty, string.Empty, string.Empty)) },
            (BriefSection.Machines machines, BriefSectionEdit.RemoveMachine row) when In(machines.Rows, row.Index)
                => machines with { Rows = machines.Rows.RemoveAt(row.Index) },

            // An edit that does not fit what the element holds, an index that
            // is no longer there, or one that would run past its limit does
            // nothing.
            _ => section
        };
    }

    /// <summary>
    /// What it means to save the Brief: blank rules go, blank items go, a
    /// Standards group with neither a name nor items left is removed, and
    /// unsaved decisions and machines that hold no text are dropped.
    /// </summary>
    public static BriefSection Prepared(BriefSection section) => section switch
    {
        BriefSection.HouseRules rules => rules with { Rules = ImmutableCollectionsMarshal.AsImmutableArray(rules.Rules.Where(NotBlank).ToArray()) },
        BriefSection.Standards standards => standards with
        {
            Areas = ImmutableCollectionsMarshal.AsImmutableArray(standards.Areas
                .Select(area => area with { Items = ImmutableCollectionsMarshal.AsImmutableArray(area.Items.Where(NotBlank).ToArray()) })
                .Where(area => NotBlank(area.Area) || !area.Items.IsEmpty)
                .ToArray())
        },
        BriefSection.Decisions decisions => decisions with
        {
            Rows = ImmutableCollectionsMarshal.AsImmutableArray(decisions.Rows.Where(row => row.Id.HasValue || NotBlank(row.Text)).ToArray())
        },
        BriefSection.Machines machines => machines with
        {
            Rows = ImmutableCollectionsMarshal.AsImmutableArray(machines.Rows.Where(row => row.Id.HasValue || NotBlank(row.Name) || NotBlank(row.Os) || NotBlank(row.Can)).ToArray())
        },
        _ => section
    };

    /// <summary>
    /// Why a prepared save can't go out, in the Brief's words — or none
    /// when the save may go out. Every text is checked against the 2000
    /// limit, then an area's name, a decision's text and a machine's name
    /// must not be blank, and no two machines may share a name.
    /// </summary>
    public static string? Problem(BriefSection prepared)
    {
        // This expects the output of Prepared, because unsaved blank rows would otherwise be
        // reported as missing names.
        ArgumentNullException.ThrowIfNull(prepared);

        // Limits are checked before names, and the first failing text ends the loop. A too-long
        // text is reported even when a blank name or a shared machine name also exists.
        foreach (var text in BriefTextLimits.Texts(prepared))
        {
            var check = BriefTextLimits.Check(text, BriefTextLimits.Entry);
            // The control-character verdict is reported ahead of TooLong, so that message wins
            // when one text is both.
            if (check.Verdict == BriefTextVerdict.ControlCharacter)
            {
                return "Remove the tab or other special character, then try again.";
            }

            if (check.Verdict == BriefTextVerdict.TooLong)
            {
                return BriefWords.TooLong(BriefTextLimits.Entry);
            }
        }

        // Prepared has already dropped unsaved rows with no text, so a blank found here is a saved
        // decision or machine whose text was cleared, or an area that kept items but has no name.
        // For example, a decision with an Id and empty text survives Prepared and is stopped here.
        var emptyTitle = prepared switch
        {
            BriefSection.Standards standards => standards.Areas.Any(area => !NotBlank(area.Area)),
            BriefSection.Decisions decisions => decisions.Rows.Any(row => !NotBlank(row.Text)),
            BriefSection.Machines machines => machines.Rows.Any(row => !NotBlank(row.Name)),
            _ => false
        };

        if (emptyTitle)
        {
            return "This change to the Brief can’t be saved. Check it and try again.";
        }

        // The name-collision check runs only after every machine name is known to be non-blank.
        if (prepared is BriefSection.Machines { } holds
            && MachineNames.Collision(holds.Rows.Select(row => row.Name)) is not null)
        {
            return "Two machines can’t have the same name.";
        }

        // Null means the save may go out.
        return null;
    }

    /// <summary>
    /// No sprint means the kind is "lasting" and any sprint id means "sprint". A null Id marks the
    /// row as unsaved, which is what DecisionScope requires and what lets Prepared drop it while
    /// its text is blank.
    /// </summary>
    private static BriefDecision NewDecision(DateOnly date, Guid? sprintId)
        => new(null, sprintId is null ? "lasting" : "sprint", sprintId, date, string.Empty);

    /// <summary>
    /// This is false for any negative index and for every index into an empty array.
    /// </summary>
    private static bool In<T>(ImmutableArray<T> list, int index) => index >= 0 && index < list.Length;

    /// <summary>Whether an edit's result would still hold, against what it stands in place of — the text's rule.</summary>
    private static bool Admits(string next, string current) => BriefTextLimits.Admits(next, current, BriefTextLimits.Entry);

    /// <summary>
    /// Blankness is judged on the canonical form, so a text counts as blank when
    /// BriefCanonical.Text returns an empty string.
    /// </summary>
    private static bool NotBlank(string text) => BriefCanonical.Text(text).Length > 0;

    /// <summary>
    /// There is no default arm, so a MachineField value outside these three throws
    /// SwitchExpressionException.
    /// </summary>
    private static string Field(BriefMachine machine, MachineField field) => field switch
    {
        MachineField.Name => machine.Name,
        MachineField.Os => machine.Os,
        MachineField.Can => machine.Can
    };

    /// <summary>
    /// This has the same three arms as Field, so both must change together when a field is added.
    /// </summary>
    private static BriefMachine WithField(BriefMachine machine, MachineField field, string text) => field switch
    {
        MachineField.Name => machine with { Name = text },
        MachineField.Os => machine with { Os = text },
        MachineField.Can => machine with { Can = text }
    };
}

/// <summary>
/// What the limit check on one element's text decided about it.
/// </summary>
/// <param name="Scalars">The text's scalars.</param>
/// <param name="Verdict">Whether it belongs, as written.</param>
public sealed record BriefTextCheck(int Scalars, BriefTextVerdict Verdict);
