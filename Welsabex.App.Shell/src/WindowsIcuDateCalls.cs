/*
 * Wraps the ICU date pattern generator and date formatter functions in Windows' icu.dll behind
 * IIcuDateCalls. A caller opens a generator for a locale, asks it for the best pattern for a
 * skeleton, then opens a formatter with that pattern and a time zone and formats dates into its
 * own buffers. Every call threads an ICU status integer by reference so failures reach the caller.
 * Handles are bare nint values that the caller must close with the matching close method.
 */
using System.Runtime.InteropServices;

namespace Welsabex.App.Shell;

/// The device's own bundled ICU, the same library the runtime formats with.
/// <c>icu.dll</c> is present on Windows 10 version 1903 and later.
sealed class WindowsIcuDateCalls : IIcuDateCalls
{
    /// <summary>
    /// The library is loaded by name on first call, so a missing DLL surfaces then as a
    /// DllNotFoundException, not at construction.
    /// </summary>
    const string Library = "icu.dll";

    /// <c>UDAT_PATTERN</c>: use the pattern given rather than a named one.
    const int PatternStyle = -2;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern nint udatpg_open(
        [MarshalAs(UnmanagedType.LPStr)] string locale, ref int status);

    /// <summary>
    /// CharSet.Unicode and LPWStr pass UTF-16 text, which is ICU's UChar encoding, while locale IDs
    /// stay narrow strings.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern int udatpg_getBestPattern(
        nint generator,
        [MarshalAs(UnmanagedType.LPWStr)] string skeleton,
        int skeletonLength,
        [Out] char[] bestPattern,
        int capacity,
        ref int status);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern void udatpg_close(nint generator);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern nint udat_open(
        int timeStyle,
        int dateStyle,
        [MarshalAs(UnmanagedType.LPStr)] string locale,
        [MarshalAs(UnmanagedType.LPWStr)] string? zone,
        int zoneLength,
        [MarshalAs(UnmanagedType.LPWStr)] string pattern,
        int patternLength,
        ref int status);

    /// <summary>
    /// The date is ICU's UDate, milliseconds since the Unix epoch as a double; passing zero for
    /// position requests no field position.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern int udat_format(
        nint format,
        double date,
        [Out] char[] result,
        int resultLength,
        nint position,
        ref int status);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern void udat_close(nint format);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern void u_getVersion([Out] byte[] version);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    static extern void ulocdata_getCLDRVersion([Out] byte[] version, ref int status);

    public nint OpenGenerator(string locale, ref int status)
        => udatpg_open(locale, ref status);

    /// <summary>
    /// Lengths are passed explicitly, so no terminator is needed; the returned pattern length can
    /// exceed the buffer, which the caller must check.
    /// </summary>
    public int BestPattern(nint generator, string skeleton, char[] buffer, ref int status)
        => udatpg_getBestPattern(generator, skeleton, skeleton.Length, buffer, buffer.Length, ref status);

    public void CloseGenerator(nint generator)
        => udatpg_close(generator);

    /// <summary>
    /// Passing the pattern style for both time and date makes ICU format with the given pattern.
    /// </summary>
    public nint OpenFormat(string locale, string zone, string pattern, ref int status)
        => udat_open(PatternStyle, PatternStyle, locale, zone, zone.Length, pattern, pattern.Length, ref status);

    public int Format(nint format, double date, char[] buffer, ref int status)
        => udat_format(format, date, buffer, buffer.Length, 0, ref status);

    public void CloseFormat(nint format)
        => udat_close(format);

    /// <summary>
    /// ICU writes four version bytes, so the array must hold at least four.
    /// </summary>
    public void IcuVersion(byte[] version)
        => u_getVersion(version);

    public void CldrVersion(byte[] version, ref int status)
        => ulocdata_getCLDRVersion(version, ref status);
}
