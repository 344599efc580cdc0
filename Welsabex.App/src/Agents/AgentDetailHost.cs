namespace Welsabex.App.Agents;

/// <summary>
/// The two forms the agent detail can appear in: the wide inspector beside the board,
/// or the sheet the narrow tier reaches. The detail states never depend on which host shows them.
/// </summary>
internal enum AgentDetailHost
{
    /// <summary>The inspector column, beside the board.</summary>
    Inspector,

    /// <summary>The board settings sheet, over the surface.</summary>
    Sheet,
}
