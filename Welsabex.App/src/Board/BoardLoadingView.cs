/*
 * Shows a board placeholder that is either hidden, a waiting frame of three ghost columns with a
 * caption, or a failure message with an optional retry button. Update picks the form from the load
 * state and an optional host caption. When a wait starts or its context or caption changes, Update
 * starts a 150 ms dispatcher timer. Its ticks and Update call Decorate, which reveals the ghost
 * cards after 150 ms and switches the caption at two seconds, then stops the timer. Caption text
 * is passed to Chrome.Announce only when it actually changes.
 */
using Welsabex.App.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;

namespace Welsabex.App.Board;

// The board's neutral frame: three quiet columns shown while the columns are unknown, and one
// calm fact otherwise.
internal sealed class BoardLoadingView : IDisposable
{
    /// <summary>
    /// One inner card stack per ghost column; they start collapsed and Decorate shows or hides all
    /// of them together.
    /// </summary>
    private readonly List<StackPanel> _cards = [];
    private readonly StackPanel _columns;
    private readonly TextBlock _caption;
    private readonly TextBlock _body;
    private readonly Button _retry;
    /// <summary>
    /// Caption used before the two-second mark; Update sets it to the host caption or the default
    /// loading text.
    /// </summary>
    private string _loadingCaption = string.Empty;
    private DispatcherQueueTimer? _timer;
    private BoardLoadContext? _context;
    private string? _hostCaption;
    /// <summary>
    /// Stopwatch timestamp taken when a wait restarts; every elapsed-time check measures from it.
    /// </summary>
    private long _started;
    /// <summary>
    /// True only while the waiting form is showing; the restart check and the tick guard both read
    /// it.
    /// </summary>
    private bool _awaiting;
    private bool _disposed;

    internal BoardLoadingView()
    {
        _caption = new TextBlock { FontSize = 15, Foreground = Palette.Brush("WelsabexInkMeta"), TextWrapping = TextWrapping.Wrap };
        // A polite live setting lets screen readers announce caption changes without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(_caption, AutomationLiveSetting.Polite);
        _body = new TextBlock
        {
            FontSize = 14,
            Foreground = Palette.Brush("WelsabexInkSoft"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
        };
        _retry = new Button { Content = "Try again", HorizontalAlignment = HorizontalAlignment.Left };
        _retry.Click += (_, _) => RetryRequested?.Invoke();

        _columns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // Three columns, each a short header bar above two 88-pixel placeholder cards.
        for (var i = 0; i < 3; i++)
        {
            var cards = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed };
            for (var card = 0; card < 2; card++)
            {
                cards.Children.Add(new Border
                {
                    Height = 88d,
                    Background = Palette.Brush("WelsabexInset"),
                    BorderBrush = Palette.Brush("WelsabexInkFaint"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Opacity = 0.55,
                });
            }
            _cards.Add(cards);
            var column = new StackPanel { Width = 286, Spacing = 18 };
            column.Children.Add(new Border
            {
                Height = 13,
                Width = 92,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Palette.Brush("WelsabexInkFaint"),
                CornerRadius = new CornerRadius(4),
            });
            column.Children.Add(new Border { MinHeight = 444, Padding = new Thickness(12), Child = cards });
            _columns.Children.Add(column);
        }
        // The raw accessibility view and disabled hit testing keep the placeholder columns out of
        // the accessibility tree and pointer input.
        AutomationProperties.SetAccessibilityView(_columns, AccessibilityView.Raw);
        _columns.IsHitTestVisible = false;
        var ghost = new ScrollViewer { Content = _columns, HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, IsTabStop = false };

        var message = new StackPanel { Spacing = 8 };
        message.Children.Add(_caption);
        message.Children.Add(_body);
        message.Children.Add(_retry);

        // Row 0 holds the message and row 1 the ghost scroller, which takes the remaining height;
        // the root stays collapsed until Update shows it.
        var root = new Grid { RowSpacing = 22, Visibility = Visibility.Collapsed };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(ghost, 1);
        root.Children.Add(message);
        root.Children.Add(ghost);
        Root = root;
    }

    internal FrameworkElement Root { get; }

    internal event Action? RetryRequested;

    // Waiting draws the neutral frame; Unavailable draws the cause and, when recovery applies, the one
    // bounded action. Host-state repairing uses host-owned calm copy but keeps the same frame.
    internal void Update(BoardLoadState load, string? hostCaption = null)
    {
        if (_disposed) return;
        // A host caption forces the waiting form even for an Unavailable state, and failure then
        // stays null, so the host copy replaces the diagnostic text.
        var waiting = hostCaption is not null || load is BoardLoadState.Awaiting;
        var failure = hostCaption is null ? (load as BoardLoadState.Unavailable)?.Failure : null;
        var context = load switch { BoardLoadState.Awaiting a => a.Context, BoardLoadState.Unavailable u => u.Context, _ => null };
        // With neither waiting nor a failure, the frame hides and its state resets, so the next
        // wait starts its clock afresh.
        if (!waiting && failure is null)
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

        // A repeated Update with the same context and caption keeps the running clock; leaving
        // another form or changing either value restarts it.
        var restart = !_awaiting || _context != context || _hostCaption != hostCaption;
        _context = context;
        _hostCaption = hostCaption;
        _awaiting = waiting;
        Root.Visibility = Visibility.Visible;
        _columns.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        // The ghost columns are up only while waiting; once the cause is known they go away, so it is
        // not announced or focusable on top of the diagnostic copy.
        _body.Visibility = failure is null ? Visibility.Collapsed : Visibility.Visible;
        _body.Text = failure?.Body ?? string.Empty;
        _retry.Visibility = failure?.OffersRetry == true ? Visibility.Visible : Visibility.Collapsed;
        if (!waiting)
        {
            StopTimer();
            SetCaption(BoardLoadWords.CaptionFor(failure));
            return;
        }

        _loadingCaption = hostCaption ?? "Loading tasks…";
        // A restart hides the cards again and creates a new timer, so a fresh wait begins with no
        // cards showing.
        if (restart)
        {
            StopTimer();
            _started = Stopwatch.GetTimestamp();
            foreach (var cards in _cards) cards.Visibility = Visibility.Collapsed;
            var timer = Root.DispatcherQueue.CreateTimer();
            _timer = timer;
            timer.Interval = TimeSpan.FromMilliseconds(150);
            timer.Tick += (_, _) =>
            {
                // Ticks are ignored if they come from a replaced timer, arrive after disposal or
                // after waiting ends, or belong to a different context.
                if (_disposed || !_awaiting || _timer != timer || _context != context) return;
                Decorate(Stopwatch.GetElapsedTime(_started));
            };
            timer.Start();
        }
        // Decorate also runs at once, so the caption is correct on this call without waiting for
        // the first tick.
        Decorate(Stopwatch.GetElapsedTime(_started));
    }

    private void Decorate(TimeSpan elapsed)
    {
        foreach (var cards in _cards)
        {
            // Example: at 100 ms the cards stay collapsed; from 150 ms, which the first tick
            // reaches, they show.
            cards.Visibility = elapsed >= TimeSpan.FromMilliseconds(150) ? Visibility.Visible : Visibility.Collapsed;
        }
        SetCaption(elapsed >= TimeSpan.FromSeconds(2) ? "Still loading tasks…" : _loadingCaption);
        // After two seconds nothing else changes, so the timer stops instead of ticking on.
        if (elapsed >= TimeSpan.FromSeconds(2)) StopTimer();
    }

    private void SetCaption(string text)
    {
        // Skipping unchanged text keeps repeated ticks from announcing the same caption again.
        if (_caption.Text == text) return;
        _caption.Text = text;
        Chrome.Announce(_caption);
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }

    public void Dispose()
    {
        // Setting the flag makes later Update calls and any pending ticks return early.
        _disposed = true;
        _awaiting = false;
        StopTimer();
    }
}
