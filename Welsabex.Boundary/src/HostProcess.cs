using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions.Generated;

namespace Welsabex.Boundary;

/// <summary>
/// One running host executable, spoken to one JSON line per exchange over stdin and stdout. Its
/// stderr is kept as a bounded tail for diagnostics (see <see cref="HostLog"/>).
/// </summary>
public sealed class HostProcess : IAsyncDisposable
{
    private const int TailLines = 8;
    private const int TailLinesPerSecond = 8;
    private const int TailLineLength = 512;

    private readonly Process _process;
    private readonly object _gate = new();
    private readonly Task _stdoutPump;
    private readonly Task _stderrPump;
    private readonly List<string> _head = [];
    private readonly Queue<string> _last = new();
    private TaskCompletionSource<string>? _pending;
    private bool _stdoutClosed;
    /// <summary>Set when a reply did not come in time: any later line may be that late reply.</summary>
    private bool _outOfStep;
    private long _linesSeen;
    private DateTime _rateWindowStart;
    private int _rateWindowCount;

    private HostProcess(Process process)
    {
        _process = process;
        _stdoutPump = Task.Run(PumpStdoutAsync);
        _stderrPump = Task.Run(PumpStderrAsync);
    }

    public int Id => _process.Id;

    public bool HasExited => _process.HasExited;

    /// <summary>The first eight stderr lines, then the last eight admitted (at most eight a second), each cut to 512 characters.</summary>
    public string StderrTail
    {
        get
        {
            lock (_gate)
            {
                List<string> lines = [.. _head];
                if (_linesSeen > _head.Count + _last.Count)
                {
                    lines.Add("…");
                }

                lines.AddRange(_last);
                return string.Join('\n', lines);
            }
        }
    }

    /// <summary>Every stderr line the host wrote, kept or not.</summary>
    public long StderrLinesSeen => Interlocked.Read(ref _linesSeen);

    /// <summary>
    /// Starts <paramref name="executablePath"/> with <paramref name="arguments"/>; a <c>.dll</c> is run
    /// through <c>dotnet</c>.
    /// </summary>
    public static HostProcess Start(string executablePath, IReadOnlyList<string> arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(arguments);
        bool viaDotnet = executablePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        ProcessStartInfo start = new(viaDotnet ? "dotnet" : executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (viaDotnet)
        {
            start.ArgumentList.Add(executablePath);
        }

        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        Process process = Process.Start(start)
            ?? throw new IOException("\"" + executablePath + "\" did not start.");
        return new HostProcess(process);
    }

    /// <summary>
    /// Writes <paramref name="line"/> and reads the one line that answers it.
    /// </summary>
    /// <exception cref="ArgumentException">An earlier exchange is still waiting for its reply.</exception>
    /// <exception cref="WelsabexHostException">The host exited, closed its output, or did not answer in time.</exception>
    public async Task<string> ExchangeAsync(string line, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(line);
        TaskCompletionSource<string> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_pending is not null)
            {
                throw new ArgumentException("An earlier exchange with the host is still waiting for its reply.", nameof(line));
            }

            if (_stdoutClosed)
            {
                throw Unavailable("The host has closed its output" + ExitNote() + ".");
            }

            if (_outOfStep)
            {
                throw Unavailable("The host is out of step: an earlier reply did not come in time.");
            }

            _pending = reply;
        }

        try
        {
            await _process.StandardInput.WriteAsync((line + "\n").AsMemory(), cancellationToken).ConfigureAwait(false);
            await _process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            lock (_gate)
            {
                _pending = null;
            }

            throw Unavailable("The request could not be written to the host" + ExitNote() + ": " + exception.Message, exception);
        }

        try
        {
            // A reply that comes after a cancellation still belongs to this request; until it
            // arrives, the exchange stays pending.
            return await reply.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException exception)
        {
            lock (_gate)
            {
                // The late reply, if it ever comes, answers nothing and is dropped.
                _pending = _pending == reply ? null : _pending;
                _outOfStep = true;
            }

            throw Unavailable($"The host did not answer within {timeout.TotalSeconds:0.###} s.", exception);
        }
    }

    /// <summary>Closes the host's stdin (its signal to finish) and waits for it to exit.</summary>
    public async Task CloseStdinAndWaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        _process.StandardInput.Close();
        try
        {
            await _process.WaitForExitAsync(cancellationToken).WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Still running; DisposeAsync ends it.
        }
    }

    public async Task KillAsync(CancellationToken cancellationToken)
    {
        if (_process.HasExited)
        {
            return;
        }

        _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await KillAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }

        await Task.WhenAll(_stdoutPump, _stderrPump).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        _process.Dispose();
    }

    private async Task PumpStdoutAsync()
    {
        try
        {
            while (await _process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                TaskCompletionSource<string>? pending;
                lock (_gate)
                {
                    // A line no request waits for has nothing to answer and is dropped.
                    (pending, _pending) = (_pending, null);
                }

                pending?.TrySetResult(line);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }

        TaskCompletionSource<string>? orphan;
        lock (_gate)
        {
            _stdoutClosed = true;
            (orphan, _pending) = (_pending, null);
        }

        orphan?.TrySetException(Unavailable("The host closed its output before answering" + ExitNote() + "."));
    }

    private async Task PumpStderrAsync()
    {
        try
        {
            while (await _process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                Keep(line);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
    }

    private void Keep(string line)
    {
        // A host that logs a request must not leave its token in the diagnostics.
        string kept = AccessTokenRegex.Instance.Replace(line, "\"accessToken\":\"<redacted>\"");
        kept = kept.Length > TailLineLength ? kept[..TailLineLength] : kept;
        DateTime now = DateTime.UtcNow;
        lock (_gate)
        {
            _linesSeen++;
            if (_head.Count < TailLines)
            {
                _head.Add(kept);
                return;
            }

            if (now - _rateWindowStart >= TimeSpan.FromSeconds(1))
            {
                (_rateWindowStart, _rateWindowCount) = (now, 0);
            }

            if (++_rateWindowCount > TailLinesPerSecond)
            {
                return;
            }

            _last.Enqueue(kept);
            if (_last.Count > TailLines)
            {
                _last.Dequeue();
            }
        }
    }

    private string ExitNote()
    {
        try
        {
            return _process.HasExited ? $" (exit code {_process.ExitCode})" : string.Empty;
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }

    private static WelsabexHostException Unavailable(string detail, Exception? inner = null)
    {
        BoundaryError error = BoundaryError.HostUnavailable("Welsabex stopped responding.", detail);
        return inner is null ? new WelsabexHostException(error) : new WelsabexHostException(error, inner);
    }
}
