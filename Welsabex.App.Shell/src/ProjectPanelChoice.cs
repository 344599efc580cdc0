using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// One entry in the Projects panel.
/// </summary>
public sealed record ProjectPanelChoice(
    string Id,
    string Title,
    bool IsSelected,
    WelsabexPlan? Plan);
