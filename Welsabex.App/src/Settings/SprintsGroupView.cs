/*
 * Renders the sprint settings card from a SprintsSettingsPresentation and forwards each user edit
 * to the ShellPresenter. Update rewrites every control inside an _updating guard, so values set
 * from code do not come back as user changes. A null group hides the card, and while loading or
 * after a load error only the status line is shown. Two RulePicker instances handle the coordinate
 * and propose rules in the same way, differing only in the boolean they pass to the presenter.
 */
using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Welsabex.SharedApi;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Settings;

/// <summary>
/// The Sprints group: work in sprints, the start toggle and its tick-offs, the
/// first sprint's own fields, and the two per-action agent rules with the
/// all-or-none picker and the coordinator clear.
/// </summary>
internal sealed class SprintsGroupView
{
  private readonly ShellPresenter _presenter;
  private readonly TextBlock _status;
  private readonly ToggleSwitch _switch;
  private readonly TextBlock _stillOpen;
  private readonly CheckBox _start;
  private readonly SprintOneFieldsView _sprintOne = new();
  private readonly RulePicker _coordinate;
  private readonly RulePicker _propose;
  private readonly Button _clear;
  private readonly TextBlock _message;
  private readonly StackPanel _settings;
  /// <summary>
  /// True only while Update is writing controls; the handlers check it to ignore the events those
  /// writes raise.
  /// </summary>
  private bool _updating;

  internal SprintsGroupView(ShellPresenter presenter)
  {
    _presenter = presenter;
    _status = BriefFields.Line(string.Empty, 13, "WelsabexInkSoft");
    _switch = new ToggleSwitch { Header = "Work in sprints", OnContent = string.Empty, OffContent = string.Empty };
    AutomationProperties.SetName(_switch, "Work in sprints");
    // Toggled also fires when Update sets IsOn, which is why the guard is checked here.
    _switch.Toggled += (_, _) => { if (!_updating) _presenter.SwitchWorkInSprintsAsync(_switch.IsOn); };
    _stillOpen = BriefFields.Line(string.Empty, 12.5, "WelsabexInkSoft");
    _start = new CheckBox { FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush("WelsabexInk") };
    // The tick state is read after the click has flipped it, so the presenter gets the new value.
    _start.Click += (_, _) => { if (!_updating) _presenter.TickSprintOne(_start.IsChecked == true); };

    // The first sprint's fields are wired straight to presenter methods for the life of this view.
    _sprintOne.GoalChanged += _presenter.ChangeSprintOneGoal;
    _sprintOne.ImpactChanged += _presenter.ChangeSprintOneImpact;
    _sprintOne.DatesChanged += _presenter.ChangeSprintOneDates;
    _sprintOne.PresetChosen += _presenter.ChooseSprintOnePreset;
    _sprintOne.UnfinishedToggled += _presenter.TickUnfinishedTasks;

    _coordinate = new RulePicker(
      "Who may coordinate",
      rule => _presenter.ChooseAgentRuleAsync(true, rule),
      (agent, included) => _presenter.TickRuleAgentAsync(true, agent, included));
    _propose = new RulePicker(
      "Who may propose",
      rule => _presenter.ChooseAgentRuleAsync(false, rule),
      (agent, included) => _presenter.TickRuleAgentAsync(false, agent, included));

    // Enabled at first; each Update then sets it from CanChange.
    _clear = BriefFields.Quiet("Clear", enabled: true, clicked: () => _presenter.ClearCoordinatorAsync(), key: "WelsabexAccent");
    _message = BriefFields.Message(string.Empty, true);

    _settings = new StackPanel
    {
      Spacing = 12,
      Children =
      {
        _switch,
        _stillOpen,
        _start,
        _sprintOne.Root,
        _coordinate.Root,
        _propose.Root,
        new StackPanel
        {
          Spacing = 4,
          Children =
          {
            BriefFields.Line("Coordinator", 13.5, "WelsabexInk", true),
            new StackPanel
            {
              Orientation = Orientation.Horizontal,
              Spacing = 10,
              Children =
              {
                BriefFields.Line("Clear lets another allowed agent take over coordinating.", 12.5, "WelsabexInkSoft"),
                _clear,
              },
            },
          },
        },
      },
    };

    Root = Chrome.ShellCard(
      new StackPanel
      {
        Spacing = 12,
        Children =
        {
          BriefFields.Line("Sprints", 15, "WelsabexInk", true),
          _status,
          _settings,
          _message,
        },
      },
      padding: 20);
  }

  internal Border Root { get; }

  internal void Update(SprintsSettingsPresentation? group)
  {
    // A null group collapses the whole card and leaves every control as it was.
    Root.Visibility = group is null ? Visibility.Collapsed : Visibility.Visible;
    if (group is null) return;
    _updating = true;
    try
    {
      // LoadError wins over loading: with IsLoading true and an error present, the status shows
      // the error, and the settings stay hidden until both clear.
      var ready = group.IsLoading == false && group.LoadError is null;
      _status.Text = group.LoadError ?? (group.IsLoading ? "Loading…" : string.Empty);
      _status.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
      _settings.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;

      _switch.IsOn = group.WorksInSprints;
      _switch.IsEnabled = group.CanSwitch;
      _stillOpen.Text = group.StillOpenLine ?? string.Empty;
      _stillOpen.Visibility = group.StillOpenLine is null ? Visibility.Collapsed : Visibility.Visible;
      _start.Visibility = group.OffersStart ? Visibility.Visible : Visibility.Collapsed;
      _start.Content = group.StartTitle;
      // A non-null Start is what ticks the box; the sprint fields receive it only when a start is
      // offered.
      _start.IsChecked = group.Start is not null;
      _start.IsEnabled = group.CanSwitch;
      _sprintOne.Update(group.OffersStart ? group.Start : null, group.OffersUnfinishedTasks, group.CanChangeStart);

      _coordinate.Update(group.Coordinate, group.Agents, group.UnlistedLine(group.Coordinate), group.CanChange);
      _propose.Update(group.Propose, group.Agents, group.UnlistedLine(group.Propose), group.CanChange);
      _clear.IsEnabled = group.CanChange;

      var message = group.Message ?? string.Empty;
      // The message is announced only when it changes to non-empty text, so the same message again
      // is silent and clearing it is never announced; the text is set before Announce so the new
      // words are read.
      if (_message.Text != message && message.Length > 0)
      {
        _message.Text = message;
        Chrome.Announce(_message);
      }
      _message.Text = message;
      _message.Foreground = Palette.Brush(group.MessageIsError ? "WelsabexCritical" : "WelsabexInkSoft");
      _message.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    finally
    {
      // The guard is reset even if a control setter throws, or later user edits would be dropped.
      _updating = false;
    }
  }

  /// <summary>One per-action rule: which agents may, and the all-or-none picker behind it.</summary>
  private sealed class RulePicker
  {
    private readonly ComboBox _choice;
    private readonly StackPanel _agents;
    private readonly TextBlock _unlisted;
    private readonly Action<AgentRule> _chosen;
    private readonly Action<Guid, bool> _ticked;
    /// <summary>
    /// Null until the first Update, so selection changes before then are ignored.
    /// </summary>
    private AgentRule? _rule;
    private bool _updating;

    internal RulePicker(string title, Action<AgentRule> chosen, Action<Guid, bool> ticked)
    {
      _chosen = chosen;
      _ticked = ticked;
      _choice = new ComboBox { MinWidth = 220, Header = title };
      AutomationProperties.SetName(_choice, title);
      _choice.Items.Add(new ComboBoxItem { Content = "The owners’ agents" });
      _choice.Items.Add(new ComboBoxItem { Content = "Only the agents chosen here" });
      _choice.SelectionChanged += (_, _) =>
      {
        if (_updating || _rule is null) return;
        // Choosing the kind already in effect sends nothing; switching to Listed starts with an
        // empty agent list.
        if (_choice.SelectedIndex == 0 && _rule is not AgentRule.OwnersAgents) _chosen(AgentRule.OwnersAgents.Instance);
        else if (_choice.SelectedIndex == 1 && _rule is not AgentRule.Listed) _chosen(new AgentRule.Listed([]));
      };
      _agents = new StackPanel { Spacing = 2, Margin = new Thickness(12, 0, 0, 0) };
      _unlisted = BriefFields.Line(string.Empty, 12.5, "WelsabexInkSoft");
      Root = new StackPanel { Spacing = 6, Children = { _choice, _agents, _unlisted } };
    }

    internal StackPanel Root { get; }

    internal void Update(AgentRule rule, IReadOnlyList<(Guid Id, string Title)> agents, string? unlisted, bool enabled)
    {
      _updating = true;
      try
      {
        _rule = rule;
        // An Unknown rule leaves the box disabled, with no selection and the placeholder text.
        _choice.IsEnabled = enabled && rule is not AgentRule.Unknown;
        _choice.SelectedIndex = rule switch
        {
          AgentRule.OwnersAgents => 0,
          AgentRule.Listed => 1,
          _ => -1,
        };
        _choice.PlaceholderText = rule is AgentRule.Unknown ? "Set on a newer version of Welsabex" : string.Empty;
        // The agent checkboxes are rebuilt on every Update and only exist while the rule is
        // Listed.
        _agents.Children.Clear();
        if (rule is AgentRule.Listed listed)
        {
          foreach (var (id, title) in agents)
          {
            var agent = id;
            var box = new CheckBox { Content = title, IsChecked = listed.AgentIds.Contains(agent), IsEnabled = enabled };
            // Each box sends its own agent id with its state after the click.
            box.Click += (_, _) => _ticked(agent, box.IsChecked == true);
            _agents.Children.Add(box);
          }
        }
        _unlisted.Text = unlisted ?? string.Empty;
        // The unlisted line collapses whenever the presentation gives no text for it.
        _unlisted.Visibility = unlisted is null ? Visibility.Collapsed : Visibility.Visible;
      }
      finally
      {
        _updating = false;
      }
    }
  }
}
