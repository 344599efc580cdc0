using System;

namespace Welsabex.App.Shell;

/// <summary>
/// One edit intent: which Brief field to write and what to. The variants
/// split into the singular free-text fields, the text leaves inside the
/// section entries, and the list fields that add/remove/scope entries.
/// </summary>
public abstract record BriefSectionEdit
{
    /// <summary>
    /// The private constructor means only the records nested here can derive from this type, so the
    /// list below is the complete set of edits and a switch over it can treat these cases as
    /// exhaustive. A new kind of edit has to be added as another nested record.
    /// </summary>
    private BriefSectionEdit() { }

    /// <summary>
    /// The next three edits each target one free-text field, so they carry no index. Record
    /// equality compares the type as well as the values, so ImpactText("x") equals another
    /// ImpactText("x") but never equals AboutText("x").
    /// </summary>
    public sealed record ImpactText(string Text) : BriefSectionEdit;

    /// <summary>
    /// AboutStage holds only a string, even though its name differs from the other text edits.
    /// </summary>
    public sealed record AboutStage(string Text) : BriefSectionEdit;

    public sealed record AboutText(string Text) : BriefSectionEdit;

    /// <summary>Edit one entry of the Rules section's <c>rules</c> list.</summary>
    public sealed record RuleText(int Index, string Text) : BriefSectionEdit;

    /// <summary>Append a new (empty) entry to the Rules section's <c>rules</c> list.</summary>
    public sealed record AddRule() : BriefSectionEdit;

    /// <summary>Remove the entry at <paramref name="Index"/> from the Rules section's <c>rules</c> list.</summary>
    public sealed record RemoveRule(int Index) : BriefSectionEdit;

    /// <summary>Edit the label of one <c>actions</c> Area.</summary>
    public sealed record AreaText(int Area, string Text) : BriefSectionEdit;

    /// <summary>
    /// Edit one action item's label: <paramref name="Area"/> is which
    /// <c>actions</c> Area group the item belongs to, <paramref name="Index"/>
    /// which leaf within it.
    /// </summary>
    public sealed record ItemText(int Area, int Index, string Text) : BriefSectionEdit;

    /// <summary>Append a new (empty) Area to the <c>actions</c> list.</summary>
    public sealed record AddArea() : BriefSectionEdit;

    /// <summary>Remove the Area at <paramref name="Area"/> from the <c>actions</c> list, with all its items.</summary>
    public sealed record RemoveArea(int Area) : BriefSectionEdit;

    /// <summary>Append a new (empty) item to the <paramref name="Area"/>'s items of the <c>actions</c> list.</summary>
    public sealed record AddItem(int Area) : BriefSectionEdit;

    /// <summary>Remove the <paramref name="Area"/>-th Area's item at index <paramref name="Index"/> from the <c>actions</c> list.</summary>
    public sealed record RemoveItem(int Area, int Index) : BriefSectionEdit;

    /// <summary>Edit one entry of the <c>decisions</c> list.</summary>
    public sealed record DecisionText(int Index, string Text) : BriefSectionEdit;

    /// <summary>
    /// Append a new entry to the <c>decisions</c> list, dated <paramref name="Date"/>
    /// and scoped to <paramref name="SprintId"/>, if any.
    /// </summary>
    public sealed record AddDecision(DateOnly Date, Guid? SprintId) : BriefSectionEdit;

    /// <summary>Set or clear the Sprint the entry at <paramref name="Index"/> is scoped to.</summary>
    public sealed record DecisionScope(int Index, Guid? SprintId) : BriefSectionEdit;

    /// <summary>Remove the entry at <paramref name="Index"/> from the <c>decisions</c> list.</summary>
    public sealed record RemoveDecision(int Index) : BriefSectionEdit;

    /// <summary>
    /// Edit one text leaf of the <paramref name="Index"/>-th <c>machines</c>
    /// entry: <paramref name="Field"/> is which one.
    /// </summary>
    public sealed record MachineText(int Index, MachineField Field, string Text) : BriefSectionEdit;

    /// <summary>Append a new (empty) entry to the <c>machines</c> list.</summary>
    public sealed record AddMachine() : BriefSectionEdit;

    /// <summary>Remove the entry at <paramref name="Index"/> from the <c>machines</c> list.</summary>
    public sealed record RemoveMachine(int Index) : BriefSectionEdit;
}
