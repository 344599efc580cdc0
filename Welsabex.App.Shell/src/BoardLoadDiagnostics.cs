using System.Diagnostics;

namespace Welsabex.App.Shell;

/// <summary>
/// Times the steps of bringing a board up (the catalog session's start and operations among them) and
/// writes each step's duration to the trace, where a diagnostics listener reads it.
/// </summary>
public static partial class BoardLoadDiagnostics
{
    /// <summary>Starts timing <paramref name="step"/>; disposing the result ends it.</summary>
    public static IDisposable Measure(string step) => new Step(step, Stopwatch.GetTimestamp());

    private sealed class Step(string name, long started) : IDisposable
    {
        public void Dispose() =>
            Trace.WriteLine($"{name}: {Stopwatch.GetElapsedTime(started).TotalMilliseconds:0.#} ms", "board-load");
    }
}
