using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// What the app client needs to do next, as data the browser can service.
/// </summary>
/// <remarks>
/// Closed: its constructor is private, so the cases below are all there are and a switch over them stays exhaustive.
/// </remarks>
public abstract record ConnectNeed
{
    private ConnectNeed() { }

    /// <summary>Read this app's connection setup.</summary>
    public sealed record Setup : ConnectNeed
    {
        /// <summary>
        /// Private so this data-free case is reached only through Instance, like the other
        /// data-free cases below.
        /// </summary>
        private Setup() { }

        /// <summary>
        /// One shared instance serves every caller, since the case carries nothing that could
        /// differ.
        /// </summary>
        public static Setup Instance { get; } = new();
    }

    /// <summary>Read which connections the project already has.</summary>
    public sealed record KnownConnections : ConnectNeed
    {
        private KnownConnections() { }

        public static KnownConnections Instance { get; } = new();
    }

    /// <summary>
    /// Wait for a connection the project did not already have.
    /// </summary>
    /// <param name="Excluding">
    /// The connections already recorded before this wait began. A connection is only found when it is not one of these.
    /// </param>
    public sealed record Wait(ValueList<Guid> Excluding) : ConnectNeed;

    /// <summary>Nothing to do.</summary>
    public sealed record Nothing : ConnectNeed
    {
        private Nothing() { }

        public static Nothing Instance { get; } = new();
    }
}
