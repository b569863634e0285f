/*
 * Thin layer over MediaFoundationNativeComBridge for the writing side. TryCreate builds a sink
 * writer and reports failure through a bool and reason instead of an exception, logging on
 * success. WriteSample forwards a raw sample pointer to the bridge.
 */
using System;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation
{
    internal static class MediaFoundationNativeSinkWriterBridge
    {
        private static readonly ILogger Log = Serilog.Log.ForContext(typeof(MediaFoundationNativeSinkWriterBridge));

        /// <summary>
        /// Any exception from creation becomes reason as type name plus message, and sinkWriter
        /// stays null. The log records whether attributes resolved to a nonzero pointer.
        /// </summary>
        public static bool TryCreate(string outputPath, object attributes, out object sinkWriter, out string reason)
        {
            sinkWriter = null;
            reason = string.Empty;

            try
            {
                sinkWriter = MediaFoundationNativeComBridge.CreateSinkWriter(outputPath, attributes);
                reason = "SinkWriter created through native mfreadwrite.dll.";

                Log.Information(
                    "[NATIVE_GPU_MF_SINK_WRITER_READY] Native=true Attributes={HasAttributes} Output={Output} WrapperReflection=false",
                    MediaFoundationNativeComBridge.TryGetNativePointer(attributes) != IntPtr.Zero,
                    outputPath);

                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Unlike TryCreate, this throws: a zero samplePtr, an unresolvable writer or a failing
        /// HRESULT raise InvalidOperationException.
        /// </summary>
        public static void WriteSample(
            object sinkWriter,
            int streamIndex,
            IntPtr samplePtr)
        {
            MediaFoundationNativeComBridge.SinkWriterWriteSample(
                sinkWriter,
                streamIndex,
                samplePtr);
        }
    }
}
