/*
 * Email-code sign-in: start with an email address, then verify the code to get a provider token.
 */
namespace Welsabex.Auth;

public interface IClerkClient
{
    Task StartEmailCodeSignInAsync(string email, CancellationToken cancellationToken = default);

    Task<ProviderToken> VerifyEmailCodeAsync(string code, CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);
}
