namespace Welsabex.App.Shell;

using Welsabex.SharedApi;

/// <summary>What one project's reporting is, as the app sees it.</summary>
///
/// <remarks>
///     Reporting is either on, or off with a reason, or not yet known. So it is a sum.
/// </remarks>
public abstract record AgentReportingState
{
    /// <summary>
    /// Private, so only the nested records can derive from it. The cases below are the whole set a
    /// switch over this type has to cover.
    /// </summary>
    private AgentReportingState()
    {
    }

    /// <summary>Reporting is on.</summary>
    public sealed record On : AgentReportingState
    {
        private On()
        {
        }

        /// <summary>
        /// The only On there is. The constructor is private, so every caller shares this one value.
        /// </summary>
        public static On Instance { get; } = new();
    }

    /// <summary>Reporting is off, and here is the reason.</summary>
    public sealed record Off(AgentReportingOff Reason) : AgentReportingState;

    /// <summary>It hasn't been read yet, or couldn't be.</summary>
    public sealed record Unknown : AgentReportingState
    {
        private Unknown()
        {
        }

        /// <summary>
        /// The only Unknown, shared the same way. A read that may answer differently on retry ends
        /// up here.
        /// </summary>
        public static Unknown Instance { get; } = new();
    }

    /// <summary>
    ///     The state a read hands back once the API has answered.
    /// </summary>
    ///
    /// <remarks>
    ///     Anything but enabled is <see cref="Off" />, carrying the reason it is off.
    /// </remarks>
    ///
    /// <param name="enablement">Where enablement stands.</param>
    ///
    /// <returns>The state this build knows.</returns>
    public static AgentReportingState From(AgentEnablement enablement)
    {
        // Only Enabled becomes On. Every other value becomes Off, with whatever reason
        // AgentReportingOffs.Of gives it.
        return enablement switch
        {
            AgentEnablement.Enabled => On.Instance,
            _ => new Off(AgentReportingOffs.Of(enablement)),
        };
    }

    /// <summary>
    ///     The state a failed read was answered with.
    ///
    ///     Asking again gets the same answer, so a 403, 404 or 410 is a settled <see cref="Off" />
    ///     and anything else stays <see cref="Unknown" /> for a retry.
    /// </summary>
    ///
    /// <param name="statusCode">The HTTP status, or <c>null</c> if there never was one.</param>
    ///
    /// <returns>The state to keep.</returns>
    public static AgentReportingState AfterFailedRead(int? statusCode)
    {
        // A null status (no response at all) stays Unknown, as does any other code such as 401 or
        // 500, so the row offers Retry. Only these three become the settled Unavailable Off.
        return statusCode is 403 or 404 or 410
            ? new Off(AgentReportingOff.Unavailable)
            : Unknown.Instance;
    }
}
