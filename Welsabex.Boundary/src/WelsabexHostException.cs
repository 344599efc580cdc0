namespace Welsabex.Boundary;

/// <summary>A classified failure at the host boundary; <see cref="Error"/> says how to treat it.</summary>
public sealed class WelsabexHostException : Exception
{
    public WelsabexHostException(BoundaryError error)
        : base((error ?? throw new ArgumentNullException(nameof(error))).Detail)
    {
        Error = error;
    }

    public WelsabexHostException(BoundaryError error, Exception innerException)
        : base((error ?? throw new ArgumentNullException(nameof(error))).Detail, innerException)
    {
        Error = error;
    }

    public BoundaryError Error { get; }
}
