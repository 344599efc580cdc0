using Welsabex.App.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Agents;

// The action notice: a title and message inked by the action's tone, with a
// dismiss button and an optional button that shows the board. Built
// collapsed; Update shows it for a notice and hides it for none.
internal sealed class AgentActionNoticeView
{
    internal const string DismissLabel = "Dismiss";

    private readonly AgentBoardInk _ink;
    private readonly Border _root;
    private readonly TextBlock _title;
    private readonly TextBlock _message;
    private readonly Button _dismiss;
    // Hidden unless the notice offers it.
    private readonly Button _show;

    internal AgentActionNoticeView(
        AgentBoardInk ink,
        string automationId = "AgentActionNotice")
    {
        _ink = ink;
        _title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        _message = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        var text = new StackPanel
        {
            Spacing = 4,
            Children = { _title, _message },
        };
        _dismiss = Button(DismissLabel);
        // A block of unknown height centres against the button's height; the
        // labelled action should stand at the message's own line.
        _dismiss.VerticalAlignment = VerticalAlignment.Top;
        // The visible label stays short; the automation name says what is dismissed.
        AutomationProperties.SetName(_dismiss, "Dismiss action message");
        _dismiss.Click += (_, _) => Dismiss();
        _show = Button("Show on the Agents Board");
        _show.VerticalAlignment = VerticalAlignment.Top;
        // Stays collapsed until Update gets a notice whose OffersShow is true.
        _show.Visibility = Visibility.Collapsed;
        _show.Click += (_, _) => ShowRequested?.Invoke();
        // The text column takes the remaining width, and the two buttons size to their labels.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_show, 1);
        Grid.SetColumn(_dismiss, 2);
        grid.Children.Add(text);
        grid.Children.Add(_show);
        grid.Children.Add(_dismiss);
        _root = new Border
        {
            Child = grid,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexInsetRadius")),
            Background = Palette.Brush("WelsabexInset"),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_root, automationId);
    }

    internal FrameworkElement Root => _root;

    internal event Action DismissRequested;
    internal event Action ShowRequested;

    // Where focus belongs once the notice is gone. The host decides; the view
    // reports the focus state the dismiss button had.
    internal Func<FocusState, bool> FocusAfterDismiss { get; set; }

    internal void FocusDismiss()
    {
        // A collapsed notice has no focusable dismiss button, so nothing is focused.
        if (_root.Visibility == Visibility.Visible)
        {
            _dismiss.Focus(FocusState.Programmatic);
        }
    }

    // Dismissing the focused control hands focus to the host first, then
    // fires the dismissal.
    private void Dismiss()
    {
        // The focus state is read before DismissRequested fires. An unfocused button has no focus
        // to hand on, so the host is not asked.
        if (_dismiss.FocusState != FocusState.Unfocused)
        {
            FocusAfterDismiss?.Invoke(_dismiss.FocusState);
        }

        DismissRequested?.Invoke();
    }

    internal void Update(AgentNoticePresentation notice)
    {
        // Visibility is set before the null check so that null still hides the view. The texts
        // keep their last values while hidden.
        _root.Visibility = notice == null ? Visibility.Collapsed : Visibility.Visible;
        if (notice == null)
        {
            return;
        }

        // Problem notices ink both lines as Critical; all others use plain ink.
        var ink = _ink[notice.IsProblem ? AgentInkRole.Critical : AgentInkRole.Ink];
        _title.Text = notice.Title;
        _message.Text = notice.Message;
        _show.Visibility = notice.OffersShow ? Visibility.Visible : Visibility.Collapsed;
        _title.Foreground = _message.Foreground = ink;
        // Screen readers read the root as one sentence: title "Saved" and message "Done" become
        // "Saved. Done".
        AutomationProperties.SetName(_root, notice.Title + ". " + notice.Message);
    }

    /// <summary>
    /// Shared look for both buttons: size, padding, radius and theme colours.
    /// </summary>
    private static Button Button(string label)
    {
        var button = new Button { Content = label };
        button.FontSize = 13;
        button.Padding = new Thickness(12, 6, 12, 6);
        button.CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius"));
        Chrome.Paint(button, "WelsabexInk", "WelsabexQuiet", "WelsabexAccentWash", null);
        return button;
    }
}
