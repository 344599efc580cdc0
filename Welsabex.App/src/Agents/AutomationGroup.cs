using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Agents;

// A grid that reads as a grouping to assistive clients: its peer reports the
// Group control type.
internal sealed class AutomationGroup : Grid
{
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer : FrameworkElementAutomationPeer
    {
        public Peer(AutomationGroup owner) : base(owner)
        {
        }

        /// <summary>
        /// Clients see the grid as a Group rather than a plain pane.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Group;

        /// <summary>
        /// Reports this fixed class name to automation clients.
        /// </summary>
        protected override string GetClassNameCore() => "AutomationGroup";
    }
}
