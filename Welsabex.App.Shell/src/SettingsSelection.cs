using System;

namespace Welsabex.App.Shell;

/// <summary>The settings tab selection and optional connection focus.</summary>
public sealed record SettingsSelection
{
    /// <summary>
    /// Private, so Default, Of and Connections are the only ways to build one; a focus is set only
    /// through Connections.
    /// </summary>
    private SettingsSelection(SettingsTab tab, Guid? connectionsFocus)
    {
        Tab = tab;
        ConnectionsFocus = connectionsFocus;
    }

    /// <summary>Opens settings on the default tab with no focus.</summary>
    public static SettingsSelection Default { get; } = new(SettingsTabs.Default, null);

    /// <summary>The selected tab.</summary>
    public SettingsTab Tab { get; }

    /// <summary>The boardspace workspace focused on the Connections tab, when any.</summary>
    public Guid? ConnectionsFocus { get; }

    /// <summary>Selects one tab with no focus.</summary>
    public static SettingsSelection Of(SettingsTab tab) => new(tab, null);

    /// <summary>Selects Connections focused on one boardspace workspace root.</summary>
    public static SettingsSelection Connections(Guid workspaceId) =>
        new(SettingsTab.Connections, workspaceId);
}
