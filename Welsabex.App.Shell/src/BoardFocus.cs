namespace Welsabex.App.Shell;

public enum CardFocusCause
{
    Pointer,
    Keyboard,
    Programmatic,
    ActionSuccess,
    ActionFailure,
}

public enum ColumnPickerFocusAt
{
    Elsewhere,
    Picker,
    Holder,

    // The inspector's name: its scroller holds the caret.
    Scroller = Holder,
}

/// <summary>
/// An unset move reads as None, the zero-valued first member.
/// </summary>
public enum ColumnPickerFocusMove
{
    None,
    HandToHolder,
    ReturnToPicker,
    FocusPicker = ReturnToPicker,

    // The inspector's names for the same moves.
    PickerReady = ReturnToPicker,
    RestoreScroller = HandToHolder,
}
