/*
 * Shows the Sync facts as a two-column label and value grid inside a card, with an error line and
 * a Refresh button that raises RefreshRequested. Each Update empties the grid and adds one row per
 * fact the presentation has, in a fixed order, so missing facts leave no gap. Counts are written
 * with group separators in the current culture.
 */
using System.Globalization;
using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>
/// The <b>Sync</b> pane (<see cref="SyncPanelPresentation"/>): what the open project is bound to, how fresh its
/// board is, and the diagnostics the sync host reported, with a Refresh.
/// </summary>
internal sealed class SyncPaneView
{
    private readonly StackPanel _root;
    private readonly Grid _facts;
    private readonly TextBlock _error;
    private readonly Button _refresh;

    /// <summary>Read the board again now.</summary>
    internal event Action? RefreshRequested;

    internal SyncPaneView()
    {
        // Labels take the width they need in column 0, and values fill the rest in column 1.
        _facts = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        _facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _error = BriefFields.Message(string.Empty);
        _refresh = BriefFields.Accent("Refresh", true, () => RefreshRequested?.Invoke());
        _root = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                SettingsView.SectionHeader("Sync", "How this project's board reaches Welsabex's server, and how fresh it is."),
                Chrome.ShellCard(new StackPanel { Spacing = 12, Children = { _facts, _error, BriefFields.Buttons(_refresh) } }),
            },
        };
    }

    internal FrameworkElement Root => _root;

    internal void Update(SyncPanelPresentation sync)
    {
        ArgumentNullException.ThrowIfNull(sync);
        // Both children and rows are cleared, so Fact's row numbering starts again at 0 on every
        // redraw.
        _facts.Children.Clear();
        _facts.RowDefinitions.Clear();
        Fact("Board", sync.Binding);
        Fact("Account", sync.Account);
        Fact("Last refresh", sync.LastRefresh);
        Fact("Events on this PC", Count(sync.LocalEvents));
        Fact("Events cached", Count(sync.CachedEvents));
        Fact("Server sequence", Count(sync.ServerLatestSequence));
        Fact("Members", sync.WorkspaceMembers);
        Fact("You, as a person", sync.ViewerPersonId);
        Fact("Event log", sync.LocalEventLogPath);
        _error.Text = sync.LastError ?? string.Empty;
        // The error line is hidden, not just emptied, when there is no error.
        _error.Visibility = sync.LastError is null ? Visibility.Collapsed : Visibility.Visible;
        _refresh.IsEnabled = sync.CanRefresh;
    }

    /// <summary>
    /// For example, 12345 becomes 12,345 under an English culture. Null stays null, so that fact is
    /// left out.
    /// </summary>
    private static string? Count(int? value) => value?.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>One label and value; a value the presentation does not have is left out.</summary>
    private void Fact(string label, string? value)
    {
        if (value is null)
        {
            return;
        }

        // The new row's index is the row count before adding it, so if Board is missing, Account
        // lands in row 0.
        int row = _facts.RowDefinitions.Count;
        _facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = BriefFields.Line(label, 13, "WelsabexInkMeta");
        var text = BriefFields.Line(value, 13);
        Grid.SetRow(name, row);
        Grid.SetRow(text, row);
        // The label stays in column 0, the default, and the value goes in column 1.
        Grid.SetColumn(text, 1);
        _facts.Children.Add(name);
        _facts.Children.Add(text);
    }
}
