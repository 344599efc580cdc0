namespace Welsabex.Boundary;

/// <summary>
/// Refuses, before any request exists, a wire enum value that has no spelling to send.
/// </summary>
public static class WireEnumGuard
{
    /// <exception cref="ArgumentException">
    /// <paramref name="value"/> is <paramref name="unknown"/> or no declared member.
    /// </exception>
    public static void RefuseUnspellable<TEnum>(TEnum value, TEnum unknown, string? paramName = null)
        where TEnum : struct, Enum
    {
        if (!Enum.IsDefined(value) || EqualityComparer<TEnum>.Default.Equals(value, unknown))
        {
            throw new ArgumentException(
                $"{typeof(TEnum).Name}.{value} has no wire spelling and cannot be sent.",
                paramName ?? typeof(TEnum).Name);
        }
    }
}
