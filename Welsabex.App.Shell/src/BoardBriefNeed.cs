/*
 * Same target and optional revision as BoardBriefAsk, but without a ticket.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed record BoardBriefNeed(BriefTarget Target, long? Revision);
