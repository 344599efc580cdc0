using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Agents;

// A button that is a single control to assistive clients: its content is
// not exposed as children of its own.
internal class NamedButton : Button
{
    protected override AutomationPeer OnCreateAutomationPeer() => new NamedPeer(this);

    protected class NamedPeer : ButtonAutomationPeer
    {
        public NamedPeer(Button owner) : base(owner)
        {
        }

        /// <summary>
        /// With no children, clients read the button by its name instead of walking into its
        /// content.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() => [];
    }
}

// A button that can be the chosen one of a set. Assistive clients read it as
// a selectable item; selecting an unchosen, enabled one invokes it.
internal sealed partial class SelectableButton : NamedButton
{
    private bool _isChosen;

    internal bool IsChosen
    {
        get => _isChosen;
        set
        {
            // Setting the same value returns early, so no change event is raised with equal old
            // and new values.
            if (_isChosen == value)
            {
                return;
            }

            // FromElement only returns a peer that already exists, so the event is raised only
            // once a client has asked for one.
            _isChosen = value;
            (FrameworkElementAutomationPeer.FromElement(this) as Peer)?
                .RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, !value, value);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed partial class Peer : NamedPeer, ISelectionItemProvider
    {
        private readonly SelectableButton _owner;

        public Peer(SelectableButton owner) : base(owner)
        {
            _owner = owner;
        }

        public bool IsSelected => _owner.IsChosen;

        public IRawElementProviderSimple SelectionContainer => null;

        public void AddToSelection() => Select();

        /// <summary>
        /// A client cannot unchoose a button; this call leaves the state as it is.
        /// </summary>
        public void RemoveFromSelection()
        {
        }

        public void Select()
        {
            if (!_owner.IsChosen && _owner.IsEnabled)
            {
                ((IInvokeProvider)this).Invoke();
            }
        }

        /// <summary>
        /// This peer answers SelectionItem; every other pattern, Invoke included, falls to
        /// ButtonAutomationPeer.
        /// </summary>
        protected override object GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);
    }
}
