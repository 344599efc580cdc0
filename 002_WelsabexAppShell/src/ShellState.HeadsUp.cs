using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The Heads Up inbox: what it holds, the kind filter and the selected row.
public sealed partial record ShellState
{
    public HeadsUpInbox? HeadsUpInbox { get; init; }

    public HeadsUpItemKind? HeadsUpFilter { get; init; }

    public HeadsUpRef? HeadsUpSelected { get; init; }

    public ShellState HeadsUpFiltered(HeadsUpItemKind? kind) =>
        HeadsUpFilter == kind ? this : this with { HeadsUpFilter = kind };

    public ShellState HeadsUpRowSelected(HeadsUpRef? row) =>
        HeadsUpSelected == row ? this : this with { HeadsUpSelected = row };
}
