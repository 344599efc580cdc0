/*
 * Lists the authentication providers; only one kind is defined.
 */
namespace Welsabex.Auth;

public enum AuthProviderKind
{
    Clerk
}
