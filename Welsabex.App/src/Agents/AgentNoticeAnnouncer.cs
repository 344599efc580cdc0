using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;

namespace Welsabex.App.Agents;

// Speaks each agent notice once, through a notification event raised on the
// speaker's automation peer.
internal sealed class AgentNoticeAnnouncer
{
    private readonly UIElement _owner;
    /// <summary>
    /// Serial of the last notice spoken. It starts at zero, so a notice whose Serial is zero is
    /// never spoken.
    /// </summary>
    private long _announced;

    public AgentNoticeAnnouncer(UIElement speaker) => _owner = speaker;

    // Call after the notice has settled; a notice already spoken stays quiet.
    internal void Observe(AgentNoticePresentation notice)
    {
        if (notice == null || notice.Serial == _announced)
        {
            return;
        }

        // The serial is recorded before the peer lookup, so if there is no peer the notice is not
        // tried again.
        _announced = notice.Serial;
        FrameworkElementAutomationPeer.CreatePeerForElement(_owner)?
            .RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted,
                AutomationNotificationProcessing.ImportantAll,
                notice.Message,
                "WelsabexAgentAction");
    }
}
