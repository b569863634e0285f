/*
 * Converts one D3D11 texture into another format, mainly NV12, by driving the Direct3D 11 video
 * processor. The video device, the video context and their description types are reached only
 * through reflection on the Vortice assembly. The public TryConvert overloads check their inputs
 * and then hand off to TryVideoProcessorBlt. That method queries the video interfaces, may copy
 * the source into a compatible single-subresource texture, builds the content, view and stream
 * descriptions, and runs VideoProcessorBlt. Set, Get, SetEnum, SetRational and ConvertForMember
 * fill those reflected structs by member name, coercing values into enums, RawBool and numeric
 * types. Failures come back through the reason string, and exceptions are caught by the public
 * entry points.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SkiaSharp;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Holds no state: each conversion queries the video interfaces again and creates a new enumerator,
/// processor and pair of views, all disposed before the call returns.
/// </summary>
internal static class D3D11VideoProcessorNv12Bridge
{
    /// <summary>
    /// Requires an NV12 target. An NV12 source is copied as it is, while any other source goes
    /// through the video processor using the executor's Device and Context at subresource 0. Any
    /// exception is turned into false plus a message.
    /// </summary>
    public static bool TryConvert(GpuD3D11ShaderExecutor executor, ID3D11Texture2D source, ID3D11Texture2D targetNv12, out string reason)
    {
        reason = string.Empty;
        if (executor == null) { reason = "Executor is null."; return false; }
        if (source == null || targetNv12 == null) { reason = "Source or target texture is null."; return false; }
        // The format check runs before any GPU work, so a target with another format, for example
        // B8G8R8A8, is rejected at once.
        if (targetNv12.Description.Format != Format.NV12)
        {
            reason = "Target texture is not DXGI NV12. Format=" + targetNv12.Description.Format;
            return false;
        }

        try
        {
            // When both sides are NV12, a plain resource copy is enough and the video processor is
            // skipped. CopyResource needs matching dimensions and layout, so a mismatch is
            // reported as a failure here.
            if (source.Description.Format == Format.NV12)
            {
                var sourceDesc = source.Description;
                var targetDesc = targetNv12.Description;
                // Format is not compared because both sides are already known to be NV12, and all
                // five fields must match exactly.
                if (sourceDesc.Width != targetDesc.Width || sourceDesc.Height != targetDesc.Height || sourceDesc.MipLevels != targetDesc.MipLevels || sourceDesc.ArraySize != targetDesc.ArraySize || sourceDesc.SampleDescription.Count != targetDesc.SampleDescription.Count)
                {
                    reason = "NV12 source and target differ in size or layout. Source=" + sourceDesc.Width + "x" + sourceDesc.Height + " Target=" + targetDesc.Width + "x" + targetDesc.Height + ".";
                    return false;
                }

                // CopyResource takes the destination first and the source second.
                executor.Context.CopyResource(targetNv12, source);
                reason = "NV12 source copied without color conversion.";
                return true;
            }

            // Reached only for non-NV12 sources, which need a real colour conversion.
            return TryVideoProcessorBlt(executor.Device, executor.Context, source, targetNv12, sourceSubresourceIndex: 0, out reason);
        }
        catch (Exception ex)
        {
            reason = "D3D11 VideoProcessor NV12 conversion failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Uses subresource 0 and, unlike the executor overload, puts no NV12 requirement on the
    /// target; any format the video processor accepts can be the output.
    /// </summary>
    public static bool TryConvert(ID3D11Device device, ID3D11DeviceContext context, ID3D11Texture2D source, ID3D11Texture2D target, out string reason)
    {
        return TryConvert(device, context, source, target, sourceSubresourceIndex: 0, out reason);
    }

    /// <summary>
    /// sourceSubresourceIndex is a flat subresource index (slice times mip count plus mip).
    /// NormalizeInputArraySlice later maps it to an array slice, with zero or negative values
    /// meaning slice 0.
    /// </summary>
    public static bool TryConvert(ID3D11Device device, ID3D11DeviceContext context, ID3D11Texture2D source, ID3D11Texture2D target, int sourceSubresourceIndex, out string reason)
    {
        reason = string.Empty;
        if (device == null) { reason = "Device is null."; return false; }
        if (context == null) { reason = "Context is null."; return false; }
        if (source == null || target == null) { reason = "Source or target texture is null."; return false; }

        try
        {
            return TryVideoProcessorBlt(device, context, source, target, sourceSubresourceIndex, out reason);
        }
        catch (Exception ex)
        {
            reason = "D3D11 VideoProcessor color conversion failed: " + ex.Message;
            return false;
        }
    }

    private static bool TryVideoProcessorBlt(ID3D11Device device, ID3D11DeviceContext context, ID3D11Texture2D source, ID3D11Texture2D target, int sourceSubresourceIndex, out string reason)
    {
        reason = string.Empty;
        // The video types are looked up by name in the assembly that defines ID3D11Device, so
        // nothing here refers to them at compile time. A null lookup means the loaded assembly
        // lacks them.
        Assembly asm = typeof(ID3D11Device).Assembly;
        Type videoDeviceType = asm.GetType("Vortice.Direct3D11.ID3D11VideoDevice");
        Type videoContextType = asm.GetType("Vortice.Direct3D11.ID3D11VideoContext");
        if (videoDeviceType == null || videoContextType == null)
        {
            reason = "Vortice video interfaces are not available.";
            return false;
        }

        // QueryInterface yields null when the wrapper has no generic parameterless QueryInterface
        // method, which the null check below reports.
        object videoDevice = QueryInterface(device, videoDeviceType);
        object videoContext = QueryInterface(context, videoContextType);
        // A using over "as IDisposable" tolerates null, so both interfaces are released on every
        // exit path, including the early returns.
        using (videoDevice as IDisposable)
        using (videoContext as IDisposable)
        {
            if (videoDevice == null || videoContext == null)
            {
                reason = "D3D11 device/context did not expose video interfaces.";
                return false;
            }

            // preparedInput is set only when a copy was created, so the finally block disposes
            // what this method made and never the caller's source texture.
            ID3D11Texture2D preparedInput = null;
            ID3D11Texture2D effectiveInput = PrepareVideoProcessorInputTexture(device, context, source, sourceSubresourceIndex, out preparedInput);

            try
            {
                // The slice is computed from the effective input. A copy has ArraySize 1, so with
                // 1 mip and index 3 the result is min(3, 0) = 0. With a direct source of 1 mip and
                // 4 slices, the same index gives slice 3.
                int inputArraySlice = NormalizeInputArraySlice(effectiveInput.Description, sourceSubresourceIndex);
                // The input size is taken from the effective input, which keeps the source's width
                // and height even when it is a copy.
                object contentDesc = CreateContentDescription(asm, effectiveInput, target);
                // Invoke returns the first overload that accepts the converted arguments; null
                // means no overload could be called.
                object enumerator = Invoke(videoDevice, "CreateVideoProcessorEnumerator", contentDesc);
                if (enumerator == null) { reason = "CreateVideoProcessorEnumerator returned null."; return false; }
                using (enumerator as IDisposable)
                {
                    // The 0u is the rate-conversion index, so the first rate-conversion entry of
                    // the enumerator is used.
                    object processor = Invoke(videoDevice, "CreateVideoProcessor", enumerator, 0u);
                    if (processor == null) { reason = "CreateVideoProcessor returned null."; return false; }
                    using (processor as IDisposable)
                    {
                        // The input view addresses mip 0 of the normalized slice, while the output
                        // view always addresses mip 0 of the target.
                        object inputViewDesc = CreateInputViewDescription(asm, inputArraySlice);
                        object outputViewDesc = CreateOutputViewDescription(asm);
                        object inputView = Invoke(videoDevice, "CreateVideoProcessorInputView", effectiveInput, enumerator, inputViewDesc);
                        object outputView = Invoke(videoDevice, "CreateVideoProcessorOutputView", target, enumerator, outputViewDesc);
                        if (inputView == null || outputView == null)
                        {
                            reason = "Could not create video processor input/output views. SourceSubresource=" + sourceSubresourceIndex + " InputSlice=" + inputArraySlice + ".";
                            return false;
                        }

                        using (inputView as IDisposable)
                        using (outputView as IDisposable)
                        {
                            // VideoProcessorBlt takes an array of streams. The array is built with
                            // the reflected stream type so reflection can pass it where a typed
                            // array parameter is expected.
                            object stream = CreateStream(asm, inputView);
                            Array streams = Array.CreateInstance(stream.GetType(), 1);
                            streams.SetValue(stream, 0);

                            // Output frame 0 is used. The helper tries the 4-argument overload
                            // first and then a 5-argument form that carries an explicit stream
                            // count.
                            if (!TryInvokeVideoProcessorBlt(videoContext, processor, outputView, 0u, streams, out string attemptReason))
                            {
                                reason = "D3D11 VideoProcessorBlt did not execute successfully. SourceSubresource=" + sourceSubresourceIndex + " InputSlice=" + inputArraySlice + ". " + attemptReason;
                                return false;
                            }

                            // Flush submits the queued blt to the GPU without waiting for it to
                            // finish.
                            context.Flush();
                            reason = "D3D11 VideoProcessorBlt converted source texture to target format " + target.Description.Format + " using SourceSubresource=" + sourceSubresourceIndex + " InputSlice=" + inputArraySlice + ".";
                            return true;
                        }
                    }
                }
            }
            finally
            {
                preparedInput?.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the source itself when it is default-usage, single-sampled, and either render-target
    /// bound, unbound, or NV12 with a non-negative index. Otherwise it creates a one-mip, one-slice
    /// copy and returns it both as the result and through preparedLease, which the caller must
    /// dispose.
    /// </summary>
    private static ID3D11Texture2D PrepareVideoProcessorInputTexture(ID3D11Device device, ID3D11DeviceContext context, ID3D11Texture2D source, int sourceSubresourceIndex, out ID3D11Texture2D preparedLease)
    {
        preparedLease = null;
        var desc = source.Description;
        // A default-usage texture bound only as ShaderResource fails here, because its flags
        // neither include RenderTarget nor equal None. Staging and multisampled textures always
        // fail and are copied.
        bool directCompatible = desc.Usage == ResourceUsage.Default && desc.SampleDescription.Count == 1 && ((desc.BindFlags & BindFlags.RenderTarget) != 0 || desc.BindFlags == BindFlags.None || (desc.Format == Format.NV12 && sourceSubresourceIndex >= 0));
        if (directCompatible)
        {
            return source;
        }

        // Non-NV12 copies get ShaderResource and RenderTarget bindings, while NV12 copies get
        // none. Either way the copy itself would satisfy the direct-compatibility test.
        var copyDesc = new Texture2DDescription
        {
            Width = desc.Width,
            Height = desc.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = desc.Format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = desc.Format == Format.NV12 ? BindFlags.None : BindFlags.ShaderResource | BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };

        preparedLease = VorticeD3D11Factory.CreateTexture2D(device, copyDesc);
        // Only mip 0 of the selected slice is taken, so the single-subresource copy always matches.
        // A multisampled source is resolved instead of copied.
        uint sourceSubresource = (uint)(NormalizeInputArraySlice(desc, sourceSubresourceIndex) * Math.Max(1, (int)desc.MipLevels));
        // The subresource above is slice times mip count. With 3 mips, 4 slices and index 7, the
        // slice is min(7 / 3, 3) = 2 and the subresource is 6, which is mip 0 of slice 2.
        if (desc.SampleDescription.Count > 1)
        {
            context.ResolveSubresource(preparedLease, 0, source, sourceSubresource, desc.Format);
        }
        else
        {
            context.CopySubresourceRegion(preparedLease, 0, 0, 0, 0, source, sourceSubresource);
        }
        context.Flush();
        return preparedLease;
    }

    /// <summary>
    /// Converts a flat subresource index to an array slice by dividing by the mip count and
    /// clamping to the last slice. For example, 1 mip, 2 slices and index 5 give min(5, 1) = 1. A
    /// mip or array count of 0 is treated as 1.
    /// </summary>
    private static int NormalizeInputArraySlice(Texture2DDescription desc, int sourceSubresourceIndex)
    {
        if (sourceSubresourceIndex <= 0)
        {
            return 0;
        }

        int mipLevels = Math.Max(1, (int)desc.MipLevels);
        int arraySize = Math.Max(1, (int)desc.ArraySize);
        return Math.Min(sourceSubresourceIndex / mipLevels, arraySize - 1);
    }

    /// <summary>
    /// Finds a public, generic, parameterless instance QueryInterface method, closes it over the
    /// requested type and invokes it. The result is null when no such method exists.
    /// </summary>
    private static object QueryInterface(object source, Type interfaceType)
    {
        MethodInfo method = source.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(m => m.Name == "QueryInterface" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
        return method?.MakeGenericMethod(interfaceType).Invoke(source, null);
    }

    /// <summary>
    /// Input and output frame rates are fixed at 30/1 with progressive frames. Usage takes
    /// PlaybackNormal, or OptimalSpeed when that name is missing, and SetEnum leaves the member
    /// untouched when neither name exists.
    /// </summary>
    private static object CreateContentDescription(Assembly asm, ID3D11Texture2D source, ID3D11Texture2D target)
    {
        object desc = Activator.CreateInstance(asm.GetType("Vortice.Direct3D11.VideoProcessorContentDescription") ?? throw new InvalidOperationException("VideoProcessorContentDescription missing."));
        Set(desc, "InputWidth", source.Description.Width);
        Set(desc, "InputHeight", source.Description.Height);
        Set(desc, "OutputWidth", target.Description.Width);
        Set(desc, "OutputHeight", target.Description.Height);
        SetEnum(desc, "InputFrameFormat", "Progressive");
        SetEnum(desc, "Usage", "PlaybackNormal", "OptimalSpeed");
        SetRational(desc, "InputFrameRate", 30, 1);
        SetRational(desc, "OutputFrameRate", 30, 1);
        return desc;
    }

    /// <summary>
    /// The caller passes the already normalized array slice here, and negative values are clamped
    /// to 0.
    /// </summary>
    private static object CreateInputViewDescription(Assembly asm, int sourceSubresourceIndex)
    {
        object desc = Activator.CreateInstance(asm.GetType("Vortice.Direct3D11.VideoProcessorInputViewDescription") ?? throw new InvalidOperationException("VideoProcessorInputViewDescription missing."));
        SetEnum(desc, "ViewDimension", "Texture2D");
        SetTexture2DUnion(desc, mipSlice: 0, arraySlice: (uint)Math.Max(0, sourceSubresourceIndex), includeArraySlice: true);
        return desc;
    }

    /// <summary>
    /// Only MipSlice is written for the output view, which leaves ArraySlice at its default.
    /// </summary>
    private static object CreateOutputViewDescription(Assembly asm)
    {
        object desc = Activator.CreateInstance(asm.GetType("Vortice.Direct3D11.VideoProcessorOutputViewDescription") ?? throw new InvalidOperationException("VideoProcessorOutputViewDescription missing."));
        SetEnum(desc, "ViewDimension", "Texture2D");
        SetTexture2DUnion(desc, mipSlice: 0, arraySlice: 0, includeArraySlice: false);
        return desc;
    }

    /// <summary>
    /// Describes one enabled stream with no past or future reference frames, reading from the given
    /// input view. If Enable is a RawBool member, ConvertForMember builds that value from true.
    /// </summary>
    private static object CreateStream(Assembly asm, object inputView)
    {
        object stream = Activator.CreateInstance(asm.GetType("Vortice.Direct3D11.VideoProcessorStream") ?? throw new InvalidOperationException("VideoProcessorStream missing."));
        Set(stream, "Enable", true);
        Set(stream, "OutputIndex", 0u);
        Set(stream, "InputFrameOrField", 0u);
        Set(stream, "PastFrames", 0u);
        Set(stream, "FutureFrames", 0u);
        Set(stream, "InputSurface", inputView);
        return stream;
    }

    /// <summary>
    /// Tries each public overload with the requested name and argument count, in reflection order.
    /// The first one whose arguments convert and whose call completes wins, even if its result is
    /// null. A TargetInvocationException with an inner exception stops the search, and other
    /// exceptions move on to the next overload.
    /// </summary>
    private static object Invoke(object target, string name, params object[] args)
    {
        foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == name && m.GetParameters().Length == args.Length))
        {
            if (!TryConvertArguments(method.GetParameters(), args, out object[] converted)) continue;
            try
            {
                return method.Invoke(target, converted);
            }
            catch (TargetInvocationException tex) when (tex.InnerException != null)
            {
                // The inner exception is rethrown so the message the caller records is the API's
                // own error, not the reflection wrapper's.
                throw tex.InnerException;
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// If the 4-argument form fails, a 5-argument form is tried with a stream count of 1 inserted
    /// before the array. When both fail, their reasons are joined so the log shows each attempt.
    /// </summary>
    private static bool TryInvokeVideoProcessorBlt(object videoContext, object processor, object outputView, uint outputFrame, Array streams, out string reason)
    {
        if (TryInvokeAndCheck(videoContext, "VideoProcessorBlt", new object[] { processor, outputView, outputFrame, streams }, out reason))
        {
            return true;
        }

        string first = reason;
        if (TryInvokeAndCheck(videoContext, "VideoProcessorBlt", new object[] { processor, outputView, outputFrame, 1u, streams }, out reason))
        {
            return true;
        }

        reason = "4-arg overload failed: " + first + " | 5-arg fallback failed: " + reason;
        return false;
    }

    /// <summary>
    /// An overload counts as a success when it returns void, returns an object without a bool
    /// Failure property, or has Failure set to false. A null result or Failure set to true moves on
    /// to the next overload, and each failed attempt is appended to the reason.
    /// </summary>
    private static bool TryInvokeAndCheck(object target, string name, object[] args, out string reason)
    {
        reason = string.Empty;
        bool foundOverload = false;
        string attempts = string.Empty;

        foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == name && m.GetParameters().Length == args.Length))
        {
            foundOverload = true;
            if (!TryConvertArguments(method.GetParameters(), args, out object[] converted))
            {
                attempts += "Argument conversion failed for " + method + "; ";
                continue;
            }

            try
            {
                object result = method.Invoke(target, converted);
                if (method.ReturnType == typeof(void))
                {
                    reason = "Executed void overload " + method + ".";
                    return true;
                }

                if (result == null)
                {
                    attempts += "Overload returned null: " + method + "; ";
                    continue;
                }

                Type resultType = result.GetType();
                PropertyInfo failureProperty = resultType.GetProperty("Failure", BindingFlags.Instance | BindingFlags.Public);
                if (failureProperty?.PropertyType == typeof(bool))
                {
                    bool failed = (bool)(failureProperty.GetValue(result) ?? false);
                    if (failed)
                    {
                        // CheckError is called only to get the error's exception text into the
                        // attempt log; its throwing never counts as success.
                        MethodInfo checkError = resultType.GetMethod("CheckError", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                        if (checkError == null)
                        {
                            attempts += "Result failure without CheckError on " + resultType.FullName + "; ";
                            continue;
                        }

                        try
                        {
                            checkError.Invoke(result, null);
                        }
                        catch (TargetInvocationException tex) when (tex.InnerException != null)
                        {
                            attempts += "CheckError threw " + tex.InnerException.GetType().Name + ": " + tex.InnerException.Message + "; ";
                            continue;
                        }

                        // Even when CheckError returns normally, a Failure value of true keeps the
                        // overload counted as failed.
                        attempts += "Result reported failure but CheckError did not throw on " + resultType.FullName + "; ";
                        continue;
                    }
                }

                reason = "Executed overload " + method + ".";
                return true;
            }
            catch (TargetInvocationException tex) when (tex.InnerException != null)
            {
                attempts += "Overload threw " + tex.InnerException.GetType().Name + ": " + tex.InnerException.Message + "; ";
            }
            catch (Exception ex)
            {
                attempts += "Overload threw " + ex.GetType().Name + ": " + ex.Message + "; ";
            }
        }

        // Every loop path either returns or appends to attempts, so once an overload was found the
        // reason is never empty.
        reason = foundOverload ? attempts.Trim() : "No public overload named " + name + " with " + args.Length + " arguments was found.";
        return false;
    }

    /// <summary>
    /// Assumes the parameter count equals the argument count, which both callers filter on. Any
    /// conversion exception marks the overload as unusable instead of propagating.
    /// </summary>
    private static bool TryConvertArguments(ParameterInfo[] parameters, object[] args, out object[] converted)
    {
        converted = new object[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            try
            {
                converted[i] = ConvertForMember(parameters[i].ParameterType, args[i]);
            }
            catch
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A writable property is preferred over a public field, and a missing member is silently
    /// ignored. Targets are boxed structs, so writes change the box in place, which is why nested
    /// structs are written back after being filled.
    /// </summary>
    private static void Set(object target, string name, object value)
    {
        PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property != null && property.CanWrite)
        {
            property.SetValue(target, ConvertForMember(property.PropertyType, value));
            return;
        }

        FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public);
        if (field != null)
        {
            field.SetValue(target, ConvertForMember(field.FieldType, value));
        }
    }

    /// <summary>
    /// Returns the member's value and its declared type. memberType stays null when there is no
    /// public property or field with that name.
    /// </summary>
    private static object Get(object target, string name, out Type memberType)
    {
        PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property != null)
        {
            memberType = property.PropertyType;
            return property.GetValue(target);
        }

        FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public);
        if (field != null)
        {
            memberType = field.FieldType;
            return field.GetValue(target);
        }

        memberType = null;
        return null;
    }

    /// <summary>
    /// Conversions are tried in order: null is passed through, then assignable values, then
    /// RawBool, then enums, then the listed primitives, then ChangeType. For example, an int 30 for
    /// a uint member becomes Convert.ToUInt32(30).
    /// </summary>
    private static object ConvertForMember(Type targetType, object value)
    {
        if (value == null) return null;
        Type nullableUnderlyingType = Nullable.GetUnderlyingType(targetType);
        Type valueType = value.GetType();
        Type effectiveType = nullableUnderlyingType ?? targetType;
        if (effectiveType.IsAssignableFrom(valueType))
        {
            return value;
        }

        // RawBool is matched by full name or by simple name, so any type named RawBool takes this
        // path.
        if (string.Equals(effectiveType.FullName, "SharpGen.Runtime.RawBool", StringComparison.Ordinal) || string.Equals(effectiveType.Name, "RawBool", StringComparison.Ordinal))
        {
            return CreateRawBool(effectiveType, Convert.ToBoolean(value, CultureInfo.InvariantCulture));
        }

        if (effectiveType.IsEnum)
        {
            if (value is string s)
            {
                return Enum.Parse(effectiveType, s, ignoreCase: true);
            }
            // A numeric enum value goes through UInt64, so a negative number throws
            // OverflowException, which TryConvertArguments turns into a skipped overload.
            return Enum.ToObject(effectiveType, Convert.ToUInt64(value, CultureInfo.InvariantCulture));
        }

        if (effectiveType == typeof(uint)) return Convert.ToUInt32(value, CultureInfo.InvariantCulture);
        if (effectiveType == typeof(int)) return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        if (effectiveType == typeof(ulong)) return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
        if (effectiveType == typeof(long)) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        if (effectiveType == typeof(bool)) return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        if (effectiveType == typeof(float)) return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        if (effectiveType == typeof(double)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);

        return Convert.ChangeType(value, effectiveType, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries an implicit conversion from bool, then a bool constructor, then an int constructor. As
    /// a last resort it creates a default instance and sets its first bool, int or uint field,
    /// public or not, and throws if none exists.
    /// </summary>
    private static object CreateRawBool(Type rawBoolType, bool value)
    {
        MethodInfo implicitOp = rawBoolType.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == rawBoolType && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(bool));
        if (implicitOp != null) return implicitOp.Invoke(null, new object[] { value });

        ConstructorInfo boolCtor = rawBoolType.GetConstructor(new[] { typeof(bool) });
        if (boolCtor != null) return boolCtor.Invoke(new object[] { value });

        ConstructorInfo intCtor = rawBoolType.GetConstructor(new[] { typeof(int) });
        if (intCtor != null) return intCtor.Invoke(new object[] { value ? 1 : 0 });

        object instance = Activator.CreateInstance(rawBoolType);
        foreach (FieldInfo field in rawBoolType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (field.FieldType == typeof(bool))
            {
                field.SetValue(instance, value);
                return instance;
            }

            if (field.FieldType == typeof(int))
            {
                field.SetValue(instance, value ? 1 : 0);
                return instance;
            }

            if (field.FieldType == typeof(uint))
            {
                field.SetValue(instance, value ? 1u : 0u);
                return instance;
            }
        }

        throw new InvalidOperationException("Cannot create SharpGen RawBool value for D3D11 video processor stream.");
    }

    /// <summary>
    /// Sets the first candidate name that exists in the member's enum, compared case-insensitively.
    /// A missing member, a non-enum member or no matching name leaves the target unchanged.
    /// </summary>
    private static void SetEnum(object target, string name, params string[] candidates)
    {
        Type type = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.PropertyType ??
                    target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public)?.FieldType;
        if (type == null || !type.IsEnum) return;

        string[] values = Enum.GetNames(type);
        foreach (string candidate in candidates)
        {
            if (values.Any(x => string.Equals(x, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                Set(target, name, Enum.Parse(type, candidate, ignoreCase: true));
                return;
            }
        }
    }

    /// <summary>
    /// Creates a fresh instance of the member's type, sets Numerator and Denominator, and writes it
    /// back. Because Set ignores missing members, a type without those members is written with its
    /// defaults.
    /// </summary>
    private static void SetRational(object target, string name, uint numerator, uint denominator)
    {
        Type type = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.PropertyType ??
                    target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public)?.FieldType;
        if (type == null) return;
        object rational = Activator.CreateInstance(type);
        if (rational == null) return;
        Set(rational, "Numerator", numerator);
        Set(rational, "Denominator", denominator);
        Set(target, name, rational);
    }

    /// <summary>
    /// Reads the nested Texture2D value, which for a struct is a boxed copy, or creates one when it
    /// is null. It then sets the slices and assigns the copy back, because changing the copy alone
    /// would leave target unchanged.
    /// </summary>
    private static void SetTexture2DUnion(object target, uint mipSlice, uint arraySlice, bool includeArraySlice)
    {
        object texture2d = Get(target, "Texture2D", out Type type);
        if (texture2d == null && type != null)
        {
            texture2d = Activator.CreateInstance(type);
        }
        if (texture2d == null) return;
        Set(texture2d, "MipSlice", mipSlice);
        if (includeArraySlice) Set(texture2d, "ArraySlice", arraySlice);
        Set(target, "Texture2D", texture2d);
    }
}
