using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Agents;

// A region whose content is drawn rather than built from accessible
// elements. Its peer is neither a control nor a content element and reports
// no children.
internal sealed class DrawnOnly : Grid
{
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer : FrameworkElementAutomationPeer
    {
        public Peer(DrawnOnly owner) : base(owner)
        {
        }

        /// <summary>
        /// No children are reported, so nothing drawn inside the region reaches clients.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() => [];

        /// <summary>
        /// Kept out of both the control and the content views, so clients walking those views skip
        /// the region.
        /// </summary>
        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;
    }
}
