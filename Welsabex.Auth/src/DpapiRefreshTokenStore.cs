/*
 * Keeps one refresh token in a file encrypted with Windows DPAPI for the current user and a fixed
 * entropy value. Save encrypts the token's UTF-8 bytes and overwrites the file, creating its
 * folder first. Load reads the file and decrypts it, and Delete removes it. Load returns null for
 * a missing, unreadable, empty or undecryptable file, so callers treat a damaged file the same as
 * having no token.
 */
using System.Security.Cryptography;
using System.Text;

namespace Welsabex.Auth;

public sealed class DpapiRefreshTokenStore : IRefreshTokenStore
{
    public const string FileName = "refresh-token.bin";

    /// <summary>
    /// Protect and Unprotect must use the same entropy, so changing this value makes existing files
    /// undecryptable and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BravaTix.RefreshToken.v1");

    private readonly string _path;

    /// <summary>
    /// The default path is a file under the user's local application data folder.
    /// </summary>
    public DpapiRefreshTokenStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BravaTix",
            FileName))
    {
    }

    public DpapiRefreshTokenStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public string FilePath => _path;

    public string? Load()
    {
        byte[] blob;
        try
        {
            blob = File.ReadAllBytes(_path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // An empty file returns null without trying to decrypt it.
        if (blob.Length == 0)
            return null;

        try
        {
            // Throws CryptographicException for a corrupted file or one encrypted by another user.
            byte[] plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public void Save(string refreshToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(refreshToken);

        string? directory = Path.GetDirectoryName(_path);
        // Skips folder creation when the path is a bare file name.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        byte[] plain = Encoding.UTF8.GetBytes(refreshToken);
        byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, encrypted);
    }

    public void Delete()
    {
        try
        {
            // A missing file or folder counts as already deleted; other errors still propagate.
            File.Delete(_path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Already absent.
        }
    }
}
