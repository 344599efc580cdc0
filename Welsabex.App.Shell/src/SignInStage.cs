/*
 * Represents sign-in as exactly two states, entering an email or entering a code for a given
 * email, and lets callers handle each state through Match.
 */
namespace Welsabex.App.Shell;

public abstract record SignInStage
{
    /// <summary>
    /// The private constructor keeps every subtype nested here, so Match's two callbacks cover all
    /// cases.
    /// </summary>
    private SignInStage() { }

    public sealed record CollectingEmail() : SignInStage
    {
        public static CollectingEmail Instance { get; } = new CollectingEmail();

        public override T Match<T>(
            Func<T> collectingEmail,
            Func<string, T> collectingCode
        ) => collectingEmail();
    }

    public sealed record CollectingCode(string Email) : SignInStage
    {
        public override T Match<T>(
            Func<T> collectingEmail,
            Func<string, T> collectingCode
        ) => collectingCode(Email);
    }

    public abstract T Match<T>(
        Func<T> collectingEmail,
        Func<string, T> collectingCode
    );
}
