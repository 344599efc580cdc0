namespace Welsabex.App.Shell;

/// <summary>
/// Every section the agent task sheet shows — the expanded detail page, its lifecycle action
/// row, and the transient failure notice — from one immutable snapshot.
/// Each piece is the resolver the pane uses, asked about one specific task: the detail page is
/// current only while the viewport still shows the open sheet's task, and the action
/// row only while the page it beards still shows that task.
/// </summary>
public sealed record AgentTaskSheetPresentation(
    AgentTaskDetailPresentation? Detail,
    AgentTaskActionPresentation? Action,
    AgentNoticePresentation? Notice)
{
    /// <summary>The snapshot for the open sheet, read from the same state the pane would render from.</summary>
    /// <param name="state">The latest materialised shell state.</param>
    /// <param name="overlay">The sheet being presented — its task names the snapshot.</param>
    public static AgentTaskSheetPresentation For(ShellState state, AgentTaskSheetOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(overlay);

        AgentTaskDetailPresentation? detail = AgentTaskDetailPresentation.For(state);
        // A collapsed page, or one for a different task than this sheet's, yields null, so the
        // sheet never shows another task's detail.
        AgentTaskDetailPresentation? expanded = detail is { Expanded: true } d && d.TaskId == overlay.TaskId
            ? d
            : null;

        // The action row needs both the matched page and a matching task of its own. Without the
        // page, the row is dropped too.
        AgentTaskActionPresentation? action = expanded is { } e && AgentTaskActionPresentation.For(state) is { } a && a.TaskId == e.TaskId
            ? a
            : null;

        // The notice is taken as the state holds it, not filtered by task.
        return new AgentTaskSheetPresentation(expanded, action, AgentNoticePresentation.For(state));
    }
}
