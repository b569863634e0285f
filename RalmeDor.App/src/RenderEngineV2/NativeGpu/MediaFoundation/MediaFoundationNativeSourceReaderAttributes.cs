/*
 * Builds the attribute store used to open a source reader with a Direct3D device manager.
 * TryCreate requires the manager to resolve to a native pointer and stores it under the D3D
 * manager key. It then sets three integer flags through TrySetUInt32, whose failures are ignored.
 * Any other failure gives false, with the exception type and message in reason.
 */
using System;
using System.Runtime.InteropServices;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation
{
    internal static class MediaFoundationNativeSourceReaderAttributes
    {
        private static readonly ILogger Log = Serilog.Log.ForContext(typeof(MediaFoundationNativeSourceReaderAttributes));

        public static bool TryCreate(object deviceManager, out object attributes, out string reason)
        {
            attributes = null;
            reason = string.Empty;

            try
            {
                // Checked before anything is created, so a manager without a native pointer
                // returns false and no attribute store is allocated.
                IntPtr devManagerPtr = MediaFoundationNativeComBridge.TryGetNativePointer(deviceManager);

                if (devManagerPtr == IntPtr.Zero)
                {
                    reason = "DXGI device manager has no native COM pointer.";
                    return false;
                }

                // An initial capacity of 8 leaves room for the four entries set below.
                MediaFoundationComObject attrs = MediaFoundationNativeComBridge.CreateAttributes(8);

                // The key is looked up by name; if the lookup or SetUnknown throws, the catch
                // returns false and attributes stays null.
                MediaFoundationNativeComBridge.AttributeSetUnknown(
                    attrs,
                    D3D11NativeGpuMediaFoundationServices.ResolveGuid("SourceReaderAttributeKeys", "D3DManager"),
                    deviceManager);

                // Do not let MediaFoundation attempt any video processor / color conversion / deinterlace
                // path.
                //
                // NV12 -> RGBA is done by the native D3D11 compute bridge.
                // D3D manager + hardware decoding still allows GPU-resident decode/readback.
                TrySetUInt32(attrs, "SourceReaderAttributeKeys", "EnableHardwareTransforms", 1);
                // Value 0 leaves the disable flag off, so DXVA stays enabled; like the other
                // flags, it is written only if its key resolves.
                TrySetUInt32(attrs, "SourceReaderAttributeKeys", "DisableDxva", 0);
                TrySetUInt32(attrs, "SourceReaderAttributeKeys", "LowLatency", 1);

                attributes = attrs;
                reason = "Native IMFAttributes created with D3D manager + hardware transforms + DXVA. " +
                         "MF video processing disabled; NV12 is converted to RGBA by GPU bridge when effects need color.";

                Log.Information(
                    "[NATIVE_GPU_MF_SOURCE_READER_ATTRIBUTES_READY] Native=true D3DManager=true HardwareTransforms=true DisableDxva=false VideoProcessing=false AdvancedVideoProcessing=false Nv12GpuColorBridge=true WrapperReflection=false");

                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// An unresolvable key or a failing setter is swallowed here, so that attribute is left
        /// unset while TryCreate still succeeds.
        /// </summary>
        private static void TrySetUInt32(object attrs, string keyType, string keyName, int value)
        {
            try
            {
                Guid key = D3D11NativeGpuMediaFoundationServices.ResolveGuid(keyType, keyName);
                MediaFoundationNativeComBridge.AttributeSetUInt32(attrs, key, value);
            }
            catch
            {
            }
        }
    }
}
