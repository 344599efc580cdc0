using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// A keystroke send, and what it took to build it. Only the leftmost
// keystroke of a word is ever a LeftSend: the rest of the word keep the
// command a just-loaded item gets, and route through the ordinary path.
public sealed record LeftSend
{
    // A keystroke belongs to the process the CLICK named. Consulting a
    // record that missed the click hands the keystroke to whichever
    // process the user happens to be looking at instead - one keystroke
    // on the wrong state the wrong way - and then the click that
    // followed opens a second process for the same item. The selection
    // is named, never looked up.
    public HeldEditKey Key { get; }
    public WorkspaceCommand Command { get; }

    /// <summary>
    /// Private so that For is the only way to build one, and every LeftSend has passed the item
    /// check.
    /// </summary>
    private LeftSend(HeldEditKey key, WorkspaceCommand command)
    {
        Key = key;
        Command = command;
    }

    // Only ever called for a command that IS a key event for the held
    // item. The check is made here, against the key we were handed, and
    // not trusted to the caller.
    public static LeftSend? For(HeldEditKey key, WorkspaceCommand command)
    {
        // A null command throws here, before EditorCommands.ItemOf ever sees it.
        ArgumentNullException.ThrowIfNull(command);
        // A command aimed at any other item yields null instead of a send, so callers must be
        // ready for null.
        return EditorCommands.ItemOf(command) == key.ItemId
            ? new LeftSend(key, command)
            : null;
    }
}
