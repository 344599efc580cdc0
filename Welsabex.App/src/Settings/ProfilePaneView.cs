using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>
/// The <b>Profile</b> pane (<see cref="AccountPresentation"/>): signed out, the sign-in form; signed in, the
/// account's email and the profile name people see, with its Save.
/// </summary>
internal sealed class ProfilePaneView
{
    private readonly StackPanel _root;
    private readonly StackPanel _account;
    private readonly TextBlock _email;
    private readonly TextBox _name;
    private readonly Button _save;
    private readonly TextBlock _activity;
    private readonly TextBlock _notice;
    private bool _updating;

    /// <summary>The profile name box was edited.</summary>
    internal event Action<string>? NameEdited;

    /// <summary>Save the typed profile name.</summary>
    internal event Action? SaveRequested;

    internal ProfilePaneView()
    {
        SignIn = new SignInView();
        _email = BriefFields.Line(string.Empty, 13.5);
        _name = Chrome.Field(new TextBox { Header = "Profile name" });
        AutomationProperties.SetName(_name, "Profile name");
        _name.TextChanged += (_, _) => { if (!_updating) NameEdited?.Invoke(_name.Text); };
        _save = BriefFields.Accent("Save", false, () => SaveRequested?.Invoke());
        _activity = BriefFields.Message(string.Empty, isError: false);
        _notice = BriefFields.Message(string.Empty, isError: false);
        _account = new StackPanel
        {
            Spacing = 10,
            Children = { BriefFields.Line("Signed in as", 12.5, "WelsabexInkMeta"), _email, _name, BriefFields.Buttons(_save), _activity },
        };
        _root = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                SettingsView.SectionHeader("Profile", "Your account and the name people see on shared projects."),
                _notice,
                Chrome.ShellCard(new StackPanel { Spacing = 10, Children = { SignIn.Root, _account } }),
            },
        };
    }

    /// <summary>The sign-in form shown while no one is signed in; its events are the sign-in's own.</summary>
    internal SignInView SignIn { get; }

    internal FrameworkElement Root => _root;

    internal void Update(AccountPresentation account)
    {
        ArgumentNullException.ThrowIfNull(account);
        _updating = true;
        try
        {
            SignIn.Root.Visibility = account.IsSignedIn ? Visibility.Collapsed : Visibility.Visible;
            _account.Visibility = account.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
            SignIn.Update(account.SignIn);
            _email.Text = account.Email ?? string.Empty;
            // Written only when it differs, so the echo of a keystroke leaves the caret where it is.
            if (_name.Text != account.Profile.Name)
            {
                _name.Text = account.Profile.Name;
            }

            _save.IsEnabled = account.Profile.CanSave;
            _activity.Text = account.Profile.Activity switch
            {
                ProfileActivity.Working => "Saving…",
                ProfileActivity.Saved => "Saved.",
                ProfileActivity.Failed failed => failed.Message,
                _ => string.Empty,
            };
            _activity.Foreground = Palette.Brush(account.Profile.Activity is ProfileActivity.Failed ? "WelsabexCritical" : "WelsabexInkSoft");
            _notice.Text = account.Notice ?? string.Empty;
            _notice.Visibility = account.Notice is null ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            _updating = false;
        }
    }
}
