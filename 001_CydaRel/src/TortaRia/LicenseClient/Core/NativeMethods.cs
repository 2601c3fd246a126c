/*
 * P/Invoke wrappers for three jobs: DPAPI encryption of the state file, system-ANSI encoding for
 * the machine hash, and placeholder hints on Windows Forms text boxes. Crypt copies managed bytes
 * into unmanaged blobs, calls crypt32 and copies the result back. Native memory is freed on both
 * the success and the failure path.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TortaRia.LicenseClient.Core;

internal static class NativeMethods
{
    /// <summary>
    /// Tells DPAPI never to show UI, so a call that would need a prompt fails instead.
    /// </summary>
    private const uint CryptProtectUiForbidden = 0x1;
    /// <summary>
    /// CP_ACP, the system's active ANSI code page. The bytes for non-ASCII names therefore depend
    /// on the system locale.
    /// </summary>
    private const uint CodePageAnsi = 0;
    private const int EmSetCueBanner = 0x1501;

    /// <summary>
    /// Mirrors the Win32 DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public IntPtr Data;

        public static Blob From(byte[] bytes)
        {
            // At least one byte is allocated, so empty input still gets a valid pointer.
            var blob = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
            Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
            return blob;
        }

        /// <summary>
        /// Zeroing the pointer makes a second Free on the same copy harmless.
        /// </summary>
        public void Free()
        {
            if (Data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Data);
                Data = IntPtr.Zero;
            }
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob dataIn, string? description, ref Blob entropy,
        IntPtr reserved, IntPtr prompt, uint flags, ref Blob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr description, ref Blob entropy,
        IntPtr reserved, IntPtr prompt, uint flags, ref Blob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int WideCharToMultiByte(
        uint codePage,
        uint flags,
        [MarshalAs(UnmanagedType.LPWStr)] string text,
        int textLength,
        byte[]? buffer,
        int bufferSize,
        IntPtr defaultChar,
        IntPtr usedDefaultChar);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    public static byte[] Protect(byte[] data, byte[] entropy) => Crypt(data, entropy, true);

    public static byte[] Unprotect(byte[] data, byte[] entropy) => Crypt(data, entropy, false);

    /// <summary>
    /// Two passes: a first call with a null buffer returns the needed size, and a second call fills
    /// the buffer. The explicit length keeps any terminating null out of the output. Empty text
    /// returns early.
    /// </summary>
    public static byte[] AnsiBytes(string text)
    {
        if (text.Length == 0)
            return [];
        var size = WideCharToMultiByte(CodePageAnsi, 0, text, text.Length, null, 0, IntPtr.Zero, IntPtr.Zero);
        if (size <= 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var output = new byte[size];
        WideCharToMultiByte(CodePageAnsi, 0, text, text.Length, output, size, IntPtr.Zero, IntPtr.Zero);
        return output;
    }

    /// <summary>
    /// The output blob is allocated by DPAPI and released with LocalFree. The input and entropy
    /// blobs come from AllocHGlobal and go back through Free.
    /// </summary>
    private static byte[] Crypt(byte[] data, byte[] entropy, bool protect)
    {
        var input = Blob.From(data);
        var entropyBlob = Blob.From(entropy);
        var output = new Blob();
        try
        {
            var ok = protect
                ? CryptProtectData(ref input, null, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref output);
            // The failure surfaces as a CryptographicException, which LicenseStateStore.Load
            // catches.
            if (!ok)
                throw new CryptographicException(Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            input.Free();
            entropyBlob.Free();
            if (output.Data != IntPtr.Zero)
                LocalFree(output.Data);
        }
    }

    /// <summary>
    /// wParam 1 keeps the hint visible while the box has focus. A box without a handle yet gets the
    /// hint through HandleCreated, which also reapplies it if the handle is recreated.
    /// </summary>
    public static void SetCueBanner(TextBox box, string hint)
    {
        if (box.IsHandleCreated)
            SendMessageW(box.Handle, EmSetCueBanner, (IntPtr)1, hint);
        else
            box.HandleCreated += (_, _) => SendMessageW(box.Handle, EmSetCueBanner, (IntPtr)1, hint);
    }
}
