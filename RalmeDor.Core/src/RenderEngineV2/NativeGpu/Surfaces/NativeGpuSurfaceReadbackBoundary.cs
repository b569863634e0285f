/*
 * Turns a native GPU surface back into a CPU RawFrame through a globally registered readback
 * bridge. A factory is registered under a lock, and a later registration replaces an earlier one.
 * TryMaterializeRawFrame creates one bridge per call, turns every failure into a reason string and
 * disposes the bridge afterwards. MaterializeRawFrame holds the rules: the frame must allow CPU
 * readback and the bridge must accept it.
 */
using RalmeDor.Core.RenderEngineV2.Frames;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public static class NativeGpuSurfaceReadbackBoundary
{
    private static readonly object Gate = new();

    private static Func<INativeGpuSurfaceReadbackBridge>? BridgeFactory;
    private static string BridgeFactoryName = string.Empty;

    public static void RegisterBridgeFactory(
        Func<INativeGpuSurfaceReadbackBridge> factory,
        string name)
    {
        if (factory == null)
            throw new ArgumentNullException(nameof(factory));

        // The factory and its name are swapped together under Gate, so a reader never pairs one
        // factory with another's name.
        lock (Gate)
        {
            BridgeFactory = factory;
            BridgeFactoryName = string.IsNullOrWhiteSpace(name)
                ? "unknown"
                : name.Trim();
        }
    }

    public static bool TryMaterializeRawFrame(
        NativeGpuSurfaceFrame frame,
        string boundaryName,
        out RawFrame? rawFrame,
        out string reason)
    {
        rawFrame = null;
        reason = string.Empty;

        if (frame == null)
        {
            reason = "FrameNull";
            return false;
        }

        Func<INativeGpuSurfaceReadbackBridge>? factory;
        string name;

        // Only the snapshot is taken under the lock. The factory runs outside it, so a slow bridge
        // does not block registration.
        lock (Gate)
        {
            factory = BridgeFactory;
            name = BridgeFactoryName;
        }

        if (factory == null)
        {
            reason = "NoNativeGpuSurfaceReadbackBridgeFactoryRegistered";
            return false;
        }

        INativeGpuSurfaceReadbackBridge? bridge = null;

        try
        {
            bridge = factory();

            if (bridge == null)
            {
                reason = "ReadbackBridgeFactoryReturnedNull:" + name;
                return false;
            }

            // Exceptions thrown here become a false result with the exception type and message as
            // the reason. This includes the forbidden and unavailable errors from
            // MaterializeRawFrame.
            rawFrame = MaterializeRawFrame(frame, bridge, boundaryName);
            reason = "ReadbackBridge=" + name;
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
        finally
        {
            // This runs on every path after the factory call, so each attempt's bridge is disposed
            // when it implements IDisposable.
            if (bridge is IDisposable disposable)
                disposable.Dispose();
        }
    }

    public static RawFrame MaterializeRawFrame(
        NativeGpuSurfaceFrame frame,
        INativeGpuSurfaceReadbackBridge bridge,
        string boundaryName)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        if (bridge == null)
            throw new ArgumentNullException(nameof(bridge));

        // A blank boundary name becomes "LegacyRawFrameBoundary", both in the error messages and
        // in the bridge call.
        var safeBoundaryName = string.IsNullOrWhiteSpace(boundaryName)
            ? "LegacyRawFrameBoundary"
            : boundaryName.Trim();

        if (!frame.AllowsCpuReadback)
        {
            throw new InvalidOperationException(
                $"[NATIVE_GPU_SURFACE_READBACK_FORBIDDEN] Boundary={safeBoundaryName} " +
                $"Frame={frame.Metadata.FrameId:N}");
        }

        if (!bridge.CanReadback(frame, out var unavailableReason))
        {
            throw new InvalidOperationException(
                $"[NATIVE_GPU_SURFACE_READBACK_UNAVAILABLE] Boundary={safeBoundaryName} " +
                $"Reason={unavailableReason}");
        }

        // The acceptance counter is bumped before the readback itself runs, so a readback that
        // then throws has still been counted.
        GpuResourceSurfaceCounters.NativeSurfaceContractFrameAccepted(
            frame.CanEncoderRead,
            readbackBridge: true);

        return bridge.ReadbackToRawFrame(frame, safeBoundaryName);
    }
}
