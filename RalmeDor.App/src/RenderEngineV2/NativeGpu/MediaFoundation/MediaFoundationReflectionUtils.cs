/*
 * Helpers for driving Media Foundation objects through reflection and loosely typed values.
 * Attribute stores are created and written through MediaFoundationNativeComBridge, with failures
 * turned into null or false. Argument arrays are built for a MethodInfo by matching leading values
 * to non-ref parameters. Values are converted toward a parameter type by trying, in order: an
 * exact type match, native COM pointers (returned raw or passed to an nint constructor), enums,
 * integer reinterpretation and Convert.ChangeType. Other helpers pick an object by type name,
 * express a stream-index sentinel in the caller's type, wrap raw pointers and release or dispose
 * values.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

internal static class MediaFoundationReflectionUtils
{
    /// <summary>
    /// Any exception from the bridge yields null, so callers must accept a null attribute store.
    /// </summary>
    public static object? CreateAttributes(int capacity)
    {
        try
        {
            return MediaFoundationNativeComBridge.CreateAttributes(capacity);
        }
        catch
        {
            // Session/topology attrs are optional in native paths.
            return null;
        }
    }

    /// <summary>
    /// Resolves the key GUID from a type name and a field name, then stores the value. Any failure
    /// in either the lookup or the store returns false instead of throwing.
    /// </summary>
    public static bool TrySetUnknown(object? attributes, string keyType, string keyName, object? value)
    {
        try
        {
            Guid key = D3D11NativeGpuMediaFoundationServices.ResolveGuid(keyType, keyName);
            MediaFoundationNativeComBridge.AttributeSetUnknown(attributes, key, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same flow as TrySetUnknown for a 32-bit value, which is passed as int to the UInt32 setter.
    /// </summary>
    public static bool TrySetInt32(object? attributes, string keyType, string keyName, int value)
    {
        try
        {
            Guid key = D3D11NativeGpuMediaFoundationServices.ResolveGuid(keyType, keyName);
            MediaFoundationNativeComBridge.AttributeSetUInt32(attributes, key, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Leading values are consumed in order, and only by parameters that are neither out nor by-ref
    /// and that accept the value after coercion. If coercion fails, that parameter gets its default
    /// and the same value is tried on the next parameter. Example: for (uint index, out IntPtr p)
    /// with leading 5, the result is [5u, IntPtr.Zero].
    /// </summary>
    public static object?[] BuildOutArgs(MethodInfo method, params object?[] leading)
    {
        ParameterInfo[] ps = method.GetParameters();
        object?[] result = new object?[ps.Length];
        int leadingIndex = 0;

        for (int i = 0; i < ps.Length; i++)
        {
            ParameterInfo p = ps[i];
            Type targetType = p.ParameterType.IsByRef ? p.ParameterType.GetElementType()! : p.ParameterType;

            if (!p.IsOut && !p.ParameterType.IsByRef &&
                leadingIndex < leading.Length &&
                TryCoerceForBuildOutArgs(leading[leadingIndex], targetType, out object? coerced))
            {
                result[i] = coerced;
                leadingIndex++;
            }
            else
            {
                // Out and ref slots still receive a default, so the array length matches the
                // parameter count for MethodInfo.Invoke.
                result[i] = targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }
        }

        return result;
    }

    /// <summary>
    /// The checks run in a fixed order. The int/uint swaps are unchecked, so -1 becomes 4294967295
    /// and back. Any exception, including a failed ChangeType, yields false instead of propagating.
    /// </summary>
    private static bool TryCoerceForBuildOutArgs(object? value, Type target, out object? coerced)
    {
        coerced = null;
        try
        {
            // Null fits only reference types. For a value type, returning false makes BuildOutArgs
            // fall back to the default.
            if (value is null)
            {
                if (target.IsValueType) return false;
                coerced = null;
                return true;
            }

            if (target.IsInstanceOfType(value))
            {
                coerced = value;
                return true;
            }

            // Enum values go through Convert.ToInt32, so a value outside int range throws and is
            // reported as false.
            if (target.IsEnum)
            {
                coerced = Enum.ToObject(target, Convert.ToInt32(value));
                return true;
            }

            if (target == typeof(uint) && value is int iv)
            {
                coerced = unchecked((uint)iv);
                return true;
            }

            if (target == typeof(int) && value is uint uv)
            {
                coerced = unchecked((int)uv);
                return true;
            }

            if (target == typeof(long) && value is int il)
            {
                coerced = (long)il;
                return true;
            }

            // If the value exposes no native pointer, an nint target falls through to ChangeType.
            if (target == typeof(nint))
            {
                nint native = MediaFoundationNativeComBridge.TryGetNativePointer(value);
                if (native != IntPtr.Zero)
                {
                    coerced = native;
                    return true;
                }
            }

            coerced = Convert.ChangeType(value, target);
            return true;
        }
        catch
        {
            coerced = null;
            return false;
        }
    }

    /// <summary>
    /// Matches a case-insensitive substring of the runtime type's short name. The return value is
    /// checked before the argument array; among the arguments the first match wins, and null is
    /// returned if nothing matches.
    /// </summary>
    public static object? FindByName(object? result, object?[] args, string name)
    {
        if (result is not null && result.GetType().Name.Contains(name, StringComparison.OrdinalIgnoreCase))
            return result;

        return args.FirstOrDefault(x => x is not null && x.GetType().Name.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unlike TryCoerceForBuildOutArgs, this throws when no conversion applies, for example when
    /// Enum.Parse or ChangeType fails. A by-ref target is unwrapped to its element type, and null
    /// becomes that type's default.
    /// </summary>
    public static object? Coerce(object? value, Type target)
    {
        Type coerceTarget = target.IsByRef ? target.GetElementType()! : target;
        if (value is null)
        {
            return coerceTarget.IsValueType ? Activator.CreateInstance(coerceTarget) : null;
        }

        if (coerceTarget.IsInstanceOfType(value))
            return value;

        // Primary native bridge path: construct strongly-typed MF COM object via (nint) ctor if available.
        nint nativePtr = MediaFoundationNativeComBridge.TryGetNativePointer(value);
        if (nativePtr != IntPtr.Zero)
        {
            if (coerceTarget == typeof(nint))
                return nativePtr;

            try
            {
                // Only a public constructor taking exactly one nint is looked up. Any exception
                // falls through to the enum and primitive conversions below.
                ConstructorInfo? ctor = coerceTarget.GetConstructor(new[] { typeof(nint) });
                if (ctor != null)
                    return ctor.Invoke(new object[] { nativePtr });
            }
            catch
            {
                // Fall through to softer coercion attempts.
            }
        }

        // Enum/string and primitive conversions.
        if (coerceTarget.IsEnum)
        {
            if (value is string s)
                return Enum.Parse(coerceTarget, s);

            return Enum.ToObject(coerceTarget, Convert.ToInt32(value));
        }

        // Best-effort nint handling for IntPtr/long-style APIs.
        if (coerceTarget == typeof(nint) && value is long l)
            return new IntPtr(l);

        if (coerceTarget == typeof(nint))
        {
            nint fallbackNative = MediaFoundationNativeComBridge.TryGetNativePointer(value);
            if (fallbackNative != IntPtr.Zero)
                return fallbackNative;
        }

        return Convert.ChangeType(value, coerceTarget);
    }

    /// <summary>
    /// Picks one of two fixed 32-bit sentinel values by allStreams and returns it in the caller's
    /// type. The result is an enum of that value, its unsigned reinterpretation, a sign-extended
    /// long or an int. Example: allStreams true with a long target gives -2.
    /// </summary>
    public static object StreamIndex(Type target, bool allStreams)
    {
        int raw = allStreams ? unchecked((int)0xFFFFFFFE) : unchecked((int)0xFFFFFFFC);

        Type coerceTarget = target.IsByRef ? target.GetElementType()! : target;
        if (coerceTarget.IsEnum)
            return Enum.ToObject(coerceTarget, raw);

        if (coerceTarget == typeof(uint))
            return unchecked((uint)raw);

        if (coerceTarget == typeof(long))
            return (long)raw;

        return raw;
    }

    /// <summary>
    /// ownsPointer is true, so the wrapper takes over the caller's reference. A zero pointer yields
    /// null instead of a wrapper.
    /// </summary>
    public static object? CreateComWrapper(string shortName, nint nativePointer)
    {
        if (nativePointer == IntPtr.Zero)
            return null;

        return new MediaFoundationComObject(nativePointer, shortName, ownsPointer: true);
    }

    /// <summary>
    /// A non-zero nint is treated as a COM reference and released once; anything else is disposed
    /// if it is IDisposable. Null and non-disposable values still return true. The result is false
    /// only when Release or Dispose throws.
    /// </summary>
    public static bool TryDispose(object? value)
    {
        try
        {
            if (value is nint p && p != IntPtr.Zero)
            {
                Marshal.Release(p);
                return true;
            }

            (value as IDisposable)?.Dispose();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
