/*
 * Wraps the Windows data-protection calls. Run copies the managed bytes into unmanaged memory and
 * calls the API with the no-UI flag and no extra entropy. It then copies the result into a new
 * managed array and frees both buffers. Any API failure throws CryptographicException carrying the
 * Win32 error code.
 */
using System.Runtime.InteropServices;

namespace EvreRia;

/// <summary>
/// DPAPI for one-line secrets. Protect/Unprotect on a byte array of any size;
/// the scope stays the current user because the local-machine flag is never set.
/// </summary>
internal static class Dpapi
{
    /// <summary>
    /// The field order, length then pointer, matches the native DATA_BLOB layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// Makes the API fail instead of showing a prompt.
    /// </summary>
    private const int UiForbidden = 0x1;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn, string? description, IntPtr entropy, IntPtr reserved,
        IntPtr prompt, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn, IntPtr description, IntPtr entropy, IntPtr reserved,
        IntPtr prompt, int flags, ref DataBlob dataOut);

    /// <summary>
    /// The API allocates the output buffer itself, and this call releases it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);

    public static byte[] Protect(byte[] data) => Run(data, protect: true);
    public static byte[] Unprotect(byte[] data) => Run(data, protect: false);

    private static byte[] Run(byte[] data, bool protect)
    {
        // An empty array still gets a 1-byte allocation so the pointer is valid, while cbData
        // stays 0.
        var input = new DataBlob { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        // The default value leaves pbData zero, so the finally block skips LocalFree when the call
        // never filled the output.
        DataBlob output = default;
        try
        {
            Marshal.Copy(data, 0, input.pbData, data.Length);
            bool ok = protect
                ? CryptProtectData(ref input, "BRATEVIA launcher", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
            // The error code is meaningful because SetLastError is set on the imports and it is
            // read straight after the call.
            if (!ok) throw new System.Security.Cryptography.CryptographicException(
                "DPAPI failed (" + Marshal.GetLastWin32Error() + ")");
            var result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.pbData);
            // The input is freed with FreeHGlobal to match AllocHGlobal, and the output with
            // LocalFree to match the API's allocation.
            if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
        }
    }
}
