/*
 * Shows one of two steps driven by a SignInForm: an email box with Send Code, or the code box with
 * Sign In and a way back. A spinner and an error line sit below both. The buttons and the Enter
 * key raise events carrying the trimmed box text; the view itself never signs in. Update reads the
 * stage to pick the step and disables every button while the form is working.
 */
using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Welsabex.App.Settings;

/// <summary>
/// Sign-in by email code (<see cref="SignInForm"/>): the email, then the code sent to it. What is typed stays
/// in the boxes; the form's own text is taken only when its stage changes.
/// </summary>
internal sealed class SignInView
{
    private readonly StackPanel _root;
    private readonly StackPanel _emailStep;
    private readonly StackPanel _codeStep;
    private readonly TextBox _email;
    private readonly TextBox _code;
    private readonly TextBlock _sentTo;
    private readonly Button _send;
    private readonly Button _verify;
    private readonly Button _startOver;
    private readonly ProgressRing _working;
    private readonly TextBlock _error;
    /// <summary>
    /// Null until the first Update, so that call always counts as a stage change and fills both
    /// boxes.
    /// </summary>
    private SignInStage? _stage;

    /// <summary>Send a sign-in code to the typed email.</summary>
    internal event Action<string>? CodeRequested;

    /// <summary>Sign in with the typed code.</summary>
    internal event Action<string>? CodeSubmitted;

    /// <summary>Go back to the email step.</summary>
    internal event Action? StartOverRequested;

    internal SignInView()
    {
        // The input scopes ask a touch keyboard for an email layout here and a number layout for
        // the code.
        _email = Chrome.Field(new TextBox { PlaceholderText = "name@company.com", InputScope = Scope(InputScopeNameValue.EmailSmtpAddress) });
        AutomationProperties.SetName(_email, "Email");
        _code = Chrome.Field(new TextBox { PlaceholderText = "6-digit code", InputScope = Scope(InputScopeNameValue.Number), MaxLength = 12 });
        AutomationProperties.SetName(_code, "Sign-in code");
        // The button and the Enter key share these actions, so both send the same trimmed text.
        Action send = () => CodeRequested?.Invoke(_email.Text.Trim());
        Action verify = () => CodeSubmitted?.Invoke(_code.Text.Trim());
        _send = BriefFields.Accent("Send Code", true, send);
        _verify = BriefFields.Accent("Sign In", true, verify);
        _startOver = BriefFields.Quiet("Use Another Email", true, () => StartOverRequested?.Invoke());
        OnEnter(_email, _send, send);
        OnEnter(_code, _verify, verify);
        _sentTo = BriefFields.Line(string.Empty, 13, "WelsabexInkSoft");
        _working = new ProgressRing { Width = 16, Height = 16, IsActive = true, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(_working, "Working");
        _error = BriefFields.Message(string.Empty);
        _error.Visibility = Visibility.Collapsed;

        _emailStep = new StackPanel
        {
            Spacing = 10,
            Children = { BriefFields.Line("Sign in with your email. We send you a code; no password is needed.", 13, "WelsabexInkSoft"), _email, BriefFields.Buttons(_send) },
        };
        _codeStep = new StackPanel { Spacing = 10, Children = { _sentTo, _code, BriefFields.Buttons(_startOver, _verify) } };
        _root = new StackPanel { Spacing = 10, Children = { BriefFields.Line("Sign in", 15, "WelsabexInk", true), _emailStep, _codeStep, _working, _error } };
    }

    internal FrameworkElement Root => _root;

    internal void Update(SignInForm form)
    {
        ArgumentNullException.ThrowIfNull(form);
        // The stage maps to null on the email step and to the address on the code step. That one
        // value picks the visible step and fills the sent-to line.
        string? sentTo = form.Stage.Match<string?>(() => null, email => email);
        if (form.Stage != _stage)
        {
            // Focus follows a step the person took, not the first drawing.
            if (_stage is not null)
            {
                (sentTo is null ? _email : _code).Focus(FocusState.Programmatic);
            }

            // _stage is compared above before it is replaced here. The boxes are overwritten only
            // now, so redraws within one stage keep what the person typed.
            _stage = form.Stage;
            _email.Text = form.Email;
            _code.Text = form.Code;
        }

        _emailStep.Visibility = sentTo is null ? Visibility.Visible : Visibility.Collapsed;
        _codeStep.Visibility = sentTo is null ? Visibility.Collapsed : Visibility.Visible;
        // This line is written on both steps. On the email step it has no address, but its panel
        // is collapsed.
        _sentTo.Text = $"We sent a code to {sentTo}. Enter it here.";
        // Disabling the buttons also stops Enter, since OnEnter checks IsEnabled, so no second
        // request goes out while one is working.
        _send.IsEnabled = _verify.IsEnabled = _startOver.IsEnabled = !form.IsWorking;
        _working.Visibility = form.IsWorking ? Visibility.Visible : Visibility.Collapsed;
        _error.Text = form.Error ?? string.Empty;
        _error.Visibility = form.Error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static InputScope Scope(InputScopeNameValue name) => new() { Names = { new InputScopeName(name) } };

    /// <summary>Enter in the box does what its button does, while the button may be pressed.</summary>
    private static void OnEnter(TextBox box, Button button, Action act) => box.KeyDown += (_, args) =>
    {
        // Handled is set only when the action runs, so Enter on a disabled button stays unhandled.
        if (args.Key == VirtualKey.Enter && button.IsEnabled)
        {
            args.Handled = true;
            act();
        }
    };
}
