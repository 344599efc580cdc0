namespace Welsabex.App.Shell;

using System;
using Welsabex.SharedApi;

/// <summary>
///     Which text a <see cref="ConnectSheetCopied" /> refers to, read out of the loaded <see cref="AgentConnectionSetup" />
///     and the guide it carries for a client kind.
/// </summary>
/// <remarks>The host calls this when acting on a <see cref="ConnectViewAction.Copy" />, never the view.</remarks>
public static class ConnectSheetCopies
{
    /// <summary>The text a <paramref name="item" /> is, against the guide for this client kind.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="item" /> is a copy this build does not know.</exception>
    public static string Text(AgentConnectionSetup setup, AgentConnectionClientKind kind, ConnectSheetCopied item)
    {
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(item);

        // The guide is rebuilt from the same setup and kind the sheet's rows were built from, so
        // an item resolves against the same handoff, prompt offer and steps.
        AgentConnectGuide guide = AgentConnectionSetups.Guide(setup, kind);

        // An item that does not apply to this guide yields null rather than throwing. That covers
        // Name or URL outside CopyOrOpen, Prompt without the setup prompt, and a step index
        // outside 0 to Count-1 or on a step without a Copy accessory. Only unknown item types
        // throw.
        return item switch
        {
            ConnectSheetCopied.Name => guide.Handoff is AgentConnectHandoff.Web ? AgentConnectionSetups.ConnectorName(setup) : null,
            ConnectSheetCopied.Url => guide.Handoff is AgentConnectHandoff.Web ? setup.McpUrl : null,
            ConnectSheetCopied.Prompt => guide.OffersSetupPrompt ? AgentConnectionSetups.SetupPrompt(setup, kind) : null,
            ConnectSheetCopied.Step { Index: var index } =>
                index >= 0 && index < guide.Steps.Count &&
                guide.Steps[index].Accessory is AgentConnectAccessory.Copy { Value: var value } ? value : null,
            _ => throw new ArgumentOutOfRangeException(nameof(item), item, "Not a copy this build knows."),
        };
    }
}
