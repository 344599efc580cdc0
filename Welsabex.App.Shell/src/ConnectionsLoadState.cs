using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The app-connections panel's fetch state: what its own fetch is doing or has finished. Its five
/// cases are immutable records. A failure holds the sentence the panel shows.
/// </summary>
public abstract record ConnectionsLoadState
{
    /// <summary>
    /// The private constructor means only the five nested records can derive from this type, so the
    /// set of cases is closed. A switch over Idle, Loading, Loaded, Unavailable and Failed
    /// therefore covers every state. Adding a case means revisiting each such switch. Records
    /// compare by value, so the fieldless cases are equal to their shared Instance.
    /// </summary>
    private ConnectionsLoadState() { }

    /// <summary>ConnectionsLoadState's Idle case — no panel fetch has run.</summary>
    public sealed record Idle : ConnectionsLoadState { private Idle() { } public static Idle Instance { get; } = new(); }
    /// <summary>ConnectionsLoadState's Loading case — the panel's fetch is in flight.</summary>
    public sealed record Loading : ConnectionsLoadState { private Loading() { } public static Loading Instance { get; } = new(); }
    /// <summary>ConnectionsLoadState's Loaded case — the latest fetch succeeded.</summary>
    public sealed record Loaded : ConnectionsLoadState { private Loaded() { } public static Loaded Instance { get; } = new(); }
    /// <summary>ConnectionsLoadState's Unavailable case — the not-signed-in and the absent-route 404 sentences.</summary>
    public sealed record Unavailable(string Line) : ConnectionsLoadState;
    /// <summary>ConnectionsLoadState's Failed case — every other failure's sentence.</summary>
    public sealed record Failed(string Message) : ConnectionsLoadState;

    /// <summary>
    /// Maps a fetch failure to its state: a sign-in failure and an absent-route 404 are Unavailable,
    /// a failure with no status or a success status holds the reach sentence, and everything else
    /// holds the failure's described sentence.
    /// </summary>
    public static ConnectionsLoadState After(Exception failure) => failure switch
    {
        AuthException => new Unavailable("Sign in to Welsabex Buzz to manage app connections."),
        SharedApiException { StatusCode: null or (>= 200 and < 300) } => new Failed("Can't reach Welsabex right now. Your connections are unchanged — try again."),
        SharedApiException { StatusCode: 404 } => new Unavailable("App connections aren't available on this server yet."),
        _ => new Failed(ConnectionsFailure.Described(failure)),
    };
}

/// <summary>
/// The app-connections panel's failure sentences.
/// </summary>
public static class ConnectionsFailure
{
    /// <summary>
    /// The reach sentence for a transport failure; anything else is its described sentence.
    /// </summary>
    public static string Sentence(Exception failure) =>
        failure is SharedApiException { IsTransport: true } ? "Can't reach Welsabex right now. Your connections are unchanged — try again." : Described(failure);

    /// <summary>The sign-in sentence for a sign-in failure, otherwise the failure's own message.</summary>
    public static string Described(Exception failure) =>
        failure is AuthException ? "Sign in to Welsabex Buzz to manage app connections." : failure.Message;
}

/// <summary>
/// What the app-connections panel shows beneath the list, its three cases mirrored as immutable records.
/// </summary>
public abstract record ConnectionsPaneState
{
    /// <summary>
    /// The private constructor limits this type to its three nested records: Quiet, Failed and
    /// List. A switch that paints the area beneath the list can then treat those three as every
    /// case. Adding a case means updating each such switch, including the choice of brush.
    /// </summary>
    private ConnectionsPaneState() { }

    /// <summary>ConnectionsPaneState's Quiet case — painted with the quiet brush.</summary>
    public sealed record Quiet(string Line) : ConnectionsPaneState;
    /// <summary>ConnectionsPaneState's Failed case — painted with the error brush.</summary>
    public sealed record Failed(string Line) : ConnectionsPaneState;
    /// <summary>ConnectionsPaneState's List case — the list with no line beneath it.</summary>
    public sealed record List : ConnectionsPaneState { private List() { } public static List Instance { get; } = new(); }
}
