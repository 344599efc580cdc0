/*
 * Closed set of states for one brief lookup: not asked, reading under a ticket, read with a value,
 * or failed.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public abstract record BoardBriefRead
{
    /// <summary>
    /// A private constructor means the four nested records are the only subtypes.
    /// </summary>
    private BoardBriefRead()
    {
    }

    public sealed record NotAsked : BoardBriefRead
    {
        /// <summary>
        /// The private constructor makes Instance the only NotAsked value.
        /// </summary>
        private NotAsked()
        {
        }

        public static NotAsked Instance { get; } = new();
    }

    public sealed record Reading(BriefTarget Target, long? AskedAt, Guid Ticket)
        : BoardBriefRead;

    public sealed record Read(BriefTarget Target, BriefRead Value, long? AskedAt)
        : BoardBriefRead;

    public sealed record Failed(BriefTarget Target, long? AskedAt)
        : BoardBriefRead;
}
