/*
 * Builds the settings pane that shows one card per billing owner row from a PlanPanelPresentation,
 * and turns button clicks into events for the host. The constructor builds the fixed part of the
 * tree once; Update is the only way data gets in. Update skips a presentation equal to the last
 * one applied, and otherwise rewrites the notice and the refresh ring and rebuilds every card from
 * scratch. Card asks the row, given the shared poll state, which lines, primary control, tier
 * comparison and secondary buttons to show. No button acts on billing itself: each only raises
 * OpenBillingRequested with a team id, or RefreshRequested.
 */
using Welsabex.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>
/// The <b>Plan</b> pane: every billing owner the signed-in adult can see, and what each is
/// on — the contract is <see cref="PlanPanelPresentation"/>. The card shows what was bought
/// and its validity window. One line appears in every card: <i>Manage at the website</i>.
/// This view owns no financial state of its own; every value comes in through
/// <see cref="PlanPanelPresentation"/>.
/// </summary>
internal sealed class PlanPaneView
{
    /// <summary>
    /// Outer stack whose child order is fixed in the constructor: section header, notice, refresh
    /// ring, then cards.
    /// </summary>
    private readonly StackPanel _root;
    /// <summary>
    /// The only part rebuilt by Update; it is emptied and refilled on every accepted presentation.
    /// </summary>
    private readonly StackPanel _cards;
    /// <summary>
    /// Stays collapsed until a presentation carries a non-null Notice.
    /// </summary>
    private readonly TextBlock _notice;
    private readonly ProgressRing _refreshing;
    /// <summary>
    /// Last presentation applied; null until the first Update, so the first non-null presentation
    /// always renders.
    /// </summary>
    private PlanPanelPresentation? _shown;

    /// <summary>
    /// The user chose to open billing for a team — a card's buy action or its months
    /// extras. The host owns the web launch.
    /// </summary>
    internal event Action<Guid>? OpenBillingRequested;

    /// <summary>
    /// The user asked to re-read their entitlements now.
    /// </summary>
    internal event Action? RefreshRequested;

    /// <summary>
    /// Creates the header, notice, ring and empty card list; no cards exist until Update is called.
    /// </summary>
    internal PlanPaneView()
    {
        _cards = new StackPanel { Spacing = 10 };
        AutomationProperties.SetName(_cards, "Plans");
        _notice = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkMeta"),
            Visibility = Visibility.Collapsed,
        };
        // The polite live setting lets screen readers announce notice changes without cutting into
        // what they are already reading.
        AutomationProperties.SetLiveSetting(_notice, AutomationLiveSetting.Polite);
        _refreshing = new ProgressRing
        {
            Width = 16,
            Height = 16,
            IsActive = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
        };
        // The ring shows no text, so this name is what assistive tools report while a refresh is
        // in progress.
        AutomationProperties.SetName(_refreshing, "Checking your plan");

        // The order of these Add calls is the on-screen order.
        _root = new StackPanel { Spacing = 8 };
        _root.Children.Add(SettingsView.SectionHeader(
            "Plan",
            "What each of your billing owners is on. Manage at the website."));
        _root.Children.Add(_notice);
        _root.Children.Add(_refreshing);
        _root.Children.Add(_cards);
    }

    /// <summary>
    /// The host places this element; the same instance is kept for the view's lifetime and is
    /// refreshed in place.
    /// </summary>
    internal FrameworkElement Root => _root;

    /// <summary>
    /// Applies a presentation to the pane; a null argument throws before any state is touched.
    /// </summary>
    internal void Update(PlanPanelPresentation plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Equality here is whatever the presentation type defines; an equal presentation leaves
        // the existing cards and their buttons untouched rather than rebuilding them.
        if (plan == _shown)
        {
            return;
        }

        _shown = plan;
        // An empty string clears text left over from an earlier notice; visibility follows null
        // alone, so a non-null empty notice shows a blank line.
        _notice.Text = plan.Notice ?? string.Empty;
        _notice.Visibility = plan.Notice is null ? Visibility.Collapsed : Visibility.Visible;
        _refreshing.Visibility = plan.IsRefreshing ? Visibility.Visible : Visibility.Collapsed;
        // There is no per-row diffing: old cards and their click handlers are dropped, and an
        // empty Rows list leaves only the header, notice and ring.
        _cards.Children.Clear();
        foreach (BillingOwnerPlanRow row in plan.Rows)
        {
            // Poll state and cadence are pane-wide, so every card is built against the same pair.
            _cards.Children.Add(Card(row, plan.PollState, plan.PollCadence));
        }
    }

    /// <summary>
    /// Builds one card: a heading with an optional primary button, an optional tier comparison,
    /// optional secondary buttons and the closing website line, framed by a styled border.
    /// </summary>
    private Border Card(BillingOwnerPlanRow row, BillingPollState poll, TimeSpan cadence)
    {
        // Computed once because it drives both the tier comparison and the card's background and
        // border.
        bool highlighted = row.ShowsTierComparison(poll);
        StackPanel header = new()
        {
            Spacing = 4,
            Children =
            {
                new StackPanel
                {
                    // Title and plan capsule sit side by side; the capsule is vertically centred
                    // to line up with the title.
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = row.Title,
                            FontSize = 14,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Palette.Brush("WelsabexInk"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        SettingsChips.Plan(row.Plan),
                    },
                },
                new TextBlock
                {
                    Text = row.CardDetail(poll),
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Palette.Brush("WelsabexInkMeta"),
                },
            },
        };
        // Coverage distribution: included seats/builders and their labor-credit rates.
        if (row.CoverageLine is { } coverage)
        {
            // Added only when the row has a coverage line; otherwise the header skips it with no
            // gap.
            header.Children.Add(new TextBlock
            {
                Text = coverage,
                FontSize = 12,
                Foreground = Palette.Brush("WelsabexInkFaint"),
            });
        }
        // The due-soon face: a warning-toned fact line above the quiet meta line.
        if (row.CardExpiryMetaLine(poll) is { } expiryMeta)
        {
            // Uses the warning brush so a due-soon card states the fact in text, not only through
            // the border colour.
            header.Children.Add(new TextBlock
            {
                Text = expiryMeta,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexWarning"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        // The quiet trailing meta line.
        if (row.CardTrailingLine(poll) is { } trailing)
        {
            // The meta brush keeps this line quieter than the warning line above it.
            header.Children.Add(new TextBlock
            {
                Text = trailing,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkMeta"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        // The extra top margin of 8 separates the cadence line from the factual lines above it.
        if (row.ShowsPollCadence(poll))
        {
            header.Children.Add(new TextBlock
            {
                Text = PlanCopy.PollCadenceLine(cadence),
                FontSize = 12,
                Foreground = Palette.Brush("WelsabexInkFaint"),
                Margin = new Thickness(0, 8, 0, 0),
            });
        }

        // Heading puts the header in the stretching column and the primary button, or nothing when
        // Primary returns null, in the content-sized column.
        StackPanel stack = new()
        {
            Spacing = 10,
            Children = { Heading(header, Primary(row.CardPrimaryControl(poll))) },
        };
        if (highlighted)
        {
            // The comparison is static tier copy and does not depend on the row's values.
            stack.Children.Add(TierColumns());
        }
        if (row.ShowsMonthsBankExtras(poll))
        {
            // SecondaryControls reads row.TeamId.Value, so this branch relies on the row having a
            // team id.
            stack.Children.Add(SecondaryControls(row));
        }

        // Every card ends with the factual pointer to the website.
        stack.Children.Add(new TextBlock
        {
            Text = "Manage at the website.",
            FontSize = 12,
            Foreground = Palette.Brush("WelsabexInkFaint"),
        });

        // Expiring wins over highlighted: an expiring, highlighted card gets the warning wash, a
        // warning border and a thickness of 1.5; a card that is neither gets the inset background,
        // a faint border and a thickness of 1.
        Border card = new()
        {
            // Due-soon cards carry a warning-toned border plus a warning-toned meta line — never
            // color alone.
            Background = Palette.Brush(
                row.IsExpiring ? "WelsabexWarningWash"
                : highlighted ? "WelsabexAccentWash" : "WelsabexInset"),
            BorderBrush = Palette.Brush(
                row.IsExpiring ? "WelsabexWarning" : highlighted ? "WelsabexAccent" : "WelsabexInkFaint"),
            BorderThickness = new Thickness(row.IsExpiring || highlighted ? 1.5 : 1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Child = stack,
        };
        // The accessible name comes from the row, so the card is announced as a whole and not only
        // as its separate text blocks.
        AutomationProperties.SetName(card, row.CardAccessibleName(poll));
        return card;
    }

    /// <summary>
    /// Lays out text and an optional action in two columns: the text takes the remaining width and
    /// wraps there, while the action keeps its natural size on the right.
    /// </summary>
    private static Grid Heading(FrameworkElement text, FrameworkElement? action)
    {
        Grid grid = new() { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        text.SetValue(Grid.ColumnProperty, 0);
        grid.Children.Add(text);
        if (action is not null)
        {
            action.SetValue(Grid.ColumnProperty, 1);
            grid.Children.Add(action);
        }

        return grid;
    }

    /// <summary>
    /// Match picks one branch per control kind: none yields no button, buy raises
    /// OpenBillingRequested with the buy's team id, and refresh raises RefreshRequested.
    /// </summary>
    private Button? Primary(PlanCardControl control) => control.Match(
        none: _ => (Button?)null,
        buy: buy =>
        {
            Button button = Chrome.PrimaryButton();
            button.Content = buy.Label;
            button.HorizontalAlignment = HorizontalAlignment.Right;
            // The team id is captured when the card is built; a later Update builds new buttons
            // instead of changing this one.
            button.Click += (_, _) => OpenBillingRequested?.Invoke(buy.TeamId);
            return button;
        },
        refresh: _ =>
        {
            Button button = Chrome.PrimaryButton();
            button.Content = "Refresh";
            button.HorizontalAlignment = HorizontalAlignment.Right;
            button.Click += (_, _) => RefreshRequested?.Invoke();
            return button;
        });

    /// <summary>
    /// Builds the quiet buy-more and stop-and-refund buttons; both only raise OpenBillingRequested
    /// for the row's team.
    /// </summary>
    private StackPanel SecondaryControls(BillingOwnerPlanRow row)
    {
        // Precondition: TeamId must have a value; a null here throws InvalidOperationException.
        Guid teamId = row.TeamId!.Value;
        // Quiet "+ N more months" (accent-as-wash chrome) and unobtrusive manage/refund
        // secondary actions — deep-linked web surfaces, never in-app money writes.
        Button buy = new()
        {
            Content = row.BuyYearLabel,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent"),
        };
        // The accent wash at rest marks the buy button as the more prominent of the two quiet
        // actions.
        Chrome.MakeQuiet(buy, rest: "WelsabexAccentWash", hover: "WelsabexInset");
        buy.Click += (_, _) => OpenBillingRequested?.Invoke(teamId);
        Button manage = new()
        {
            Content = "Stop and refund unused months",
            FontSize = 12.5,
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        // With no rest brush, the manage button shows a background only on hover.
        Chrome.MakeQuiet(manage, rest: null, hover: "WelsabexInset");
        // Same event and same team id as the buy button; what the host opens for each is left to
        // it.
        manage.Click += (_, _) => OpenBillingRequested?.Invoke(teamId);
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { buy, manage },
        };
    }

    /// <summary>
    /// Two equal star columns place Free on the left and the highlighted Team tier on the right,
    /// each taking half the width.
    /// </summary>
    private static Grid TierColumns()
    {
        Grid grid = new() { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Border free = TierColumn(PlanCopy.Free, highlighted: false);
        Border team = TierColumn(PlanCopy.Team, highlighted: true);
        free.SetValue(Grid.ColumnProperty, 0);
        team.SetValue(Grid.ColumnProperty, 1);
        grid.Children.Add(free);
        grid.Children.Add(team);
        return grid;
    }

    /// <summary>
    /// Stacks the tier name, price line, subtitle, one row per feature and an optional footnote
    /// inside a rounded border.
    /// </summary>
    private static Border TierColumn(PlanTierContent tier, bool highlighted)
    {
        StackPanel inner = new()
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = tier.Name,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Palette.Brush(highlighted ? "WelsabexAccent" : "WelsabexInk"),
                },
                new TextBlock
                {
                    Text = tier.PriceLine,
                    FontSize = 17,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Palette.Brush("WelsabexInk"),
                },
                new TextBlock
                {
                    Text = tier.Subtitle,
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Palette.Brush("WelsabexInkMeta"),
                },
            },
        };
        StackPanel features = new() { Spacing = 6 };
        foreach (string feature in tier.Features)
        {
            // The mark gets its own Auto column, so wrapped lines start at the text's own
            // edge.
            Grid row = new() { ColumnSpacing = 7 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The mark uses the positive brush only in the highlighted column; the top margin of 3
            // aligns it with the first line of text.
            FontIcon mark = new()
            {
                Glyph = "\uE73E",
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"),
                FontSize = 10,
                Foreground = Palette.Brush(highlighted ? "WelsabexPositive" : "WelsabexInkMeta"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0),
            };
            TextBlock text = new()
            {
                Text = feature,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInk"),
            };
            mark.SetValue(Grid.ColumnProperty, 0);
            text.SetValue(Grid.ColumnProperty, 1);
            row.Children.Add(mark);
            row.Children.Add(text);
            features.Children.Add(row);
        }

        inner.Children.Add(features);
        // The footnote is added only when the tier defines one.
        if (tier.Footnote is { } footnote)
        {
            inner.Children.Add(new TextBlock
            {
                Text = footnote,
                FontSize = 11.5,
                FontWeight = FontWeights.Medium,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Brush("WelsabexInkMeta"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        // The plain column keeps a 1-wide transparent border so both columns have the same size
        // and padding.
        return new Border
        {
            Background = Palette.Brush(highlighted ? "WelsabexAccentWash" : "WelsabexQuiet"),
            BorderBrush = highlighted ? Palette.Brush("WelsabexAccent") : Chrome.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Child = inner,
        };
    }
}
