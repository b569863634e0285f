/*
 * Runs a pose model through ONNX Runtime on a single frame and returns 17 keypoints normalized to
 * that frame. The frame can come from an image, a video file, an OpenCV matrix or a raw RGBA
 * buffer. Each entry point first passes a gate driven by an environment variable, an AppContext
 * switch and the frame size. It then creates one inference session on first use under _gate,
 * builds a 192x192 letterboxed tensor in the element type and layout read from the model's input
 * metadata, and runs it under _inferenceGate. Outputs are mapped back to source coordinates
 * through a PoseLetterboxTransform, and every failure returns false with a fallback result and a
 * reason instead of throwing.
 */
using OpenCvSharp;
using Serilog;
using RalmeDor.Core.Media.Evidence;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RalmeDor.App.Features.MediaEvidence.Pose;

/// <summary>
/// Holds the loaded session and the input name, element type, layout and provider name, all set
/// once by TryEnsureSession and read by every later analysis call.
/// </summary>
internal sealed class LocalPoseKeypointProvider : IDisposable
{
    /// <summary>
    /// One logger tagged with this type, shared by all instances and static helpers.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext<LocalPoseKeypointProvider>();
    /// <summary>
    /// With its default thread-safe mode, Lazy builds the shared instance only once even when
    /// several threads reach Shared at the same moment, so the model file is loaded once per
    /// process.
    /// </summary>
    private static readonly Lazy<LocalPoseKeypointProvider> Lazy = new(() => new LocalPoseKeypointProvider());

    /// <summary>
    /// Side of the square model input. Tensor shapes, letterbox math and the 192-space coordinate
    /// fallback in ParseValues all depend on it, so it must match the model's expected input.
    /// </summary>
    private const int InputSize = 192;
    /// <summary>
    /// Guards session creation and the load-state fields, which keeps the one-time model load apart
    /// from the lock that serializes inference runs.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serializes session Run calls and the parsing of their outputs, so concurrent callers never
    /// share the session at the same moment.
    /// </summary>
    private readonly object _inferenceGate = new();
    /// <summary>
    /// Stays null until a load succeeds; once set, it is only released by Dispose.
    /// </summary>
    private InferenceSession? _session;
    private string _inputName = string.Empty;
    /// <summary>
    /// Starts as Float and is replaced from the model metadata; BuildInput picks a converter from
    /// it.
    /// </summary>
    private TensorElementType _inputType = TensorElementType.Float;
    /// <summary>
    /// True when the model input is four-dimensional with 3 in the second slot, meaning
    /// channels-first; every other shape is filled as channels-last.
    /// </summary>
    private bool _inputNchw;
    /// <summary>
    /// Makes the model load a one-shot attempt: after a failure, later calls return the cached
    /// reason without touching the disk again.
    /// </summary>
    private bool _loadAttempted;
    private string _loadFailure = string.Empty;
    /// <summary>
    /// Reads "Uninitialized" until a load succeeds, then "CPU" or "DirectML"; IsGpuProviderActive
    /// and log lines depend on it.
    /// </summary>
    private string _executionProvider = "Uninitialized";

    public static LocalPoseKeypointProvider Shared => Lazy.Value;
    public string ExecutionProvider => _executionProvider;
    public bool IsGpuProviderActive => _executionProvider.Equals("DirectML", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Analyzes one representative frame of a media file: the middle of a video longer than half a
    /// second, otherwise its first frame, or the whole image for stills.
    /// </summary>
    public bool TryAnalyze(MediaEvidenceMap map, out LocalPoseDetectionResult result)
    {
        // Sets a fallback first so the out value is assigned on every early return; the reason
        // says the map is missing even when only the file is absent.
        result = LocalPoseDetectionResult.Fallback(map?.SourcePath ?? string.Empty, "Missing media map.");
        if (map is null || string.IsNullOrWhiteSpace(map.SourcePath) || !File.Exists(map.SourcePath))
        {
            return false;
        }

        // Passes no frame size, so the small-frame allowance never applies here; whole-file
        // analysis runs only when the environment variable or the AppContext switch opts in.
        if (ShouldSkipUnsafeFrameInference(map.SourcePath, 0.0, out string skipReason))
        {
            result = LocalPoseDetectionResult.Fallback(map.SourcePath, skipReason);
            Log.Information("[LOCAL_POSE_ONNX_SAFETY_SKIP] Source={Source} Reason={Reason}", Path.GetFileName(map.SourcePath), skipReason);
            return false;
        }

        // Loads the model on the first call; later calls return at once, either with the ready
        // session or with the cached load failure.
        if (!TryEnsureSession(out string failure))
        {
            result = LocalPoseDetectionResult.Fallback(map.SourcePath, failure);
            return false;
        }

        try
        {
            using Mat? source = LoadSourceFrame(map, out double sampleTime);
            // A video that cannot be opened or read, or an unreadable image, yields null or an
            // empty matrix and ends in a fallback.
            if (source is null || source.Empty())
            {
                result = LocalPoseDetectionResult.Fallback(map.SourcePath, "Pose source frame unavailable.");
                return false;
            }

            using Mat rgb = ToRgb(source);
            using Mat input = PrepareLetterboxInput(rgb, out PoseLetterboxTransform transform);
            // The tensor is built outside the inference lock, so only the model run itself is
            // serialized.
            IReadOnlyCollection<NamedOnnxValue> feeds = BuildInput(input);
            List<LocalPoseKeypoint> parsed;
            // Parsing stays inside the lock because the output values are disposed when the using
            // block ends, so they must be copied out first.
            lock (_inferenceGate)
            {
                using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = _session!.Run(feeds);
                // Only the first model output is read; any further outputs are ignored.
                DisposableNamedOnnxValue? firstOutput = System.Linq.Enumerable.FirstOrDefault(outputs);
                parsed = ParseFirstOutput(firstOutput, transform);
            }
            // An output with fewer than 51 values, or one that is neither float nor double, parses
            // to an empty list and is treated as no detection.
            if (parsed.Count == 0)
            {
                result = LocalPoseDetectionResult.Fallback(map.SourcePath, "Pose model returned no keypoints.");
                return false;
            }

            // Width and height are those of the decoded frame, the same size that the keypoint
            // normalization refers to.
            result = new LocalPoseDetectionResult
            {
                ModelBacked = true,
                SourcePath = map.SourcePath,
                SampleTimeSeconds = sampleTime,
                SourceWidth = source.Width,
                SourceHeight = source.Height,
                Reason = "MoveNet Lightning local ONNX pose evidence."
            };
            result.Keypoints.AddRange(parsed);
            Log.Information("[LOCAL_POSE_OK] Source={Source} Time={Time:0.000} Keypoints={Count}", Path.GetFileName(map.SourcePath), sampleTime, parsed.Count);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from decoding, preprocessing or inference is turned into a fallback
            // that names only the exception type, and the full exception is logged.
            result = LocalPoseDetectionResult.Fallback(map.SourcePath, "Pose inference failed: " + ex.GetType().Name);
            Log.Warning(ex, "[LOCAL_POSE_FALLBACK] Source={Source}", Path.GetFileName(map.SourcePath));
            return false;
        }
    }

    /// <summary>
    /// Overload with a size of zero, which skips unless the environment variable or switch enables
    /// inference.
    /// </summary>
    private static bool ShouldSkipUnsafeFrameInference(
        string sourcePath,
        double sampleTimeSeconds,
        out string reason)
    {
        return ShouldSkipUnsafeFrameInference(sourcePath, sampleTimeSeconds, 0, 0, out reason);
    }

    private static bool ShouldSkipUnsafeFrameInference(
        string sourcePath,
        double sampleTimeSeconds,
        int frameWidth,
        int frameHeight,
        out string reason)
    {
        // The environment variable wins over everything else. "0" or "false" blocks even small
        // frames, "1" or "true" allows any size, and any other value falls through to the switch
        // and size checks.
        string? env = Environment.GetEnvironmentVariable("OBVOVO_ENABLE_UNSAFE_LOCAL_POSE_ONNX");
        if (string.Equals(env, "0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(env, "false", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Local pose ONNX inference disabled by OBVOVO_ENABLE_UNSAFE_LOCAL_POSE_ONNX=0.";
            return true;
        }

        if (string.Equals(env, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(env, "true", StringComparison.OrdinalIgnoreCase))
        {
            reason = string.Empty;
            return false;
        }

        // The AppContext switch enables inference only when it is both defined and true.
        bool enabled = AppContext.TryGetSwitch("RalmeDor.EnableUnsafeLocalPoseOnnx", out bool enabledSwitch) && enabledSwitch;
        if (enabled)
        {
            reason = string.Empty;
            return false;
        }

        // Small frames are accepted by default; full-size sources stay behind the guard.
        if (frameWidth > 0 && frameHeight > 0 && frameWidth <= 640 && frameHeight <= 960)
        {
            reason = string.Empty;
            return false;
        }

        // Reached for frames larger than 640x960, or with an unknown size, when nothing has opted
        // in; for example a 1920x1080 frame with no variable and no switch set.
        reason = "Local pose ONNX full-frame inference skipped by safety gate. Beat Lab should feed a tiny pose frame or set OBVOVO_ENABLE_UNSAFE_LOCAL_POSE_ONNX=1.";
        return true;
    }

    /// <summary>
    /// Creates the session at most once under _gate. It resolves the model path, builds the
    /// provider options, and records the input name, type and layout that tensor building needs.
    /// </summary>
    private bool TryEnsureSession(out string reason)
    {
        lock (_gate)
        {
            if (_session is not null)
            {
                reason = string.Empty;
                return true;
            }

            // Either failure path below sets _loadFailure, so a repeated call returns the same
            // reason.
            if (_loadAttempted)
            {
                reason = _loadFailure;
                return false;
            }

            // The flag is set before the attempt, so even an exception during load prevents any
            // retry.
            _loadAttempted = true;
            if (!LocalPoseModelPathResolver.TryResolve(out string modelPath, out reason))
            {
                _loadFailure = reason;
                Log.Information("[LOCAL_POSE_DISABLED] {Reason}", reason);
                return false;
            }

            try
            {
                SessionOptions options = CreateSessionOptions(out string providerName);
                _session = new InferenceSession(modelPath, options);
                _executionProvider = providerName;
                // Only the first declared input is used; a model with several inputs would get
                // just this one fed.
                KeyValuePair<string, NodeMetadata> pair = System.Linq.Enumerable.First(_session.InputMetadata);
                _inputName = pair.Key;
                _inputType = ToTensorElementType(pair.Value.ElementType);
                int[] dims = pair.Value.Dimensions;
                // For example, a [1,3,192,192] input gives NCHW, while [1,192,192,3] or a non-4D
                // shape gives NHWC.
                _inputNchw = dims is { Length: 4 } && dims[1] == 3;
                reason = string.Empty;
                Log.Information("[LOCAL_POSE_READY] Model={Model} Input={Input} Type={Type} Layout={Layout} Provider={Provider}", modelPath, _inputName, _inputType, _inputNchw ? "NCHW" : "NHWC", _executionProvider);
                return true;
            }
            catch (Exception ex)
            {
                _loadFailure = "Pose model load failed: " + ex.GetType().Name;
                reason = _loadFailure;
                Log.Warning(ex, "[LOCAL_POSE_DISABLED] Model load failed.");
                return false;
            }
        }
    }

    /// <summary>
    /// Builds conservative session options: one thread per operator and between operators,
    /// sequential execution, basic graph optimization and memory patterns off. It reports through
    /// providerName which provider will be used.
    /// </summary>
    private static SessionOptions CreateSessionOptions(out string providerName)
    {
        SessionOptions options = new()
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_BASIC,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            InterOpNumThreads = 1,
            IntraOpNumThreads = 1,
            EnableCpuMemArena = true,
            EnableMemoryPattern = false
        };

        // DirectML can access-violate natively during pose inference. Keep CPU as
        // the safe default, while allowing an explicit opt-in.
        bool directMlOptIn =
            string.Equals(Environment.GetEnvironmentVariable("OBVOVO_ENABLE_DIRECTML_POSE"), "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Environment.GetEnvironmentVariable("OBVOVO_ENABLE_DIRECTML_POSE"), "true", StringComparison.OrdinalIgnoreCase) ||
            (AppContext.TryGetSwitch("RalmeDor.EnableDirectMlPose", out bool directMlSwitch) && directMlSwitch);

        // Without an explicit "1"/"true" value or the AppContext switch, DirectML is never
        // attached.
        if (!directMlOptIn)
        {
            providerName = "CPU";
            Log.Information("[BEAT_LAB_POSE_PROVIDER_SAFE_DEFAULT] Provider=CPU Reason=DirectMLAccessViolationGuard OptIn=OBVOVO_ENABLE_DIRECTML_POSE=1");
            return options;
        }

        try
        {
            // Device 0 is the only adapter ever requested.
            options.AppendExecutionProvider_DML(0);
            providerName = "DirectML";
            Log.Information("[BEAT_LAB_POSE_GPU_PROVIDER_READY] Provider=DirectML DeviceId=0 FullFrameCpuDecode=false OptIn=true");
            return options;
        }
        catch (Exception ex)
        {
            // If attaching DirectML throws, the provider is reported as CPU and the same options
            // are returned.
            providerName = "CPU";
            Log.Warning(ex, "[BEAT_LAB_POSE_GPU_PROVIDER_FALLBACK] Provider=CPU Reason=DirectMLUnavailable");
            return options;
        }
    }

    /// <summary>
    /// Maps the CLR element type from ONNX input metadata to the tensor enum; any type not listed
    /// here, such as half or string, falls back to Float.
    /// </summary>
    private static TensorElementType ToTensorElementType(Type elementType)
    {
        if (elementType == typeof(float)) return TensorElementType.Float;
        if (elementType == typeof(double)) return TensorElementType.Double;
        if (elementType == typeof(byte)) return TensorElementType.UInt8;
        if (elementType == typeof(sbyte)) return TensorElementType.Int8;
        if (elementType == typeof(short)) return TensorElementType.Int16;
        if (elementType == typeof(ushort)) return TensorElementType.UInt16;
        if (elementType == typeof(int)) return TensorElementType.Int32;
        if (elementType == typeof(uint)) return TensorElementType.UInt32;
        if (elementType == typeof(long)) return TensorElementType.Int64;
        if (elementType == typeof(ulong)) return TensorElementType.UInt64;
        if (elementType == typeof(bool)) return TensorElementType.Bool;
        return TensorElementType.Float;
    }

    /// <summary>
    /// Returns a decoded frame and the time it was taken from. sampleTime stays -1 when a video
    /// cannot be opened, and images report 0.
    /// </summary>
    private static Mat? LoadSourceFrame(MediaEvidenceMap map, out double sampleTime)
    {
        sampleTime = -1;
        if (map.SourceKind == MediaEvidenceSourceKind.Video)
        {
            using VideoCapture capture = new(map.SourcePath, VideoCaptureAPIs.ANY);
            if (!capture.IsOpened()) return null;
            double duration = map.Video?.DurationSeconds ?? 0;
            // For example, a 10 s video is sampled at 5 s, while a 0.4 s clip is sampled at 0.
            sampleTime = duration > 0.5 ? duration * 0.5 : 0;
            double fps = capture.Get(VideoCaptureProperties.Fps);
            // Seeking uses a frame index, time multiplied by fps; when fps is missing, the read
            // starts at the current position, usually the first frame.
            if (fps > 0.01) capture.Set(VideoCaptureProperties.PosFrames, Math.Max(0, sampleTime * fps));
            Mat frame = new();
            return capture.Read(frame) && !frame.Empty() ? frame : null;
        }

        sampleTime = 0;
        // Color mode makes OpenCV return three-channel BGR for images, or an empty matrix when the
        // file cannot be decoded.
        return Cv2.ImRead(map.SourcePath, ImreadModes.Color);
    }

    /// <summary>
    /// Converts OpenCV's BGR order, or BGRA or grayscale, into three-channel RGB, the order
    /// FillTensor copies into the tensor.
    /// </summary>
    private static Mat ToRgb(Mat source)
    {
        Mat rgb = new();
        if (source.Channels() == 4) Cv2.CvtColor(source, rgb, ColorConversionCodes.BGRA2RGB);
        else if (source.Channels() == 1) Cv2.CvtColor(source, rgb, ColorConversionCodes.GRAY2RGB);
        else Cv2.CvtColor(source, rgb, ColorConversionCodes.BGR2RGB);
        return rgb;
    }

    /// <summary>
    /// Only Int32 and UInt8 get dedicated tensors; every other element type reported by the model
    /// gets a float tensor.
    /// </summary>
    private IReadOnlyCollection<NamedOnnxValue> BuildInput(Mat rgb)
    {
        if (_inputType == TensorElementType.Int32)
        {
            DenseTensor<int> tensor = FillTensor(rgb, _inputNchw, static v => v);
            return [NamedOnnxValue.CreateFromTensor(_inputName, tensor)];
        }

        if (_inputType == TensorElementType.UInt8)
        {
            DenseTensor<byte> tensor = FillTensor(rgb, _inputNchw, static v => (byte)Math.Clamp(v, 0, 255));
            return [NamedOnnxValue.CreateFromTensor(_inputName, tensor)];
        }

        // Float values keep the raw 0 to 255 range; no scaling or mean subtraction is applied.
        DenseTensor<float> f = FillTensor(rgb, _inputNchw, static v => (float)v);
        return [NamedOnnxValue.CreateFromTensor(_inputName, f)];
    }

    /// <summary>
    /// Copies a 192x192 three-channel 8-bit matrix into a batch-of-one tensor, channel by channel.
    /// It relies on PrepareLetterboxInput having produced exactly that size and type.
    /// </summary>
    private static DenseTensor<T> FillTensor<T>(Mat rgb, bool nchw, Func<int, T> convert)
    {
        DenseTensor<T> tensor = nchw
            ? new DenseTensor<T>(new[] { 1, 3, InputSize, InputSize })
            : new DenseTensor<T>(new[] { 1, InputSize, InputSize, 3 });

        for (int y = 0; y < InputSize; y++)
        {
            for (int x = 0; x < InputSize; x++)
            {
                // At<Vec3b> reads three bytes per pixel, so a matrix of another type or size would
                // be misread.
                Vec3b pixel = rgb.At<Vec3b>(y, x);
                if (nchw)
                {
                    tensor[0, 0, y, x] = convert(pixel.Item0);
                    tensor[0, 1, y, x] = convert(pixel.Item1);
                    tensor[0, 2, y, x] = convert(pixel.Item2);
                }
                else
                {
                    tensor[0, y, x, 0] = convert(pixel.Item0);
                    tensor[0, y, x, 1] = convert(pixel.Item1);
                    tensor[0, y, x, 2] = convert(pixel.Item2);
                }
            }
        }

        return tensor;
    }

    private static List<LocalPoseKeypoint> ParseFirstOutput(DisposableNamedOnnxValue? output)
    {
        if (output is null) return new List<LocalPoseKeypoint>();
        try
        {
            return ParseValues(output.AsTensor<float>().ToArray());
        }
        catch
        {
        }

        try
        {
            return ParseValues(output.AsTensor<double>().ToArray().Select(static x => (float)x).ToArray());
        }
        catch
        {
        }

        return new List<LocalPoseKeypoint>();
    }

    private static List<LocalPoseKeypoint> ParseValues(float[] values)
    {
        List<LocalPoseKeypoint> keypoints = new();
        if (values.Length < 51) return keypoints;

        // MoveNet exposes either flattened [1,1,17,3] or [1,17,3]. Scan the tail.
        int offset = values.Length - 51;
        for (int i = 0; i < 17; i++)
        {
            float y = values[offset + i * 3];
            float x = values[offset + i * 3 + 1];
            float c = values[offset + i * 3 + 2];

            // If the exported model returns 192-space coordinates, normalize without source transform.
            if (x > 1.5f || y > 1.5f)
            {
                x /= InputSize;
                y /= InputSize;
            }

            keypoints.Add(new LocalPoseKeypoint
            {
                Kind = (LocalPoseKeypointKind)i,
                XNorm = Math.Clamp(x, 0f, 1f),
                YNorm = Math.Clamp(y, 0f, 1f),
                Confidence = Math.Clamp(c, 0f, 1f)
            });
        }

        return keypoints;
    }

    /// <summary>
    /// Releases the native session; after that, the session field still references the disposed
    /// object.
    /// </summary>
    public void Dispose()
    {
        _session?.Dispose();
    }

    /// <summary>
    /// Decodes the frame nearest to sampleTimeSeconds from a video file and hands it to
    /// TryAnalyzeMat, which applies the gate and runs inference.
    /// </summary>
    public bool TryAnalyzeVideoFrame(string sourcePath, double sampleTimeSeconds, out LocalPoseDetectionResult result)
    {
        result = LocalPoseDetectionResult.Fallback(sourcePath, "Pose video frame request skipped.");
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return false;
        }

        try
        {
            using Mat? source = LoadVideoFrame(sourcePath, sampleTimeSeconds);
            // The frame is disposed by the using declaration after analysis, whatever the outcome.
            return TryAnalyzeMat(sourcePath, source, sampleTimeSeconds, out result);
        }
        catch (Exception ex)
        {
            result = LocalPoseDetectionResult.Fallback(sourcePath, "Pose video frame failed: " + ex.GetType().Name);
            Log.Warning(ex, "[LOCAL_POSE_FRAME_FALLBACK] Source={Source} Time={Time:0.000}", Path.GetFileName(sourcePath), sampleTimeSeconds);
            return false;
        }
    }

    /// <summary>
    /// Analyzes a caller-supplied matrix without taking ownership of it. The frame size decides the
    /// gate, so frames up to 640x960 pass by default.
    /// </summary>
    public bool TryAnalyzeMat(string sourcePath, Mat? source, double sampleTimeSeconds, out LocalPoseDetectionResult result)
    {
        // The result's source path stays as given, null included, until the success branch
        // replaces null with an empty string.
        result = LocalPoseDetectionResult.Fallback(sourcePath, "Pose source frame unavailable.");
        if (source is null || source.Empty())
        {
            return false;
        }

        // For example, a 480x854 frame passes the size allowance and is analyzed without any
        // opt-in.
        if (ShouldSkipUnsafeFrameInference(sourcePath, sampleTimeSeconds, source.Width, source.Height, out string skipReason))
        {
            result = LocalPoseDetectionResult.Fallback(sourcePath, skipReason);
            Log.Information("[LOCAL_POSE_ONNX_FRAME_SAFETY_SKIP] Source={Source} Time={Time:0.000} Reason={Reason}", Path.GetFileName(sourcePath), sampleTimeSeconds, skipReason);
            return false;
        }

        if (!TryEnsureSession(out string failure))
        {
            result = LocalPoseDetectionResult.Fallback(sourcePath, failure);
            return false;
        }

        try
        {
            using Mat rgb = ToRgb(source);
            using Mat input = PrepareLetterboxInput(rgb, out PoseLetterboxTransform transform);
            IReadOnlyCollection<NamedOnnxValue> feeds = BuildInput(input);
            List<LocalPoseKeypoint> parsed;
            lock (_inferenceGate)
            {
                using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = _session!.Run(feeds);
                DisposableNamedOnnxValue? firstOutput = System.Linq.Enumerable.FirstOrDefault(outputs);
                parsed = ParseFirstOutput(firstOutput, transform);
            }
            if (parsed.Count == 0)
            {
                result = LocalPoseDetectionResult.Fallback(sourcePath, "Pose model returned no keypoints for frame.");
                return false;
            }

            // A negative requested time is reported as 0.
            result = new LocalPoseDetectionResult
            {
                ModelBacked = true,
                SourcePath = sourcePath ?? string.Empty,
                SampleTimeSeconds = Math.Max(0.0, sampleTimeSeconds),
                SourceWidth = source.Width,
                SourceHeight = source.Height,
                Reason = IsGpuProviderActive
                    ? "MoveNet Lightning DirectML GPU pose frame evidence."
                    : "MoveNet Lightning local ONNX pose frame evidence."
            };
            // This value only chooses log labels; small frames are reported as coming from the
            // tiny-frame path and large ones as OpenCV frames with full-frame CPU decode.
            bool framePrepGpu = source.Width <= 640 && source.Height <= 960;
            Log.Information("[BEAT_LAB_POSE_GPU_PROOF] Provider={Provider} FrameSource={FrameSource} SampleTensor=CPU InputSize=192 Preprocess=ResizeWithPad Source={Source} Time={Time:0.000} InferenceGpu={InferenceGpu} FullFrameCpuDecode={FullFrameCpuDecode}",
                ExecutionProvider,
                framePrepGpu ? "GpuMfTinyMat" : "OpenCvMat",
                Path.GetFileName(sourcePath),
                sampleTimeSeconds,
                IsGpuProviderActive,
                !framePrepGpu);
            result.Keypoints.AddRange(parsed);
            return true;
        }
        catch (Exception ex)
        {
            result = LocalPoseDetectionResult.Fallback(sourcePath, "Pose frame inference failed: " + ex.GetType().Name);
            Log.Warning(ex, "[LOCAL_POSE_FRAME_FALLBACK] Source={Source} Time={Time:0.000}", Path.GetFileName(sourcePath), sampleTimeSeconds);
            return false;
        }
    }

    /// <summary>
    /// Opens the file with any available backend and closes it when the single frame has been read.
    /// </summary>
    private static Mat? LoadVideoFrame(string sourcePath, double sampleTimeSeconds)
    {
        using VideoCapture capture = new(sourcePath, VideoCaptureAPIs.ANY);
        if (!capture.IsOpened()) return null;
        return ReadVideoFrame(capture, sampleTimeSeconds);
    }

    /// <summary>
    /// Seeks an already open capture to a time and reads one frame; returns null when nothing could
    /// be read, leaving the capture positioned wherever the read ended.
    /// </summary>
    internal static Mat? ReadVideoFrame(VideoCapture capture, double sampleTimeSeconds)
    {
        if (capture is null || !capture.IsOpened())
        {
            return null;
        }

        double fps = capture.Get(VideoCaptureProperties.Fps);
        double frameCount = capture.Get(VideoCaptureProperties.FrameCount);
        // Duration is derived from frame count and fps, for example 300 frames at 30 fps gives 10
        // s, and is 0 when either value is unusable.
        double duration = fps > 0.01 && frameCount > 1 ? frameCount / fps : 0.0;
        // With a known duration, the time is clamped just inside the end, so a request for 12 s in
        // a 10 s clip becomes 9.999 s; otherwise only negative times are raised to 0.
        double clampedSeconds = duration > 0.1 ? Math.Clamp(sampleTimeSeconds, 0.0, Math.Max(0.0, duration - 0.001)) : Math.Max(0.0, sampleTimeSeconds);
        // Seeks by frame index when fps is known (9.999 s at 30 fps gives frame 299.97) and by
        // milliseconds otherwise.
        if (fps > 0.01) capture.Set(VideoCaptureProperties.PosFrames, Math.Max(0, clampedSeconds * fps));
        else capture.Set(VideoCaptureProperties.PosMsec, clampedSeconds * 1000.0);
        Mat frame = new();
        return capture.Read(frame) && !frame.Empty() ? frame : null;
    }

    /// <summary>
    /// Runs inference straight on a tightly packed RGBA byte buffer with no OpenCV work; the
    /// letterbox and nearest-pixel sampling are done in FillTensorFromRgba.
    /// </summary>
    public bool TryAnalyzeRgbaTensorFrame(
        string sourcePath,
        byte[] rgba,
        int width,
        int height,
        double sampleTimeSeconds,
        out LocalPoseDetectionResult result)
    {
        result = LocalPoseDetectionResult.Fallback(sourcePath, "Pose tensor frame unavailable.");
        // The buffer must hold at least width*height*4 bytes, for example 320x240 needs 307200,
        // and both sides must be positive.
        if (rgba is null || rgba.Length < Math.Max(1, width) * Math.Max(1, height) * 4 || width <= 0 || height <= 0)
        {
            return false;
        }

        if (ShouldSkipUnsafeFrameInference(sourcePath, sampleTimeSeconds, width, height, out string skipReason))
        {
            result = LocalPoseDetectionResult.Fallback(sourcePath, skipReason);
            Log.Information("[LOCAL_POSE_ONNX_FRAME_SAFETY_SKIP] Source={Source} Time={Time:0.000} Reason={Reason}", Path.GetFileName(sourcePath), sampleTimeSeconds, skipReason);
            return false;
        }

        if (!TryEnsureSession(out string failure))
        {
            result = LocalPoseDetectionResult.Fallback(sourcePath, failure);
            return false;
        }

        try
        {
            // Uses the same letterbox math as PrepareLetterboxInput, so ParseValues maps keypoints
            // back the same way for both paths.
            PoseLetterboxTransform transform = BuildTensorFrameLetterbox(width, height);
            // Any alpha byte is ignored; only R, G and B are sampled.
            IReadOnlyCollection<NamedOnnxValue> feeds = BuildInputFromRgbaTensorFrame(rgba, width, height, transform);
            List<LocalPoseKeypoint> parsed;
            lock (_inferenceGate)
            {
                using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = _session!.Run(feeds);
                DisposableNamedOnnxValue? firstOutput = System.Linq.Enumerable.FirstOrDefault(outputs);
                parsed = ParseFirstOutput(firstOutput, transform);
            }

            if (parsed.Count == 0)
            {
                result = LocalPoseDetectionResult.Fallback(sourcePath, "Pose model returned no keypoints for tensor frame.");
                return false;
            }

            result = new LocalPoseDetectionResult
            {
                ModelBacked = true,
                SourcePath = sourcePath ?? string.Empty,
                SampleTimeSeconds = Math.Max(0.0, sampleTimeSeconds),
                SourceWidth = width,
                SourceHeight = height,
                Reason = IsGpuProviderActive
                    ? "MoveNet Lightning DirectML pose evidence from D3D11 tensor-sized frame."
                    : "MoveNet Lightning CPU pose evidence from D3D11 tensor-sized frame."
            };
            result.Keypoints.AddRange(parsed);
            RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
                Log,
                "BEAT_LAB_POSE_GPU_TENSOR_BOUNDARY_V1|" + Path.GetFileName(sourcePath),
                "[BEAT_LAB_POSE_GPU_TENSOR_BOUNDARY_V1] Provider={Provider} FrameSource=D3D11VpTinyRgba Size={Width}x{Height} Tensor={Tensor}x{Tensor} SampleTensor=CPUBytes Preprocess=DirectRgbaLetterbox Source={Source} Time={Time:0.000} InferenceGpu={InferenceGpu} FullFrameCpuDecode=false OpenCvPreprocess=false",
                ExecutionProvider,
                width,
                height,
                InputSize,
                Path.GetFileName(sourcePath),
                sampleTimeSeconds,
                IsGpuProviderActive);
            return true;
        }
        catch (Exception ex)
        {
            result = LocalPoseDetectionResult.Fallback(sourcePath, "Pose tensor frame inference failed: " + ex.GetType().Name);
            Log.Warning(ex, "[LOCAL_POSE_TENSOR_FRAME_FALLBACK] Source={Source} Time={Time:0.000}", Path.GetFileName(sourcePath), sampleTimeSeconds);
            return false;
        }
    }

    /// <summary>
    /// Computes the aspect-preserving fit and centered padding for a source size, mirroring
    /// PrepareLetterboxInput without allocating a matrix; for example 1280x720 gives scale 0.15,
    /// fit 192x108 and padding 0 by 42.
    /// </summary>
    private static PoseLetterboxTransform BuildTensorFrameLetterbox(int sourceWidth, int sourceHeight)
    {
        int w = Math.Max(1, sourceWidth);
        int h = Math.Max(1, sourceHeight);
        double scale = Math.Min((double)InputSize / w, (double)InputSize / h);
        int fitW = Math.Max(1, Math.Min(InputSize, (int)Math.Round(w * scale)));
        int fitH = Math.Max(1, Math.Min(InputSize, (int)Math.Round(h * scale)));
        int padX = (InputSize - fitW) / 2;
        int padY = (InputSize - fitH) / 2;
        return new PoseLetterboxTransform(w, h, scale, padX, padY);
    }

    /// <summary>
    /// Chooses the tensor element type the same way as BuildInput, but samples from the RGBA buffer
    /// instead of a prepared matrix.
    /// </summary>
    private IReadOnlyCollection<NamedOnnxValue> BuildInputFromRgbaTensorFrame(
        byte[] rgba,
        int width,
        int height,
        PoseLetterboxTransform transform)
    {
        if (_inputType == TensorElementType.Int32)
        {
            DenseTensor<int> tensor = FillTensorFromRgba(rgba, width, height, transform, _inputNchw, static v => v);
            return [NamedOnnxValue.CreateFromTensor(_inputName, tensor)];
        }

        if (_inputType == TensorElementType.UInt8)
        {
            DenseTensor<byte> tensor = FillTensorFromRgba(rgba, width, height, transform, _inputNchw, static v => (byte)Math.Clamp(v, 0, 255));
            return [NamedOnnxValue.CreateFromTensor(_inputName, tensor)];
        }

        DenseTensor<float> f = FillTensorFromRgba(rgba, width, height, transform, _inputNchw, static v => (float)v);
        return [NamedOnnxValue.CreateFromTensor(_inputName, f)];
    }

    /// <summary>
    /// Fills every tensor cell: cells inside the fitted rectangle take the nearest source pixel,
    /// and cells in the padding, or outside the buffer, stay black (0,0,0).
    /// </summary>
    private static DenseTensor<T> FillTensorFromRgba<T>(
        byte[] rgba,
        int width,
        int height,
        PoseLetterboxTransform transform,
        bool nchw,
        Func<int, T> convert)
    {
        DenseTensor<T> tensor = nchw
            ? new DenseTensor<T>(new[] { 1, 3, InputSize, InputSize })
            : new DenseTensor<T>(new[] { 1, InputSize, InputSize, 3 });

        // Recomputes the fitted size from the transform; since the transform stores the same
        // source size and scale, this matches the values computed in BuildTensorFrameLetterbox.
        int fitWidth = Math.Max(1, Math.Min(InputSize, (int)Math.Round(transform.SourceWidth * transform.Scale)));
        int fitHeight = Math.Max(1, Math.Min(InputSize, (int)Math.Round(transform.SourceHeight * transform.Scale)));
        int padX = transform.PadX;
        int padY = transform.PadY;
        // Assumes rows without padding bytes, so each row starts exactly width*4 bytes after the
        // previous one.
        int rowStride = Math.Max(1, width) * 4;

        for (int y = 0; y < InputSize; y++)
        {
            for (int x = 0; x < InputSize; x++)
            {
                int r = 0;
                int g = 0;
                int b = 0;

                // The fitted rectangle spans [padX, padX+fitWidth) by [padY, padY+fitHeight); with
                // padY 42 and fitHeight 108, rows 42 to 149 sample the source.
                if (x >= padX && x < padX + fitWidth && y >= padY && y < padY + fitHeight)
                {
                    // Maps a tensor cell's center back to a source pixel; at scale 0.15, cell 0
                    // gives 0.5/0.15-0.5 = 2.83, rounded to source pixel 3.
                    int srcX = (int)Math.Round(((x - padX) + 0.5) / transform.Scale - 0.5);
                    int srcY = (int)Math.Round(((y - padY) + 0.5) / transform.Scale - 0.5);
                    srcX = Math.Clamp(srcX, 0, Math.Max(0, width - 1));
                    srcY = Math.Clamp(srcY, 0, Math.Max(0, height - 1));
                    int offset = srcY * rowStride + srcX * 4;
                    // Checks the bounds once more, so a short buffer yields black cells instead of
                    // an out-of-range read.
                    if (offset + 2 < rgba.Length)
                    {
                        r = rgba[offset];
                        g = rgba[offset + 1];
                        b = rgba[offset + 2];
                    }
                }

                if (nchw)
                {
                    tensor[0, 0, y, x] = convert(r);
                    tensor[0, 1, y, x] = convert(g);
                    tensor[0, 2, y, x] = convert(b);
                }
                else
                {
                    tensor[0, y, x, 0] = convert(r);
                    tensor[0, y, x, 1] = convert(g);
                    tensor[0, y, x, 2] = convert(b);
                }
            }
        }

        return tensor;
    }

    /// <summary>
    /// Resizes the RGB frame with area interpolation to fit inside 192x192 at its own aspect ratio
    /// and centers it on a black canvas, returning the transform needed to undo the mapping.
    /// </summary>
    private static Mat PrepareLetterboxInput(Mat rgb, out PoseLetterboxTransform transform)
    {
        int w = Math.Max(1, rgb.Width);
        int h = Math.Max(1, rgb.Height);
        double scale = Math.Min((double)InputSize / w, (double)InputSize / h);
        int fitW = Math.Max(1, Math.Min(InputSize, (int)Math.Round(w * scale)));
        int fitH = Math.Max(1, Math.Min(InputSize, (int)Math.Round(h * scale)));
        int padX = (InputSize - fitW) / 2;
        int padY = (InputSize - fitH) / 2;
        transform = new PoseLetterboxTransform(w, h, scale, padX, padY);

        // The canvas starts all zero, so the padding bands are black.
        Mat input = new(new Size(InputSize, InputSize), MatType.CV_8UC3, Scalar.All(0));
        using Mat resized = new();
        Cv2.Resize(rgb, resized, new Size(fitW, fitH), 0, 0, InterpolationFlags.Area);
        using Mat roi = new(input, new Rect(padX, padY, fitW, fitH));
        // CopyTo writes into a region of interest that shares the canvas memory, placing the
        // resized frame at padX,padY.
        resized.CopyTo(roi);
        return input;
    }

    /// <summary>
    /// Reads the first output as float, or as double converted to float if that cast throws;
    /// anything else gives an empty list.
    /// </summary>
    private static List<LocalPoseKeypoint> ParseFirstOutput(DisposableNamedOnnxValue? output, PoseLetterboxTransform transform)
    {
        if (output is null) return new List<LocalPoseKeypoint>();
        try
        {
            return ParseValues(output.AsTensor<float>().ToArray(), transform);
        }
        catch
        {
        }

        try
        {
            return ParseValues(output.AsTensor<double>().ToArray().Select(static x => (float)x).ToArray(), transform);
        }
        catch
        {
        }

        return new List<LocalPoseKeypoint>();
    }

    /// <summary>
    /// Reads 17 (y, x, score) triplets from the last 51 values and maps each point from tensor
    /// space back to normalized source coordinates.
    /// </summary>
    private static List<LocalPoseKeypoint> ParseValues(float[] values, PoseLetterboxTransform transform)
    {
        List<LocalPoseKeypoint> keypoints = new();
        // Fewer than 17 triplets counts as no detection.
        if (values.Length < 51) return keypoints;

        // MoveNet exposes either flattened [1,1,17,3] or [1,17,3]. Scan the tail.
        int offset = values.Length - 51;
        for (int i = 0; i < 17; i++)
        {
            // The model stores y before x in each triplet.
            float y = values[offset + i * 3];
            float x = values[offset + i * 3 + 1];
            float c = values[offset + i * 3 + 2];

            // If the exported model returns 192-space coordinates, normalize them first.
            if (x > 1.5f || y > 1.5f)
            {
                x /= InputSize;
                y /= InputSize;
            }

            (double mappedX, double mappedY) = transform.ToSourceNorm(x, y);
            // The keypoint kind is taken from the triplet index, so the order of the model's
            // points must match the LocalPoseKeypointKind values 0 to 16.
            keypoints.Add(new LocalPoseKeypoint
            {
                Kind = (LocalPoseKeypointKind)i,
                XNorm = mappedX,
                YNorm = mappedY,
                Confidence = Clamp01(c)
            });
        }

        return keypoints;
    }

    /// <summary>
    /// Clamps to [0,1] and turns NaN or infinity into 0.5, so one bad score or coordinate cannot
    /// leave the valid range.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0.5;
        return Math.Clamp(value, 0.0, 1.0);
    }

    /// <summary>
    /// Holds what is needed to undo a letterbox: the source size, the scale from source to tensor,
    /// and the left and top padding in tensor pixels.
    /// </summary>
    private readonly struct PoseLetterboxTransform
    {
        public PoseLetterboxTransform(int sourceWidth, int sourceHeight, double scale, int padX, int padY)
        {
            SourceWidth = Math.Max(1, sourceWidth);
            SourceHeight = Math.Max(1, sourceHeight);
            // Floors the scale and source size, so ToSourceNorm never divides by zero.
            Scale = Math.Max(0.0001, scale);
            PadX = padX;
            PadY = padY;
        }

        public int SourceWidth { get; }
        public int SourceHeight { get; }
        public double Scale { get; }
        public int PadX { get; }
        public int PadY { get; }

        /// <summary>
        /// Turns a normalized tensor point back into a normalized source point; with padding 42 and
        /// scale 0.15 on 1280x720, tensor y 0.5 gives 96, then (96-42)/0.15 = 360, then 360/720 =
        /// 0.5.
        /// </summary>
        public (double X, double Y) ToSourceNorm(double modelXNorm, double modelYNorm)
        {
            double xInTensor = modelXNorm * InputSize;
            double yInTensor = modelYNorm * InputSize;
            double sourceX = (xInTensor - PadX) / Scale;
            double sourceY = (yInTensor - PadY) / Scale;
            // Points that fall in the padding map outside the source and are clamped to its edge.
            return (Clamp01(sourceX / SourceWidth), Clamp01(sourceY / SourceHeight));
        }
    }
}
