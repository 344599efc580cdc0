/*
 * Loads, saves and deletes a single persisted refresh token; Load can return null.
 */
namespace Welsabex.Auth;

public interface IRefreshTokenStore
{
    string? Load();

    void Save(string refreshToken);

    void Delete();
}
