namespace Welsabex.App.Shell;

/// <summary>
/// State of the connect page's copy button.
/// </summary>
public sealed record class ConnectionCopyButton(string Title, bool IsEnabled, string Help, bool CopiesPrompt);
