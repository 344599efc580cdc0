/*
 * Value record pairing a brief target and optional revision with a Guid ticket.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed record BoardBriefAsk(
    BriefTarget Target,
    long? Revision,
    Guid Ticket);
