using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>What a plan's capsule says, and whether it is the accented one.</summary>
public static class PlanChips
{
    public static string Title(WelsabexPlan plan) => TeamsCopy.PlanLabel(plan is WelsabexPlan.Team);

    /// <summary>The Team plan is the consequential one; Free stays quiet.</summary>
    public static bool IsAccented(WelsabexPlan plan) => plan is WelsabexPlan.Team;
}
