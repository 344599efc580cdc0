namespace Welsabex.App.Shell;

using System;

/// <summary>
/// Compact details of the current connection shown on the Connect page.
/// </summary>
public sealed record class ConnectionDetail(
    string AppTitle,
    string ProjectName,
    string Status,
    ConnectionTone Tone,
    string LastUsed,
    DateTimeOffset ConnectedOn,
    string Connected,
    string Capabilities,
    ConnectionAction Action,
    bool CanDisconnect);
