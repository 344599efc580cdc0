/*
 * Shows a board skeleton while tasks load, and a failure message with an optional retry when they
 * cannot. Update maps each load state and optional host caption to one of three outcomes: hidden,
 * waiting or failed. While waiting, a dispatcher timer ticking every 150 ms drives Decorate, which
 * reveals the skeleton cards after 150 ms and switches to a still-loading caption at 2 s, when it
 * stops the timer. The wait restarts only when waiting begins or the context or host caption
 * changes.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Welsabex.App.Shell;
using System.Diagnostics;

namespace Welsabex.App.Board;

/// <summary>Host-side loading with a short grace and announced final failure.</summary>
internal sealed class BoardLoadingView : IDisposable
{
    private readonly TextBlock _caption = new()
    {
        FontSize = 15,
        Foreground = Palette.Brush("WelsabexInkMeta"),
        TextWrapping = TextWrapping.Wrap,
    };

    private readonly TextBlock _body = new()
    {
        FontSize = 14,
        Foreground = Palette.Brush("WelsabexInkSoft"),
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 560,
        HorizontalAlignment = HorizontalAlignment.Left,
        Visibility = Visibility.Collapsed,
    };

    private readonly Button _retry = new()
    {
        Content = "Try again",
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    private readonly StackPanel _columns = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 16,
    };

    /// <summary>
    /// One StackPanel per skeleton column, each holding two placeholder cards; Decorate shows or
    /// hides all of them together.
    /// </summary>
    private readonly List<StackPanel> _cards = [];
    private DispatcherQueueTimer? _timer;
    private BoardLoadContext? _context;
    private string? _hostCaption;
    private string _loadingCaption = string.Empty;
    /// <summary>
    /// Stopwatch timestamp of when the current wait began; Updates that do not restart the wait
    /// keep measuring from it.
    /// </summary>
    private long _started;
    private bool _awaiting;
    private bool _disposed;

    internal BoardLoadingView()
    {
        // A polite live region, so caption changes are read without interrupting the user.
        AutomationProperties.SetLiveSetting(_caption, AutomationLiveSetting.Polite);
        _retry.Click += (_, _) => RetryRequested?.Invoke();
        for (var column = 0; column < 3; column++)
        {
            var stack = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed };
            for (var row = 0; row < 2; row++)
            {
                stack.Children.Add(new Border
                {
                    Height = 88,
                    Background = Palette.Brush("WelsabexInset"),
                    BorderBrush = Palette.Brush("WelsabexInkFaint"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Opacity = 0.55,
                });
            }

            _cards.Add(stack);
            var frame = new StackPanel { Width = 286, Spacing = 18 };
            frame.Children.Add(new Border
            {
                Height = 13,
                Width = 92,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Palette.Brush("WelsabexInkFaint"),
                CornerRadius = new CornerRadius(4),
            });
            frame.Children.Add(new Border
            {
                MinHeight = 444,
                Padding = new Thickness(12),
                Child = stack,
            });
            _columns.Children.Add(frame);
        }

        // The skeleton is decoration: the Raw view keeps it out of the control and content
        // automation views, and it takes no pointer input.
        AutomationProperties.SetAccessibilityView(_columns, AccessibilityView.Raw);
        _columns.IsHitTestVisible = false;
        var scroll = new ScrollViewer
        {
            Content = _columns,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsTabStop = false,
        };
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(_caption);
        content.Children.Add(_body);
        content.Children.Add(_retry);
        Root = new Grid { RowSpacing = 22, Visibility = Visibility.Collapsed };
        Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(scroll, 1);
        Root.Children.Add(content);
        Root.Children.Add(scroll);
    }

    internal Grid Root { get; }
    internal event Action? RetryRequested;

    internal void Update(BoardLoadState load, string? hostCaption = null)
    {
        if (_disposed) return;
        // A host caption counts as waiting whatever the load state and suppresses any failure, so
        // waiting and failure never both apply.
        var awaiting = hostCaption is not null || load is BoardLoadState.Awaiting;
        var failure = hostCaption is null ? (load as BoardLoadState.Unavailable)?.Failure : null;
        var context = load switch
        {
            BoardLoadState.Awaiting pending => pending.Context,
            BoardLoadState.Unavailable unavailable => unavailable.Context,
            _ => null,
        };
        // Neither waiting nor failed: reset all state so a later wait starts fresh, and hide the
        // view.
        if (!awaiting && failure is null)
        {
            StopTimer();
            _awaiting = false;
            _context = null;
            _hostCaption = null;
            Root.Visibility = Visibility.Collapsed;
            _caption.Text = string.Empty;
            _body.Text = string.Empty;
            return;
        }

        // Example: two Awaiting updates with the same context and no host caption leave started
        // false, so the timer and start time carry on; a new context, a changed host caption, or a
        // wait after a failure restarts them.
        var started = !_awaiting || _context != context || _hostCaption != hostCaption;
        _context = context;
        _hostCaption = hostCaption;
        _awaiting = awaiting;
        Root.Visibility = Visibility.Visible;
        _columns.Visibility = awaiting ? Visibility.Visible : Visibility.Collapsed;
        _body.Visibility = failure is null ? Visibility.Collapsed : Visibility.Visible;
        _body.Text = failure?.Body ?? string.Empty;
        _retry.Visibility = failure?.OffersRetry == true ? Visibility.Visible : Visibility.Collapsed;

        // Failure: no timer and no skeleton; retry shows only when the failure offers it.
        if (!awaiting)
        {
            StopTimer();
            SetCaption("Couldn't load tasks");
            return;
        }

        _loadingCaption = hostCaption ?? "Loading tasks…";
        if (started)
        {
            StopTimer();
            _started = Stopwatch.GetTimestamp();
            // Hiding the cards here gives each fresh wait its own 150 ms grace before the skeleton
            // appears.
            foreach (var card in _cards) card.Visibility = Visibility.Collapsed;
            var timer = Root.DispatcherQueue.CreateTimer();
            _timer = timer;
            timer.Interval = TimeSpan.FromMilliseconds(150);
            timer.Tick += (_, _) =>
            {
                // Drops ticks once this timer is no longer the current one, the wait has ended,
                // the context has moved on, or the view is disposed.
                if (_disposed || !_awaiting || _timer != timer || _context != context) return;
                Decorate(Stopwatch.GetElapsedTime(_started));
            };
            timer.Start();
        }

        // Applies the elapsed time at once, so the caption is set on this call rather than on the
        // first tick.
        Decorate(Stopwatch.GetElapsedTime(_started));
    }

    private void Decorate(TimeSpan elapsed)
    {
        foreach (var card in _cards)
            card.Visibility = elapsed >= TimeSpan.FromMilliseconds(150)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Example: at 0.1 s cards stay hidden with the loading caption; at 0.3 s cards appear;
        // from 2 s the caption reads still loading and the timer stops, leaving that state in
        // place.
        SetCaption(elapsed >= TimeSpan.FromSeconds(2)
            ? "Still loading tasks…"
            : _loadingCaption);
        if (elapsed >= TimeSpan.FromSeconds(2)) StopTimer();
    }

    private void SetCaption(string text)
    {
        // Skipping unchanged text keeps Decorate, called every 150 ms, from re-announcing the same
        // caption.
        if (_caption.Text == text) return;
        _caption.Text = text;
        Chrome.Announce(_caption);
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>
    /// Later Update calls and pending ticks check these flags and do nothing.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _awaiting = false;
        StopTimer();
    }
}
