using Welsabex.App.Shell;
using Welsabex.SharedApi;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static Welsabex.App.Shell.AutomationLabels;

namespace Welsabex.App.Settings;

/// <summary>Small capsule labels shared across Settings panes.</summary>
internal static class SettingsChips
{
  /// <summary>A borderless chip for a plan, accent-washed when the plan is the consequential one.</summary>
  internal static Border Plan(WelsabexPlan plan) =>
    Capsule(PlanChips.Title(plan),
      PlanChips.IsAccented(plan) ? "WelsabexAccentWash" : "WelsabexQuiet",
      PlanChips.IsAccented(plan) ? "WelsabexAccent" : "WelsabexInkSoft",
      FontWeights.Medium, new Thickness(7, 2, 7, 2));

  /// <summary>The accent-washed chip naming a seat's single job.</summary>
  internal static Border Role(string title) =>
    Capsule(title, "WelsabexAccentWash", "WelsabexAccent", FontWeights.SemiBold, new Thickness(8, 3, 8, 3));

  /// <summary>
  /// Both chips share one shape, corner radius 10 and font size 11.5. Only the brush keys, weight
  /// and padding differ, and Palette.Brush resolves those keys.
  /// </summary>
  private static Border Capsule(string text, string background, string foreground, Windows.UI.Text.FontWeight weight, Thickness padding) => new()
  {
    Background = Palette.Brush(background),
    CornerRadius = new CornerRadius(10),
    Padding = padding,
    VerticalAlignment = VerticalAlignment.Center,
    Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = weight, Foreground = Palette.Brush(foreground) },
  };
}
