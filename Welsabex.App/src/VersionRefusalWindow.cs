using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Welsabex.App.Shell;

namespace Welsabex.App;

/// <summary>
/// The whole application while a version refusal stands: what the refusal says, Quit, and the
/// one way out the build offers, resetting the version check (after a confirmation) or opening
/// anyway. What each choice does is App's.
/// </summary>
internal sealed class VersionRefusalWindow : Window
{
    private readonly TextBlock _failure;

    internal VersionRefusalWindow(VersionRefusalPresentation presentation)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        WelsabexWindows.Dress(this);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(640, 440));

        var title = Text(presentation.Title, 22, "WelsabexInk");
        title.FontWeight = FontWeights.SemiBold;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        _failure = Text(string.Empty, 13, "WelsabexCritical");
        _failure.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(_failure, AutomationLiveSetting.Assertive);

        var quit = new Button { Content = presentation.QuitLabel };
        quit.Click += (_, _) => QuitRequested?.Invoke();
        var wayOut = Chrome.PrimaryButton();
        wayOut.HorizontalAlignment = HorizontalAlignment.Left;
        wayOut.Content = presentation.WayOut.Match(reset => reset.Label, open => open.Label);
        wayOut.Click += async (_, _) => await presentation.WayOut.Match(
            ConfirmResetAsync,
            _ =>
            {
                OpenAnywayRequested?.Invoke();
                return Task.CompletedTask;
            });

        Content = new Grid
        {
            Background = Palette.Brush("WelsabexCanvas"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 14,
                    Padding = new Thickness(32),
                    MaxWidth = 600,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        title,
                        Text(presentation.Body, 14, "WelsabexInkSoft"),
                        Text(presentation.WayOut.Explanation, 13, "WelsabexInkMeta"),
                        _failure,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { wayOut, quit } },
                    },
                },
            },
        };
    }

    internal event Action? QuitRequested;

    /// <summary>The reset was confirmed; App resets the mark and reports a failure back.</summary>
    internal event Action? ResetConfirmed;

    internal event Action? OpenAnywayRequested;

    /// <summary>Says, and announces, why the reset did not happen; the window stays.</summary>
    internal void ShowResetFailure(string detail)
    {
        _failure.Text = detail;
        _failure.Visibility = Visibility.Visible;
        Chrome.Announce(_failure);
    }

    /// <summary>A second launch puts the operator back at the refusal, restored if minimised.</summary>
    internal void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
    }

    private async Task ConfirmResetAsync(RefusalWayOut.Reset reset)
    {
        ContentDialog dialog = new()
        {
            Title = reset.ConfirmationTitle,
            Content = reset.ConfirmationBody,
            PrimaryButtonText = reset.ConfirmLabel,
            CloseButtonText = reset.CancelLabel,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        Chrome.PaintDialogAccent(dialog);
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            _failure.Visibility = Visibility.Collapsed;
            ResetConfirmed?.Invoke();
        }
    }

    private static TextBlock Text(string text, double size, string ink) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Palette.Brush(ink),
    };
}
