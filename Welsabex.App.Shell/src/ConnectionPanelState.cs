/*
 * Connection panel tones and actions; Working, NeedsAttention and Idle share the values of Good,
 * Attention and Quiet.
 */
namespace Welsabex.App.Shell;

using System.Text.Json;
using Welsabex.Boundary;
using Welsabex.SharedApi;

public enum ConnectionTone { Good, Attention, Quiet, Working = Good, NeedsAttention = Attention, Idle = Quiet }
public enum ConnectionAction { None, CheckStatus, Reconnect, ConnectAgain }
