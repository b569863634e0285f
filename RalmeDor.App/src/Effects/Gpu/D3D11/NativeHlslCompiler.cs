/*
 * Compiles HLSL to bytecode through the native d3dcompiler_47 library, either from a file path or
 * from an in-memory string. Both entry points pass the HRESULT and the two returned blob pointers
 * to CompleteCompile, which turns the diagnostic blob into text and then either throws with that
 * text or copies the code blob into a managed array. Both blobs are released on the success path
 * and on the failure path. Both compile paths use the same strictness and optimization flags.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RalmeDor.App.Effects.Gpu.D3D11;

internal static class NativeHlslCompiler
{
    private const uint D3DCompileEnableStrictness = 2048;
    private const uint D3DCompileOptimizationLevel3 = 32768;
    private const uint DefaultCompileFlags = D3DCompileEnableStrictness | D3DCompileOptimizationLevel3;

    /// <summary>
    /// The value 1 is the D3D_COMPILE_STANDARD_FILE_INCLUDE sentinel, which makes #include resolve
    /// relative to the source file.
    /// </summary>
    private static readonly IntPtr D3DCompileStandardFileInclude = new(1);

    /// <summary>
    /// The file name is marshalled as a wide string, but the entry point and target are marshalled
    /// as ANSI strings. ExactSpelling stops the runtime from looking for A or W suffixed exports.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true)]
    private static extern int D3DCompileFromFile(
        [MarshalAs(UnmanagedType.LPWStr)] string pFileName,
        IntPtr pDefines,
        IntPtr pInclude,
        [MarshalAs(UnmanagedType.LPStr)] string pEntrypoint,
        [MarshalAs(UnmanagedType.LPStr)] string pTarget,
        uint flags1,
        uint flags2,
        out IntPtr ppCode,
        out IntPtr ppErrorMsgs);

    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi, ExactSpelling = true, PreserveSig = true)]
    private static extern int D3DCompile(
        IntPtr pSrcData,
        nuint srcDataSize,
        [MarshalAs(UnmanagedType.LPStr)] string pSourceName,
        IntPtr pDefines,
        IntPtr pInclude,
        [MarshalAs(UnmanagedType.LPStr)] string pEntrypoint,
        [MarshalAs(UnmanagedType.LPStr)] string pTarget,
        uint flags1,
        uint flags2,
        out IntPtr ppCode,
        out IntPtr ppErrorMsgs);

    public static byte[] CompileFileToBytes(string sourcePath, string entryPoint, string target)
    {
        // Blank or whitespace-only arguments are rejected with ArgumentNullException, not only
        // null ones.
        if (string.IsNullOrWhiteSpace(sourcePath)) throw new ArgumentNullException(nameof(sourcePath));
        if (string.IsNullOrWhiteSpace(entryPoint)) throw new ArgumentNullException(nameof(entryPoint));
        if (string.IsNullOrWhiteSpace(target)) throw new ArgumentNullException(nameof(target));

        // The standard include handler is passed so that #include lines in the file can be
        // resolved.
        var hr = D3DCompileFromFile(sourcePath, IntPtr.Zero, D3DCompileStandardFileInclude, entryPoint, target, DefaultCompileFlags, 0, out var codeBlob, out var errorBlob);
        return CompleteCompile(hr, codeBlob, errorBlob, sourcePath);
    }

    public static byte[] CompileSourceToBytes(string source, string sourceName, string entryPoint, string profile)
    {
        if (string.IsNullOrWhiteSpace(source)) throw new ArgumentNullException(nameof(source));
        if (string.IsNullOrWhiteSpace(entryPoint)) throw new ArgumentNullException(nameof(entryPoint));
        if (string.IsNullOrWhiteSpace(profile)) throw new ArgumentNullException(nameof(profile));

        // The source is sent as UTF-8 bytes with an explicit length, so no NUL terminator is
        // appended.
        var bytes = Encoding.UTF8.GetBytes(source);
        // The array is pinned so the garbage collector cannot move it while native code reads from
        // its address.
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            // No include handler is passed here, so inline source is compiled without one. A null
            // sourceName becomes an empty name for the compiler but "inline" in any error message.
            var hr = D3DCompile(handle.AddrOfPinnedObject(), (nuint)bytes.Length, sourceName ?? string.Empty, IntPtr.Zero, IntPtr.Zero, entryPoint, profile, DefaultCompileFlags, 0, out var codeBlob, out var errorBlob);
            return CompleteCompile(hr, codeBlob, errorBlob, sourceName ?? "inline");
        }
        finally
        {
            handle.Free();
        }
    }

    private static byte[] CompleteCompile(int hr, IntPtr codeBlob, IntPtr errorBlob, string sourceName)
    {
        // The error blob is always read and released first, even on success, where it may hold
        // warnings.
        var errorText = ReadBlobTextAndRelease(errorBlob);
        // A negative HRESULT means failure. For example, hr -2147467259 with an empty error blob
        // produces the message text "HRESULT=0x80004005".
        if (hr < 0)
        {
            // On failure any code blob is released so it does not leak before the exception is
            // thrown.
            ReleaseBlob(codeBlob);
            if (string.IsNullOrWhiteSpace(errorText))
                errorText = $"HRESULT=0x{hr:X8}";
            throw new InvalidOperationException($"[GPU_SHADER_COMPILE_FAIL] Source={sourceName} {errorText}");
        }

        if (!string.IsNullOrWhiteSpace(errorText))
            errorText = errorText.Trim();
        return CopyBlobBytesAndRelease(codeBlob);
    }

    private static string ReadBlobTextAndRelease(IntPtr blobPointer)
    {
        if (blobPointer == IntPtr.Zero)
            return string.Empty;

        var bytes = CopyBlobBytesAndRelease(blobPointer);
        if (bytes.Length == 0)
            return string.Empty;

        // Trailing NUL terminators in the blob are dropped so they do not show up in the exception
        // text.
        var zero = bytes.Length;
        // Example: blob bytes 'a', 'b', 0 give zero = 2, so the returned text is "ab".
        while (zero > 0 && bytes[zero - 1] == 0)
            zero--;

        return zero > 0 ? Encoding.UTF8.GetString(bytes, 0, zero) : string.Empty;
    }

    private static byte[] CopyBlobBytesAndRelease(IntPtr blobPointer)
    {
        if (blobPointer == IntPtr.Zero)
            return Array.Empty<byte>();

        object? comObject = null;

        try
        {
            comObject = Marshal.GetObjectForIUnknown(blobPointer);
            var blob = (ID3DBlob)comObject;
            // GetBufferSize returns a pointer-sized value, and the checked cast throws if it does
            // not fit in an int.
            var size = checked((int)blob.GetBufferSize().ToInt64());
            if (size <= 0)
                return Array.Empty<byte>();

            var bytes = new byte[size];
            // The bytes are copied before the finally block releases the blob, because the buffer
            // pointer is invalid after release.
            Marshal.Copy(blob.GetBufferPointer(), bytes, 0, size);
            return bytes;
        }
        finally
        {
            // When a runtime wrapper was created, FinalReleaseComObject drops the reference that
            // the compile call handed over. If wrapping failed, the raw pointer is released
            // directly so that reference is still freed once.
            if (comObject != null)
                Marshal.FinalReleaseComObject(comObject);
            else
                Marshal.Release(blobPointer);
        }
    }

    private static void ReleaseBlob(IntPtr blobPointer)
    {
        if (blobPointer == IntPtr.Zero)
            return;

        Marshal.Release(blobPointer);
    }

    /// <summary>
    /// COM calls go through vtable slots in declaration order after IUnknown's three methods. These
    /// two methods therefore have to stay first and in this order, even though the blob has no
    /// other members here.
    /// </summary>
    [ComImport]
    [Guid("8BA5FB08-5195-40e2-AC58-0D989C3A0102")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ID3DBlob
    {
        [PreserveSig]
        IntPtr GetBufferPointer();

        [PreserveSig]
        IntPtr GetBufferSize();
    }
}
