/*
 * Result record holding a single integer event contract version.
 */
namespace Welsabex.SharedApi;

public sealed record AgentEnablementResult(int EventContractVersion);
