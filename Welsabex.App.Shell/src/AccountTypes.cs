using Welsabex.Auth;

namespace Welsabex.App.Shell;

/// <summary>Where a profile name save stands.</summary>
public abstract record ProfileActivity
{
    private ProfileActivity() { }

    public sealed record Idle : ProfileActivity
    {
        public static Idle Instance { get; } = new();
    }

    public sealed record Working : ProfileActivity
    {
        public static Working Instance { get; } = new();
    }

    public sealed record Saved : ProfileActivity
    {
        public static Saved Instance { get; } = new();
    }

    public sealed record Failed(string Message) : ProfileActivity;
}

/// <summary>The email-code sign-in form: the stage, what was typed, and whether a send is running.</summary>
public sealed record SignInForm
{
    public static SignInForm Empty { get; } = new();

    public SignInStage Stage { get; init; } = SignInStage.CollectingEmail.Instance;

    public string Email { get; init; } = string.Empty;

    public string Code { get; init; } = string.Empty;

    public bool IsWorking { get; init; }

    public string? Error { get; init; }
}

/// <summary>The Profile panel: who is signed in, and the profile name form.</summary>
public sealed record AccountPresentation(
    bool IsSignedIn,
    string? Email,
    string AccountName,
    ProfileForm Profile,
    SignInForm SignIn,
    string? Notice)
{
    public static AccountPresentation For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var user = state.Auth.CurrentSession?.User;
        return new AccountPresentation(
            user is not null,
            user?.Email,
            user is null ? "Not signed in" : state.Profile.SavedName is { Length: > 0 } name ? name : user.Email,
            state.Profile,
            state.SignIn,
            state.AuthNotice);
    }
}
