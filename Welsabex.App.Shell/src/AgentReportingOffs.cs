using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Why the current project cannot take agent reporting in one step.
/// <see cref="AgentReportingOff.CanTurnOn"/> is the one reason that names an
/// action; the others are reasons it cannot be taken. The label
/// (<see cref="Message"/>) and whether to offer that action
/// (<see cref="OffersTurnOn"/>) are derived here, so a reason is put into
/// words in exactly one place.
/// </summary>
public static class AgentReportingOffs
{
    /// <summary>
    /// The reason for an enablement, read from its wire value. An enabled
    /// project, or a reason code this build does not know, reads as
    /// <see cref="AgentReportingOff.Unavailable"/>; an eligible project reads
    /// as <see cref="AgentReportingOff.CanTurnOn"/>. An enablement of a kind
    /// this build does not know is a defect, not a fallback.
    /// </summary>
    public static AgentReportingOff Of(
        AgentEnablement enablement)
    {
        ArgumentNullException.ThrowIfNull(enablement);
        switch (enablement)
        {
            case AgentEnablement.Enabled:
                // An enabled project gets the same reason as an unknown code, so neither
                // OffersTurnOn nor OffersNewProject holds for it.
                return AgentReportingOff.Unavailable;

            case AgentEnablement.Eligible:
                return AgentReportingOff.CanTurnOn;

            case AgentEnablement.Ineligible ineligible:
                // Codes match exactly and case-sensitively. An unrecognised code falls to
                // Unavailable and so offers no action.
                return ineligible.ReasonCode switch
                {
                    "not_owner" => AgentReportingOff.NotOwner,
                    "has_history" => AgentReportingOff.HasHistory,
                    "collie_bound" => AgentReportingOff.CollieBound,
                    _ => AgentReportingOff.Unavailable
                };

            // Null was rejected above, so only an enablement subtype not listed here gets this
            // far.
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(enablement),
                    enablement,
                    "Not an enablement this build knows.");
        }
    }

    /// <summary>
    /// The reason, said to the person reading it.
    /// </summary>
    public static string Message(AgentReportingOff off)
    {
        // There is no discard arm, so a value outside the named members throws
        // SwitchExpressionException at run time. A new reason needs a message here.
        return off switch
        {
            AgentReportingOff.CanTurnOn =>
                "Agent reporting lets AI apps you connect add and update " +
                "tasks in this project. It's off for this project.",

            AgentReportingOff.NotOwner =>
                "Agent reporting is off for this project. Only the " +
                "project's owner can turn it on.",

            AgentReportingOff.HasHistory =>
                "Agent reporting can only be turned on for a brand-new " +
                "project, and this one has already been used (tasks or " +
                "people have been added). Create a project for agents " +
                "instead.",

            AgentReportingOff.CollieBound =>
                "This project feeds Collie, so agent reporting can't be " +
                "turned on here. Create a project for agents instead.",

            AgentReportingOff.Unavailable =>
                "Turn on agent reporting for this project first."
        };
    }

    /// <summary>True only where <see cref="Message"/> names a step the
    /// person may take themselves: turning reporting on.</summary>
    public static bool OffersTurnOn(AgentReportingOff off) =>
        off == AgentReportingOff.CanTurnOn;

    /// <summary>True where <see cref="Message"/> ends in the way round,
    /// creating a project for agents.</summary>
    public static bool OffersNewProject(AgentReportingOff off) =>
        off is AgentReportingOff.HasHistory
            or AgentReportingOff.CollieBound;
}
