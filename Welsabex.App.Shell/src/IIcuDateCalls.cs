/*
 * Seam over ICU date calls: each open returns a handle and has a matching close, status passes by
 * reference, results are written into char buffers, and version reads fill byte arrays.
 */
namespace Welsabex.App.Shell {
    internal interface IIcuDateCalls {
        nint OpenGenerator(string locale, ref int status);
        int BestPattern(nint generator, string skeleton, char[] buffer, ref int status);
        void CloseGenerator(nint generator);
        nint OpenFormat(string locale, string zone, string pattern, ref int status);
        int Format(nint format, double date, char[] buffer, ref int status);
        void CloseFormat(nint format);
        void IcuVersion(byte[] version);
        void CldrVersion(byte[] version, ref int status);
    }
}
