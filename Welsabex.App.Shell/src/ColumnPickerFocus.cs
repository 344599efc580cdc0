namespace Welsabex.App.Shell;

/// <summary>
/// The project column's picker-focus lifecycle as a decision value: <see cref="HeldFor"/> names the
/// task whose shown picker wants the caret, or none. Rendering resolves it exactly once per render
/// (<see cref="AtRender"/>) and returns what the view must do element-side; the view never
/// reconstructs the edge cases (a disabled control silently dropping focus, holders re-arming a focus
/// the user handed away).
/// </summary>
public readonly record struct ColumnPickerFocus(string? HeldFor)
{
    public (ColumnPickerFocus State, ColumnPickerFocusMove Move) AtRender(
        string task, bool pickerAvailable, ColumnPickerFocusAt focus)
    {
        // Ordinal match; a null HeldFor never matches a task.
        var heldHere = string.Equals(HeldFor, task, StringComparison.Ordinal);
        // While the picker is available the hold is spent: the state resets, and the caret moves
        // to the picker only from the holder, for this task.
        if (pickerAvailable)
            return (default, focus == ColumnPickerFocusAt.Holder && heldHere
                ? ColumnPickerFocusMove.FocusPicker
                : ColumnPickerFocusMove.None);

        // A picker being unmounted while it holds the caret (shown picker closed from the keyboard;
        // the card left the project and columns re-keyed) drops focus into the document — one
        // deterministic step to the holder, never a jump past it to whatever comes before it.
        if (focus == ColumnPickerFocusAt.Picker)
            return (new ColumnPickerFocus(task), ColumnPickerFocusMove.HandToHolder);

        // The holder is unmounting and owns the caret, so the entitlement follows it to the new
        // holder (index adjacency) or dies unheld.
        return (heldHere ? this : default, ColumnPickerFocusMove.None);
    }
}
