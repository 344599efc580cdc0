using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Welsabex.App.Shell;

/// The ICU seam for dates: CLDR's best pattern for a skeleton, and a date written
/// with that pattern. The calls into ICU go through an [IIcuDateCalls]; patterns are
/// cached per locale and skeleton.
internal sealed class IcuDates
{
    internal const int BufferOverflow = 15; // U_BUFFER_OVERFLOW_ERROR
    internal const int MaxLength = 4096;

    /// What went wrong with ICU — a dedicated type, so the catch below names only it.
    private sealed class IcuFailure : Exception
    {
        public IcuFailure(string message) : base(message) { }
    }

    private readonly ConcurrentDictionary<(string Locale, string Skeleton), string> _patterns = new();
    private int _missing;
    private IIcuDateCalls? _calls;

    public IcuDates(IIcuDateCalls calls) { _calls = calls; }

    /// The binding to the ICU shipped on Windows.
    public static IcuDates Windows { get; } = new(new WindowsIcuDateCalls());

    /// Whether the library or one of its entry points was found absent; once set,
    /// every later call answers null without trying again.
    public bool IsMissing => Volatile.Read(ref _missing) == 1;

    public string? TryPattern(string locale, string skeleton) =>
        Attempt(() => Pattern(locale, skeleton));

    /// Null whenever ICU could not say it — the library missing, or a call failing.
    public string? TryWrite(string locale, string skeleton, DateTime wall) =>
        Attempt(() => Write(Pattern(locale, skeleton), locale, wall));

    /// ICU's own version and CLDR's version for its data, or null when either
    /// cannot be said.
    public (string Icu, string Cldr)? Versions =>
        Attempt<(string Icu, string Cldr)?>(() =>
        {
            var icu = new byte[4];
            _calls!.IcuVersion(icu);
            var cldr = new byte[4];
            int status = 0;
            _calls.CldrVersion(cldr, ref status);
            Check(status, "ulocdata_getCLDRVersion");
            // The first two bytes give major.minor, so {74, 2, 0, 0} becomes "74.2".
            return ($"{icu[0]}.{icu[1]}", $"{cldr[0]}.{cldr[1]}");
        });

    private T? Attempt<T>(Func<T> call)
    {
        if (IsMissing) { return default; }
        try
        {
            return call();
        }
        catch (Exception failure) when (failure is DllNotFoundException or EntryPointNotFoundException)
        {
            // Other threads see this through IsMissing and stop calling native code.
            Volatile.Write(ref _missing, 1);
            return default;
        }
        catch (IcuFailure) { return default; }
    }

    /// <summary>
    /// The cache is checked first because GetOrAdd with a value argument would run BestPattern on
    /// every call. Racing threads may both compute, and the first value stored wins.
    /// </summary>
    private string Pattern(string locale, string skeleton) =>
        _patterns.TryGetValue((locale, skeleton), out var cached)
            ? cached
            : _patterns.GetOrAdd((locale, skeleton), BestPattern(locale, skeleton));

    private string BestPattern(string locale, string skeleton)
    {
        int status = 0;
        var generator = _calls!.OpenGenerator(locale, ref status);
        Check(status, "udatpg_open");
        try
        {
            return Filled(
                (char[] buffer, ref int filled) => _calls.BestPattern(generator, skeleton, buffer, ref filled),
                128, "udatpg_getBestPattern");
        }
        finally
        {
            // The generator is closed even when Filled throws.
            _calls.CloseGenerator(generator);
        }
    }

    private string Write(string pattern, string locale, DateTime wall)
    {
        int status = 0;
        // The wall time is written in UTC.
        var format = _calls!.OpenFormat(locale, "UTC", pattern, ref status);
        Check(status, "udat_open");
        try
        {
            // SpecifyKind relabels the value without shifting it, so the wall clock is written
            // unchanged under the UTC zone. For example, 00:00:01 on the epoch day gives 1000 ms.
            var milliseconds = (DateTime.SpecifyKind(wall, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalMilliseconds;
            return Filled(
                (char[] buffer, ref int filled) => _calls.Format(format, milliseconds, buffer, ref filled),
                256, "udat_format");
        }
        finally
        {
            _calls.CloseFormat(format);
        }
    }

    /// The one grow-on-overflow ICU4C expects: a first buffer of a held size, and a
    /// retry at the exact length the overflow returned.
    private delegate int Fill(char[] buffer, ref int status);

    private static string Filled(Fill fill, int capacity, string call)
    {
        var buffer = new char[capacity];
        int status = 0;
        var written = fill(buffer, ref status);
        // One retry only. For example, a 128-char buffer with ICU reporting 300 retries at 300. A
        // length over MaxLength keeps the overflow status, and Check then throws.
        if (status == BufferOverflow && written > buffer.Length && written <= MaxLength)
        {
            buffer = new char[written];
            status = 0;
            written = fill(buffer, ref status);
        }
        Check(status, call);
        // This guards new string against a length ICU reported outside the buffer.
        if (written < 0 || written > buffer.Length)
        {
            throw new IcuFailure($"ICU {call} reported length {written} for a buffer of {buffer.Length}.");
        }
        return new string(buffer, 0, written);
    }

    private static void Check(int status, string call)
    {
        // ICU marks warnings as negative and success as zero, so only positive statuses fail.
        if (status > 0) { throw new IcuFailure($"ICU {call} failed with status {status}."); }
    }
}
