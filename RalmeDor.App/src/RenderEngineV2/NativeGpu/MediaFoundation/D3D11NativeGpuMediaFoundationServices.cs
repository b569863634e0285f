/*
 * Routes MediaFoundation work to a native COM bridge. A locked, one-time startup check reports
 * whether the bridge is available. A case-insensitive table turns "Group.Member" names into GUIDs,
 * and a name-based dispatcher forwards sink-writer and sample calls to the bridge. Attribute
 * helpers resolve key names through that table before setting values on bridge-created media
 * types. Buffer copies lock the buffer, check its capacity, copy the bytes, set the current length
 * and unlock in a finally; objects with a bridge pointer use the bridge, and others are handled by
 * reflection over their public Lock members. A small disposable wrapper owns a raw COM pointer and
 * releases it at most once.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

/// <summary>
/// Native MediaFoundation GPU services.
///
/// Calls are routed to the native COM bridge; GUIDs are resolved from a fixed lookup table.
/// </summary>
internal static class D3D11NativeGpuMediaFoundationServices
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(D3D11NativeGpuMediaFoundationServices));

    /// <summary>
    /// Guards the three startup fields below, so that callers on different threads see one
    /// consistent result from a single startup attempt.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Set before the bridge call, so a failed startup is never retried and its reason is reported
    /// for the rest of the process.
    /// </summary>
    private static bool _startupAttempted;
    private static bool _startupOk;
    private static string _startupReason = string.Empty;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked.Exchange, so the ready message is written only the
    /// first time startup succeeds.
    /// </summary>
    private static int _startupLogged;

    /// <summary>
    /// Each call takes the lock and runs startup only on the first call. Later calls return the
    /// cached result and reason.
    /// </summary>
    public static bool IsAvailable(out string reason)
    {
        lock (Sync)
        {
            EnsureStartupLocked();
            reason = _startupReason;
            return _startupOk;
        }
    }

    /// <summary>
    /// Lookup is case-insensitive, so "videoformatguids.nv12" matches the same entry as
    /// "VideoFormatGuids.NV12". An unknown pair returns null and does not throw.
    /// </summary>
    public static object? GetStaticValue(string typeName, string memberName)
    {
        var key = typeName + "." + memberName;
        if (Guids.TryGetValue(key, out var guid))
            return guid;

        return null;
    }

    /// <summary>
    /// The strict form of GetStaticValue. The attribute writer uses it, so a misspelled key name
    /// fails here with the full name in the message, before anything reaches the bridge.
    /// </summary>
    public static Guid ResolveGuid(string typeName, string memberName)
    {
        var value = GetStaticValue(typeName, memberName);
        if (value is Guid g)
            return g;

        throw new InvalidOperationException("MediaFoundation GUID not found: " + typeName + "." + memberName);
    }

    public static Type ResolveType(string shortName)
    {
        throw new NotSupportedException(
            "MediaFoundation wrapper reflection has been removed. Native COM bridge must be used instead. RequestedType=" + shortName);
    }

    /// <summary>
    /// Forwards a method name to the matching bridge call only when the target yields a non-zero
    /// native pointer. Names are compared without regard to case. Void operations return null, and
    /// getters return the bridge result.
    /// </summary>
    public static object? InvokeBest(object? target, string methodName, params object?[] args)
    {
        var nativePtr = MediaFoundationNativeComBridge.TryGetNativePointer(target);
        if (nativePtr != IntPtr.Zero)
        {
            // Any arguments given here are ignored; only the target is passed on.
            if (string.Equals(methodName, "BeginWriting", StringComparison.OrdinalIgnoreCase))
            {
                MediaFoundationNativeComBridge.SinkWriterBeginWriting(target);
                return null;
            }

            // Both spellings are accepted and lead to the same bridge call.
            if (string.Equals(methodName, "Finalize", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(methodName, "Finalize_", StringComparison.OrdinalIgnoreCase))
            {
                MediaFoundationNativeComBridge.SinkWriterFinalize(target);
                return null;
            }

            // WriteSample needs the stream index boxed as int. Otherwise this block is skipped and
            // the call ends in MissingMethodException below.
            if (string.Equals(methodName, "WriteSample", StringComparison.OrdinalIgnoreCase) && args.Length >= 2)
            {
                if (args[0] is int streamIndex)
                {
                    // A sample passed as a raw nint goes to the pointer overload. Any other object
                    // goes to the object overload.
                    if (args[1] is nint sample)
                    {
                        MediaFoundationNativeComBridge.SinkWriterWriteSample(target, streamIndex, sample);
                    }
                    else
                    {
                        MediaFoundationNativeComBridge.SinkWriterWriteSample(target, streamIndex, args[1]);
                    }

                    return null;
                }
            }

            if (string.Equals(methodName, "SetInputMediaType", StringComparison.OrdinalIgnoreCase) && args.Length >= 2)
            {
                if (args[0] is int inputStream)
                {
                    // Only the stream index and media type are forwarded; the final argument to
                    // the bridge is always null.
                    MediaFoundationNativeComBridge.SinkWriterSetInputMediaType(target, inputStream, args[1], null);
                    return null;
                }
            }

            if (string.Equals(methodName, "GetBufferCount", StringComparison.OrdinalIgnoreCase))
                return MediaFoundationNativeComBridge.SampleGetBufferCount(target);

            // Convert.ToInt32 accepts any convertible numeric or string argument, and it throws if
            // the value cannot be converted.
            if (string.Equals(methodName, "GetBufferByIndex", StringComparison.OrdinalIgnoreCase) && args.Length >= 1)
                return MediaFoundationNativeComBridge.SampleGetBufferByIndex(target, Convert.ToInt32(args[0]));

            if (string.Equals(methodName, "GetSampleTime", StringComparison.OrdinalIgnoreCase))
                return MediaFoundationNativeComBridge.SampleGetTime(target);

            if (string.Equals(methodName, "SetSampleTime", StringComparison.OrdinalIgnoreCase) && args.Length >= 1)
            {
                MediaFoundationNativeComBridge.SampleSetTime(target, Convert.ToInt64(args[0]));
                return null;
            }

            if (string.Equals(methodName, "SetSampleDuration", StringComparison.OrdinalIgnoreCase) && args.Length >= 1)
            {
                MediaFoundationNativeComBridge.SampleSetDuration(target, Convert.ToInt64(args[0]));
                return null;
            }

            if (string.Equals(methodName, "AddBuffer", StringComparison.OrdinalIgnoreCase) && args.Length >= 1)
            {
                MediaFoundationNativeComBridge.SampleAddBuffer(target, args[0]);
                return null;
            }
        }

        // Reached both when the target has no native pointer and when no name and argument pattern
        // above matched.
        throw new MissingMethodException(target!.GetType().FullName, methodName);
    }

    /// <summary>
    /// Worked example: PackRatio(16, 9) gives 16 &lt;&lt; 32 | 9 = 0x0000001000000009. A negative
    /// left becomes 0, and a right below 1 becomes 1, so the low part is never zero.
    /// </summary>
    public static long PackRatio(int left, int right)
    {
        // High 32 bits = left, low 32 bits = right.
        return ((long)(uint)Math.Max(0, left) << 32) | (uint)Math.Max(1, right);
    }

    /// <summary>
    /// The rate is packed as a fraction over 1000 to keep three decimals. For 29.97,
    /// Math.Round(29970.0) gives 29970, which packs 29970/1000. An fps of 0 or below becomes
    /// 1/1000.
    /// </summary>
    public static long PackFrameRate(double fps)
    {
        return PackRatio(Math.Max(1, (int)Math.Round(fps * 1000.0)), 1000);
    }

    /// <summary>
    /// Must be called with Sync held. It runs the body at most once, and the exception message from
    /// a failed attempt becomes the cached reason.
    /// </summary>
    private static void EnsureStartupLocked()
    {
        if (_startupAttempted)
            return;

        _startupAttempted = true;

        try
        {
            MediaFoundationNativeComBridge.Startup();
            _startupOk = true;
            _startupReason = "Native MediaFoundation startup OK.";

            if (Interlocked.Exchange(ref _startupLogged, 1) == 0)
            {
                Log.Information("[NATIVE_GPU_MEDIA_FOUNDATION_READY] Backend=NativeCOM WrapperReflection=false");
            }
        }
        catch (Exception ex)
        {
            _startupOk = false;
            _startupReason = "Native MediaFoundation startup failed: " + ex.Message;
            Log.Warning(ex, "[NATIVE_GPU_MEDIA_FOUNDATION_UNAVAILABLE] Reason={Reason}", _startupReason);
        }
    }

    /// <summary>
    /// Entries are written with the indexer, so keys that differ only in case overwrite each other
    /// under this comparer instead of throwing. Several names are aliases that map to the same GUID
    /// value.
    /// </summary>
    private static readonly Dictionary<string, Guid> Guids = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MediaTypeGuids.Video"] = new Guid("73646976-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.H264"] = new Guid("34363248-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.NV12"] = new Guid("3231564E-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.Nv12"] = new Guid("3231564E-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.Rgb32"] = new Guid("00000016-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.RGB32"] = new Guid("00000016-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.Bgra32"] = new Guid("00000016-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.BGRA32"] = new Guid("00000016-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.Argb32"] = new Guid("00000015-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.ARGB32"] = new Guid("00000015-0000-0010-8000-00AA00389B71"),
        ["VideoFormatGuids.Yuv420"] = new Guid("30323449-0000-0010-8000-00AA00389B71"),

        ["MediaTypeAttributeKeys.MajorType"] = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"),
        ["MediaTypeAttributeKeys.Subtype"] = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5"),
        ["MediaTypeAttributeKeys.FrameSize"] = new Guid("1652c33d-d6b2-4012-b834-72030849a37d"),
        ["MediaTypeAttributeKeys.FrameRate"] = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"),
        ["MediaTypeAttributeKeys.PixelAspectRatio"] = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6"),
        ["MediaTypeAttributeKeys.InterlaceMode"] = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"),
        ["MediaTypeAttributeKeys.AvgBitrate"] = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e"),

        ["SourceReaderAttributeKeys.D3DManager"] = new Guid("ec822da2-e1e9-4b29-a0d8-563c719f5269"),
        ["SourceReaderAttributeKeys.DisableDxva"] = new Guid("aa456cfd-3943-4a1e-a77d-1838c0ea2e35"),
        ["SourceReaderAttributeKeys.EnableVideoProcessing"] = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d"),
        ["SourceReaderAttributeKeys.EnableAdvancedVideoProcessing"] = new Guid("0f81da2c-b537-4672-a8b2-a681b17307a3"),
        ["SourceReaderAttributeKeys.EnableHardwareTransforms"] = new Guid("a634a91c-822b-41b9-a494-4de4643612b0"),
        ["SourceReaderAttributeKeys.LowLatency"] = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee"),

        ["SinkWriterAttributeKeys.D3DManager"] = new Guid("ec822da2-e1e9-4b29-a0d8-563c719f5269"),
        ["SinkWriterAttributeKeys.HardwareTransforms"] = new Guid("a634a91c-822b-41b9-a494-4de4643612b0"),
        ["SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms"] = new Guid("a634a91c-822b-41b9-a494-4de4643612b0"),
        ["SinkWriterAttributeKeys.LowLatency"] = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee")
    };
}

/// <summary>
/// Thin layer over the bridge attribute calls. It resolves a key name into a GUID first, then
/// writes the value to the given attribute object.
/// </summary>
internal static class MediaFoundationAttributeWriter
{
    /// <summary>
    /// Written only into the one-time log message below.
    /// </summary>
    private const string Version = "NativeComV1";
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(MediaFoundationAttributeWriter));
    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange so that the version line is logged only once
    /// per process.
    /// </summary>
    private static int _versionLogged;

    /// <summary>
    /// The returned object comes from the bridge. It is meant to be passed back into the Set and
    /// TryGet methods of this class.
    /// </summary>
    public static object CreateMediaType()
    {
        LogVersionOnce();
        return MediaFoundationNativeComBridge.CreateMediaType();
    }

    public static void SetGuid(object attributes, string keyName, Guid value)
    {
        var key = GetKey(keyName);
        MediaFoundationNativeComBridge.AttributeSetGuid(attributes, key, value);
    }

    public static void SetInt32(object attributes, string keyName, int value)
    {
        var key = GetKey(keyName);
        MediaFoundationNativeComBridge.AttributeSetUInt32(attributes, key, value);
    }

    public static void SetUInt64(object attributes, string keyName, long value)
    {
        var key = GetKey(keyName);
        MediaFoundationNativeComBridge.AttributeSetUInt64(attributes, key, value);
    }

    /// <summary>
    /// Returns false and leaves value at 0 when the key name is unknown. It also returns false if
    /// the bridge call throws, because every exception is swallowed here.
    /// </summary>
    public static bool TryGetUInt64(object attributes, string keyName, out long value)
    {
        value = 0;

        try
        {
            var key = GetKey(keyName);
            return MediaFoundationNativeComBridge.AttributeTryGetUInt64(attributes, key, out value);
        }
        catch
        {
            return false;
        }
    }

    public static Guid GetGuidValue(string typeName, string name)
    {
        return D3D11NativeGpuMediaFoundationServices.ResolveGuid(typeName, name);
    }

    /// <summary>
    /// Every key is looked up in the MediaTypeAttributeKeys group, so source-reader or sink-writer
    /// key names fail with InvalidOperationException here.
    /// </summary>
    private static Guid GetKey(string keyName)
    {
        return D3D11NativeGpuMediaFoundationServices.ResolveGuid("MediaTypeAttributeKeys", keyName);
    }

    /// <summary>
    /// The first caller swaps the flag from 0 to 1 and logs. Every later caller sees 1 and returns.
    /// </summary>
    private static void LogVersionOnce()
    {
        if (Interlocked.Exchange(ref _versionLogged, 1) != 0)
            return;

        Log.Information("[NATIVE_GPU_MF_ATTRIBUTE_WRITER_ACTIVE_VERSION] Version={Version} NativeCom=true WrapperReflection=false",
            Version);
    }
}

internal static class MediaFoundationBufferAccess
{
    /// <summary>
    /// A snapshot of what a reflected Lock call exposed. Signature records the method used and the
    /// result type, for error messages.
    /// </summary>
    private readonly struct LockedBuffer
    {
        public LockedBuffer(IntPtr pointer, int maxLength, int currentLength, string signature)
        {
            Pointer = pointer;
            MaxLength = maxLength;
            CurrentLength = currentLength;
            Signature = signature;
        }

        public IntPtr Pointer { get; }
        public int MaxLength { get; }
        public int CurrentLength { get; }
        public string Signature { get; }
    }

    /// <summary>
    /// Objects with a bridge pointer are locked through the bridge, and all others through
    /// reflection. Both paths check capacity, copy, set the current length and unlock in a finally.
    /// </summary>
    public static void CopyToBuffer(object? buffer, byte[] data, string boundary)
    {
        if (buffer == null)
            throw new ArgumentNullException(nameof(buffer));
        if (data == null)
            throw new ArgumentNullException(nameof(data));

        if (MediaFoundationNativeComBridge.TryGetNativePointer(buffer) != IntPtr.Zero)
        {
            var native = MediaFoundationNativeComBridge.LockMediaBuffer(buffer);
            try
            {
                if (native.DataPointer == IntPtr.Zero)
                    throw new InvalidOperationException("MediaBuffer.Lock returned null pointer. Boundary=" + boundary + " Backend=NativeCOM");

                // When the buffer reports no maximum length, the data length is taken as the
                // capacity. Example: MaxLength 0 with 100 bytes passes; MaxLength 64 with 100
                // bytes throws.
                var capacity = native.MaxLength > 0 ? native.MaxLength : data.Length;
                if (capacity < data.Length)
                {
                    throw new InvalidOperationException(
                        $"MediaBuffer capacity too small. Boundary={boundary} Capacity={capacity} Bytes={data.Length} Backend=NativeCOM");
                }

                // The current length is set only after the copy succeeds, so a failed copy leaves
                // the buffer length unchanged.
                Marshal.Copy(data, 0, native.DataPointer, data.Length);
                MediaFoundationNativeComBridge.SetMediaBufferCurrentLength(buffer, data.Length);
            }
            finally
            {
                MediaFoundationNativeComBridge.UnlockMediaBuffer(buffer);
            }

            return;
        }

        // Lock throws if no Lock overload exposes a pointer. In that case the try below is never
        // entered, so Unlock is not called.
        var locked = Lock(buffer, boundary);
        try
        {
            if (locked.Pointer == IntPtr.Zero)
                throw new InvalidOperationException("MediaBuffer.Lock returned null pointer. Boundary=" + boundary + " Signature=" + locked.Signature);

            var capacity = locked.MaxLength > 0 ? locked.MaxLength : data.Length;
            if (capacity < data.Length)
            {
                throw new InvalidOperationException(
                    $"MediaBuffer capacity too small. Boundary={boundary} Capacity={capacity} Bytes={data.Length} Signature={locked.Signature}");
            }

            Marshal.Copy(data, 0, locked.Pointer, data.Length);
            SetCurrentLength(buffer, data.Length);
        }
        finally
        {
            Unlock(buffer);
        }
    }

    /// <summary>
    /// The result always has expectedBytes elements, and any bytes past the readable length stay
    /// zero. Zero or a negative count returns an empty array without locking the buffer.
    /// </summary>
    public static byte[] CopyToBytes(object? buffer, int expectedBytes, string boundary)
    {
        if (buffer == null)
            throw new ArgumentNullException(nameof(buffer));
        if (expectedBytes <= 0)
            return Array.Empty<byte>();

        if (MediaFoundationNativeComBridge.TryGetNativePointer(buffer) != IntPtr.Zero)
        {
            var native = MediaFoundationNativeComBridge.LockMediaBuffer(buffer);
            try
            {
                if (native.DataPointer == IntPtr.Zero)
                    throw new InvalidOperationException("MediaBuffer.Lock returned null pointer. Boundary=" + boundary + " Backend=NativeCOM");

                // Uses the current length, then the maximum length, then expectedBytes as the
                // fallback. Example: expected 100 and CurrentLength 60 copies 60 bytes and leaves
                // 40 zeros. CurrentLength 0 with MaxLength 200 copies 100 bytes.
                var current = native.CurrentLength > 0 ? native.CurrentLength : (native.MaxLength > 0 ? native.MaxLength : expectedBytes);
                var count = Math.Min(expectedBytes, Math.Max(0, current));
                var result = new byte[expectedBytes];

                if (count > 0)
                    Marshal.Copy(native.DataPointer, result, 0, count);

                return result;
            }
            finally
            {
                MediaFoundationNativeComBridge.UnlockMediaBuffer(buffer);
            }
        }

        var locked = Lock(buffer, boundary);
        try
        {
            if (locked.Pointer == IntPtr.Zero)
                throw new InvalidOperationException("MediaBuffer.Lock returned null pointer. Boundary=" + boundary + " Signature=" + locked.Signature);

            // The same fallback chain as the native path, applied to lengths found by reflection.
            var currentLength = locked.CurrentLength > 0 ? locked.CurrentLength : (locked.MaxLength > 0 ? locked.MaxLength : expectedBytes);
            var safeCount = Math.Min(expectedBytes, Math.Max(0, currentLength));
            var result = new byte[expectedBytes];

            if (safeCount > 0)
                Marshal.Copy(locked.Pointer, result, 0, safeCount);

            return result;
        }
        finally
        {
            Unlock(buffer);
        }
    }

    /// <summary>
    /// Tries public Lock overloads with the most parameters first. A call that throws is recorded
    /// as the last error. A call that succeeds but exposes no pointer just moves on to the next
    /// overload.
    /// </summary>
    private static LockedBuffer Lock(object buffer, string boundary)
    {
        var methods = buffer.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m => m.Name.Equals("Lock", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(m => m.GetParameters().Length)
            .ToArray();

        if (methods.Length == 0)
            throw new MissingMethodException(buffer.GetType().FullName, "Lock");

        Exception? last = null;
        foreach (var method in methods)
        {
            // Out and ref arguments come back in this same array after Invoke, which is how
            // TryExtractLock can read them.
            var args = BuildArgs(method);
            try
            {
                var result = method.Invoke(buffer, args);
                if (TryExtractLock(result, args, method, out var locked))
                    return locked;
            }
            catch (TargetInvocationException tie)
            {
                // Keeps the exception thrown inside Lock rather than the reflection wrapper, so
                // the final error carries the useful cause.
                last = tie.InnerException ?? tie;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        throw new InvalidOperationException(
            "MediaBuffer.Lock could not expose a pointer. Boundary=" + boundary + " BufferType=" + buffer.GetType().FullName,
            last);
    }

    /// <summary>
    /// By-ref parameters are unwrapped to their element type. Value types get a default instance
    /// and reference types get null.
    /// </summary>
    private static object?[] BuildArgs(MethodInfo method)
    {
        var ps = method.GetParameters();
        var args = new object?[ps.Length];
        for (var i = 0; i < ps.Length; i++)
        {
            var p = ps[i];
            var pt = p.ParameterType.IsByRef ? p.ParameterType.GetElementType()! : p.ParameterType;
            args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
        }
        return args;
    }

    /// <summary>
    /// Searches the arguments first and the return value last. A pointer must be found for success,
    /// and the lengths are best-effort.
    /// </summary>
    private static bool TryExtractLock(object? result, object?[] args, MethodInfo method, out LockedBuffer locked)
    {
        var candidates = args.Concat(new[] { result }).Where(v => v != null).Cast<object>().ToArray();
        var pointer = IntPtr.Zero;
        var maxLength = 0;
        var currentLength = 0;

        foreach (var c in candidates)
        {
            if (TryExtractPointer(c, out pointer))
                break;
        }

        foreach (var c in candidates)
        {
            // Stops at the first candidate that yields a positive length. An int of 0 is taken but
            // does not stop the search.
            if (TryExtractLengths(c, ref maxLength, ref currentLength) && (maxLength > 0 || currentLength > 0))
                break;
        }

        if (pointer == IntPtr.Zero)
        {
            locked = default;
            return false;
        }

        // Falls back to the positive int arguments in order. Example: Lock(out IntPtr p, out int
        // max, out int cur) returning 4096 and 1024 gives max 4096 from the scan above, then
        // current 1024 from ints[1].
        var ints = args.OfType<int>().Where(x => x > 0).ToArray();
        if (maxLength <= 0 && ints.Length >= 1) maxLength = ints[0];
        if (currentLength <= 0 && ints.Length >= 2) currentLength = ints[1];
        // With no current length known, the whole capacity is treated as readable.
        if (currentLength <= 0 && maxLength > 0) currentLength = maxLength;

        locked = new LockedBuffer(pointer, maxLength, currentLength, Describe(method, result));
        return true;
    }

    /// <summary>
    /// Checks the names in order, the property before the field for each name. The first IntPtr
    /// member found ends the search even if it is zero, which then reports failure.
    /// </summary>
    private static bool TryExtractPointer(object value, out IntPtr pointer)
    {
        if (value is IntPtr ptr)
        {
            pointer = ptr;
            return ptr != IntPtr.Zero;
        }

        var t = value.GetType();
        foreach (var name in new[] { "Pointer", "DataPointer", "BufferPointer", "Ptr", "Data" })
        {
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(value);
            if (p is IntPtr pp)
            {
                pointer = pp;
                return pp != IntPtr.Zero;
            }

            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(value);
            if (f is IntPtr fp)
            {
                pointer = fp;
                return fp != IntPtr.Zero;
            }
        }

        pointer = IntPtr.Zero;
        return false;
    }

    /// <summary>
    /// A boxed int fills maxLength first and currentLength second. An object takes its first
    /// positive size-like member as the maximum and its first positive current-length member as the
    /// current length.
    /// </summary>
    private static bool TryExtractLengths(object value, ref int maxLength, ref int currentLength)
    {
        if (value is int i)
        {
            if (maxLength <= 0) maxLength = i;
            else if (currentLength <= 0) currentLength = i;
            return true;
        }

        var changed = false;
        var t = value.GetType();

        foreach (var name in new[] { "Size", "Length", "MaxLength", "Capacity" })
        {
            var v = TryGetInt(t, value, name);
            if (v > 0)
            {
                maxLength = v;
                changed = true;
                break;
            }
        }

        foreach (var name in new[] { "CurrentLength", "CurrentSize" })
        {
            var v = TryGetInt(t, value, name);
            if (v > 0)
            {
                currentLength = v;
                changed = true;
                break;
            }
        }

        return changed;
    }

    /// <summary>
    /// Returns 0 when the member is missing, has another type, or throws. A uint above int.MaxValue
    /// becomes negative here, so callers treat it as no value.
    /// </summary>
    private static int TryGetInt(Type type, object value, string name)
    {
        try
        {
            var p = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            var pv = p?.GetValue(value);
            if (pv is int pn) return pn;
            if (pv is uint pu) return (int)pu;

            var f = type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
            var fv = f?.GetValue(value);
            if (fv is int fn) return fn;
            if (fv is uint fu) return (int)fu;
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// Prefers a writable CurrentLength property. Otherwise it tries one-argument SetCurrentLength
    /// or SetCurrentSize methods. If none is found or all throw, nothing is set and no error is
    /// raised.
    /// </summary>
    private static void SetCurrentLength(object buffer, int length)
    {
        var p = buffer.GetType().GetProperty("CurrentLength", BindingFlags.Instance | BindingFlags.Public);
        if (p != null && p.CanWrite)
        {
            p.SetValue(buffer, Coerce(length, p.PropertyType));
            return;
        }

        foreach (var name in new[] { "SetCurrentLength", "SetCurrentSize" })
        {
            foreach (var m in buffer.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                var ps = m.GetParameters();
                if (ps.Length != 1) continue;
                try
                {
                    m.Invoke(buffer, new[] { Coerce(length, ps[0].ParameterType) });
                    return;
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Boxes the length as the exact parameter type, because reflection setters and Invoke do not
    /// widen an int to uint, long, ulong or an enum.
    /// </summary>
    private static object Coerce(int value, Type target)
    {
        if (target == typeof(uint)) return (uint)value;
        if (target == typeof(long)) return (long)value;
        if (target == typeof(ulong)) return (ulong)value;
        if (target.IsEnum) return Enum.ToObject(target, value);
        return value;
    }

    /// <summary>
    /// Errors are swallowed so that an unlock in a finally block cannot replace an exception from
    /// the copy. A buffer without a single public Unlock is left as it is.
    /// </summary>
    private static void Unlock(object buffer)
    {
        try
        {
            buffer.GetType().GetMethod("Unlock", BindingFlags.Instance | BindingFlags.Public)?.Invoke(buffer, null);
        }
        catch
        {
        }
    }

    private static string Describe(MethodInfo method, object? result)
    {
        return method.Name + " Result=" + (result?.GetType().FullName ?? "null");
    }
}

/// <summary>
/// Wrapper around a native COM pointer that releases it on dispose when owned.
/// </summary>
internal sealed class MediaFoundationComObject : IDisposable
{
    /// <summary>
    /// When ownsPointer is false, the wrapper never releases the pointer. A blank debugName becomes
    /// "COMObject".
    /// </summary>
    public MediaFoundationComObject(nint nativePointer, string debugName, bool ownsPointer = true)
    {
        NativePointer = nativePointer;
        DebugName = string.IsNullOrWhiteSpace(debugName) ? "COMObject" : debugName;
        OwnsPointer = ownsPointer;
    }

    public nint NativePointer { get; private set; }

    public string DebugName { get; }

    public bool OwnsPointer { get; private set; }

    /// <summary>
    /// Hands the pointer and its ownership to the caller. A later Dispose then releases nothing.
    /// </summary>
    public nint Detach()
    {
        var value = NativePointer;
        NativePointer = IntPtr.Zero;
        OwnsPointer = false;
        return value;
    }

    /// <summary>
    /// The pointer is cleared before Release, so a second Dispose call finds zero and does nothing.
    /// </summary>
    public void Dispose()
    {
        var value = NativePointer;
        NativePointer = IntPtr.Zero;

        if (OwnsPointer && value != IntPtr.Zero)
        {
            Marshal.Release(value);
        }
    }

    /// <summary>
    /// Shows the current pointer, which reads 0 after Dispose or Detach.
    /// </summary>
    public override string ToString() => DebugName + " 0x" + NativePointer.ToInt64().ToString("X");
}
