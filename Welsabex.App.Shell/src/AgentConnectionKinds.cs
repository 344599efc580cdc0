using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The account-wide app-connections vocabulary the shell speaks. Value spellings
/// (<see cref="Spelling"/>) must match the account-wide MCP server
/// (<c>Welsabex.AccountMcp/SetupInstructions.cs</c>) and the C# shared library
/// (<c>AgentConnectionKinds</c> in <c>CanonicalJson.cs</c>) byte for byte.</summary>
public static class AgentConnectionKinds
{
    /// <summary>The offered client kinds in presentation order — Claude first, "other
    /// apps" last — derived from <see cref="Title"/> the same way the Windows
    /// surface does, so a new kind needs its title exactly once.</summary>
    public static IReadOnlyList<AgentConnectionClientKind> Offered { get; } =
        Enum.GetValues<AgentConnectionClientKind>()
            .Select(kind => new { Kind = kind, Title = Title(kind) })
            .Where(candidate => candidate.Title is not null)
            .OrderBy(candidate => Rank(candidate.Kind))
            .Select(candidate => candidate.Kind)
            .ToList();

    /// <summary>
    /// There is no default arm, so an enum member missing here throws SwitchExpressionException
    /// while Offered is initialised. A new kind needs a case in every switch below.
    /// </summary>
    public static string Title(AgentConnectionClientKind kind) => kind switch
    {
        AgentConnectionClientKind.Claude => "Claude",
        AgentConnectionClientKind.ChatGpt => "ChatGPT",
        AgentConnectionClientKind.Codex => "Codex",
        AgentConnectionClientKind.Other => "Other apps",
    };

    /// <summary>
    /// These spellings key setup.Clients and setup.InstallLinks. A changed spelling leaves that
    /// kind with no steps and no install link.
    /// </summary>
    public static string Spelling(AgentConnectionClientKind kind) => kind switch
    {
        AgentConnectionClientKind.Claude => "claude",
        AgentConnectionClientKind.ChatGpt => "chatgpt",
        AgentConnectionClientKind.Codex => "codex",
        AgentConnectionClientKind.Other => "other",
    };

    /// <summary>
    /// Orders Offered. Keep the ranks distinct, since OrderBy is stable and ties would fall back to
    /// enum order.
    /// </summary>
    public static int Rank(AgentConnectionClientKind kind) => kind switch
    {
        AgentConnectionClientKind.Claude => 0,
        AgentConnectionClientKind.ChatGpt => 1,
        AgentConnectionClientKind.Codex => 2,
        AgentConnectionClientKind.Other => 3,
    };

    /// <summary>Only Codex opens straight into its CLI, so only Codex ever takes a copied
    /// setup prompt. The other kinds are web-connector handoffs a pasted prompt
    /// has nowhere to go.</summary>
    public static bool OffersSetupPrompt(AgentConnectionClientKind kind) =>
        kind == AgentConnectionClientKind.Codex;

    /// <summary>The small mark beside each client’s title on the choose-a-client page.
    /// Adequate, not designed (the source draws download marks).</summary>
    public static string Monogram(AgentConnectionClientKind kind) => kind switch
    {
        AgentConnectionClientKind.Claude => "Cl",
        AgentConnectionClientKind.ChatGpt => "GP",
        AgentConnectionClientKind.Codex => "Cx",
        AgentConnectionClientKind.Other => "…",
    };
}
