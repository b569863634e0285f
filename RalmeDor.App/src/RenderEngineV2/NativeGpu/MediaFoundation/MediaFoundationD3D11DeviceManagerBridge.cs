/*
 * Connects a Vortice Direct3D 11 device to Media Foundation and builds the attribute stores that
 * readers and writers need to use it. TryCreate checks the device and service availability, then
 * TryCreateViaMfPlat calls MFCreateDXGIDeviceManager and binds the device by calling ResetDevice
 * through the raw vtable. Ownership of the native manager pointer passes from a local pointer to a
 * wrapper and then to the bridge instance, so each failure point releases exactly what is still
 * held. The bridge keeps the wrapped manager and its reset token, and Dispose releases them.
 */
using System.Runtime.InteropServices;
using Serilog;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

/// <summary>
/// Vortice.Direct3D11.ID3D11Device -> IMFDXGIDeviceManager bridge.
///
/// The manager is created with MFCreateDXGIDeviceManager from mfplat.dll, and
/// IMFDXGIDeviceManager.ResetDevice is called directly through vtable slot 7, passing Vortice's raw
/// ID3D11Device pointer.
/// </summary>
internal sealed class MediaFoundationD3D11DeviceManagerBridge : IDisposable
{
    private static readonly ILogger Log = global::Serilog.Log.ForContext<MediaFoundationD3D11DeviceManagerBridge>();
    /// <summary>
    /// Counted from the start of the vtable, so the three IUnknown methods take slots 0 to 2; the
    /// byte offset is IntPtr.Size times this, which is 56 on a 64-bit process.
    /// </summary>
    private const int IMFDXGIDeviceManager_ResetDevice_VTableIndex = 7;

    /// <summary>
    /// Native ResetDevice signature: the manager's own pointer, the raw device pointer and the
    /// reset token, returning an HRESULT where negative means failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ResetDeviceNativeDelegate(nint self, nint d3dDevice, int resetToken);

    /// <summary>
    /// On success, writes the new manager's COM pointer and the token that must later be passed to
    /// ResetDevice.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateDXGIDeviceManager(out int resetToken, out nint manager);

    /// <summary>
    /// A MediaFoundationComObject that owns the native manager pointer; the constructor rejects
    /// null.
    /// </summary>
    private readonly object _manager;
    private readonly int _resetToken;
    /// <summary>
    /// Disposed after the manager; the only creation path shown passes null, so DxgiDevice is null
    /// for bridges built here.
    /// </summary>
    private readonly IDisposable? _lifetimeAnchor;

    /// <summary>
    /// The attribute store is built from the wrapped manager by
    /// MediaFoundationNativeSourceReaderAttributes, and there is no managed fallback.
    /// </summary>
    public object CreateSourceReaderAttributes()
    {
        // When the manager is the real native IMFDXGIDeviceManager created
        // by mfplat.dll, source reader attributes must stay native COM.
        if (MediaFoundationNativeSourceReaderAttributes.TryCreate(_manager, out object? nativeAttributes, out string reason)
            && nativeAttributes != null)
        {
            return nativeAttributes;
        }

        // The failure is logged with the helper's reason and null is returned, so the caller must
        // check the result.
        Log.Warning(
            "[NATIVE_GPU_MF_SOURCE_READER_ATTRIBUTES_NATIVE_FAILED] Reason={Reason} Action=RejectNativeSurfaceDecodeRatherThanWrapperFallback",
            reason);

        return null!;
    }

    /// <summary>
    /// Builds a sink writer attribute store with room for 8 entries, holding the manager and
    /// settings that enable hardware transforms and disable low latency. Each key is set by name
    /// through a helper, and any exception while creating or filling the store returns null.
    /// </summary>
    public object? CreateSinkWriterAttributes()
    {
                try
                {
                        MediaFoundationComObject attrs = MediaFoundationNativeComBridge.CreateAttributes(8);
                        MediaFoundationReflectionUtils.TrySetUnknown(attrs, "SinkWriterAttributeKeys", "D3DManager", _manager);
                        MediaFoundationReflectionUtils.TrySetInt32(attrs, "SinkWriterAttributeKeys", "HardwareTransforms", 1);
                        MediaFoundationReflectionUtils.TrySetInt32(attrs, "SinkWriterAttributeKeys", "LowLatency", 0);
                        MediaFoundationReflectionUtils.TrySetInt32(attrs, "SinkWriterAttributeKeys", "ReadwriteEnableHardwareTransforms", 1);
                        return attrs;
                }
        catch
        {
            return null;
        }
    }

    private MediaFoundationD3D11DeviceManagerBridge(object manager, int resetToken, IDisposable? lifetimeAnchor)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _resetToken = resetToken;
        _lifetimeAnchor = lifetimeAnchor;
    }

    public object Manager => _manager;

    public int ResetToken => _resetToken;

    public IDisposable? DxgiDevice => _lifetimeAnchor;

    /// <summary>
    /// Checks run in order: the device must be present with a live native pointer, the Media
    /// Foundation services must be available, and then the mfplat path must succeed. On every
    /// failure bridge stays null and reason explains why.
    /// </summary>
    public static bool TryCreate(ID3D11Device device, out MediaFoundationD3D11DeviceManagerBridge? bridge, out string reason)
    {
        bridge = null;
        reason = string.Empty;

        if (device == null || device.NativePointer == nint.Zero)
        {
            reason = "D3D11 device is null or disposed.";
            return false;
        }

        // IsAvailable writes its own reason, which is returned unchanged.
        if (!D3D11NativeGpuMediaFoundationServices.IsAvailable(out reason))
        {
            return false;
        }

        if (TryCreateViaMfPlat(device, out bridge, out reason))
        {
            return true;
        }

        // Prefixed so callers can tell this failure apart from the two earlier checks.
        reason = "MFCreateDXGIDeviceManager native path failed for Vortice D3D11 device: " + reason;
        return false;
    }

    /// <summary>
    /// Releases the manager wrapper through a helper, then the lifetime anchor if there is one.
    /// </summary>
    public void Dispose()
    {
        MediaFoundationReflectionUtils.TryDispose(_manager);
        _lifetimeAnchor?.Dispose();
    }

    /// <summary>
    /// Each pointer and the vtable entry are null-checked before the call, so a bad pointer gives a
    /// reason string rather than a native fault. Any managed exception is also turned into false
    /// with a reason.
    /// </summary>
    private static bool TryResetDeviceNative(nint managerPtr, nint d3dDevicePtr, int token, out string reason)
    {
        reason = string.Empty;
        if (managerPtr == nint.Zero)
        {
            reason = "Native IMFDXGIDeviceManager pointer is null.";
            return false;
        }

        if (d3dDevicePtr == nint.Zero)
        {
            reason = "Native ID3D11Device pointer is null.";
            return false;
        }

        try
        {
            // The first pointer-sized field of a COM object is its vtable pointer.
            nint vtable = Marshal.ReadIntPtr(managerPtr);
            if (vtable == nint.Zero)
            {
                reason = "IMFDXGIDeviceManager vtable is null.";
                return false;
            }

            nint functionPtr = Marshal.ReadIntPtr(vtable, IntPtr.Size * IMFDXGIDeviceManager_ResetDevice_VTableIndex);
            if (functionPtr == nint.Zero)
            {
                reason = "IMFDXGIDeviceManager.ResetDevice function pointer is null.";
                return false;
            }

            // Turns the raw function pointer into a callable stdcall delegate; the manager pointer
            // goes in as the explicit first argument.
            var resetDevice = Marshal.GetDelegateForFunctionPointer<ResetDeviceNativeDelegate>(functionPtr);
            int hr = resetDevice(managerPtr, d3dDevicePtr, token);
            if (hr < 0)
            {
                Exception? ex = Marshal.GetExceptionForHR(hr);
                // Formats the HRESULT as eight hex digits and adds the message of the matching
                // exception, if any.
                reason = "Native IMFDXGIDeviceManager.ResetDevice failed HRESULT=0x" + hr.ToString("X8") + " " + (ex?.Message ?? string.Empty);
                return false;
            }

            reason = "Native IMFDXGIDeviceManager.ResetDevice OK with Vortice ID3D11Device pointer.";
            return true;
        }
        catch (Exception ex)
        {
            reason = "Native IMFDXGIDeviceManager.ResetDevice threw " + ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// rawManager and comWrapper each hold ownership only until it is handed to the next holder,
    /// and each handoff sets them to zero or null. The finally block then disposes or releases only
    /// what was never handed on, which covers both a failed ResetDevice and a throw partway
    /// through.
    /// </summary>
    private static bool TryCreateViaMfPlat(ID3D11Device d3dDevice, out MediaFoundationD3D11DeviceManagerBridge? bridge, out string reason)
    {
        bridge = null;
        reason = string.Empty;
        nint rawManager = nint.Zero;
        object? comWrapper = null;

        try
        {
            int hr = MFCreateDXGIDeviceManager(out int resetToken, out rawManager);
            if (hr < 0)
            {
                reason = "MFCreateDXGIDeviceManager HRESULT=0x" + hr.ToString("X8") + " " + (Marshal.GetExceptionForHR(hr)?.Message ?? string.Empty);
                return false;
            }

            if (rawManager == nint.Zero)
            {
                reason = "MFCreateDXGIDeviceManager returned a null IMFDXGIDeviceManager pointer.";
                return false;
            }

            // The device is bound before wrapping, so a manager with no device never reaches the
            // bridge.
            if (!TryResetDeviceNative(rawManager, d3dDevice.NativePointer, resetToken, out string resetReason))
            {
                reason = resetReason;
                return false;
            }

            // The wrapper now owns the reference, so the local pointer is cleared to keep finally
            // from releasing it a second time.
            comWrapper = new MediaFoundationComObject(rawManager, "IMFDXGIDeviceManager", ownsPointer: true);
            rawManager = nint.Zero;

            // The bridge now owns the wrapper.
            bridge = new MediaFoundationD3D11DeviceManagerBridge(comWrapper, resetToken, lifetimeAnchor: null);
            comWrapper = null;
            reason = "D3D11 MediaFoundation device manager created through mfplat.dll with Vortice ID3D11Device reset.";
            Log.Information(
                "[NATIVE_GPU_MF_D3D11_MANAGER_READY] Backend=MFCreateDXGIDeviceManager ResetToken={ResetToken} Manager={ManagerType} Reset=VorticeID3D11Device WrapperReflection=false",
                resetToken,
                bridge.Manager.GetType().FullName);
            return true;
        }
        catch (DllNotFoundException ex)
        {
            reason = "mfplat.dll not found: " + ex.Message;
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            reason = "MFCreateDXGIDeviceManager entry point not found: " + ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            reason = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
        finally
        {
            if (comWrapper != null)
            {
                MediaFoundationReflectionUtils.TryDispose(comWrapper);
            }

            if (rawManager != nint.Zero)
            {
                Marshal.Release(rawManager);
            }
        }
    }
}
