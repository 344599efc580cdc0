using Welsabex.Boundary;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Board;

/// Move request: the card flyout's entry to Tech Debt, or its quiet account
/// of why not.
internal static class CardTechDebtMenuItems
{
    /// Always present, so the flyout says what Tech Debt means here.
    internal static void AddTo(MenuFlyout menu, TechDebtMoveOffer offer, bool busy, Action requestMove)
    {
        // Null means the move is allowed; otherwise the offer carries the sentence saying why not.
        var reason = offer.Match<string?>(allowed: () => null, blocked: sentence => sentence);
        var move = new MenuFlyoutItem { Text = "Move to Tech Debt" };
        move.IsEnabled = reason is null && !busy;
        // A disabled item stays focusable only when it has a reason, so keyboard and screen-reader
        // users can still reach that explanation.
        move.AllowFocusWhenDisabled = reason is not null;
        menu.Items.Add(move);
        if (reason is null)
        {
            move.Click += (_, _) => requestMove();
            return;
        }

        // The reason is folded into the spoken name.
        AutomationProperties.SetName(move, move.Text + ". " + reason);
        var line = new MenuFlyoutItem { Text = reason };
        line.IsEnabled = false;
        // Raw view keeps the reason from being announced twice.
        AutomationProperties.SetAccessibilityView(line, AccessibilityView.Raw);
        menu.Items.Add(line);
    }
}
