/*
 * Finds faces in an image file with a YuNet ONNX model and turns each of the best faces into face,
 * eye and mouth target candidates whose coordinates are fractions of the image size. The public
 * Detect first calls EnsureSession, which loads the JSON manifest, makes sure the model file is on
 * disk (hash-checked, or downloaded when allowed) and builds one inference session per instance.
 * The image then goes through four passes: the full frame, a contrast-equalised copy and two crops
 * right of centre. Each pass letterboxes its image into the model input, runs the session, decodes
 * the stride grids and maps boxes back to that image's pixels. Crop results are shifted into
 * full-image coordinates, everything is merged and non-maximum suppression removes overlaps.
 * StatusSummary is rewritten by initialisation and by every detection run.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;
using Serilog;

namespace RalmeDor.App.Features.Story.Detection.Onnx;

public sealed class OnnxFaceDetector : IDisposable
{
    /// <summary>
    /// Shared by all instances; every log line carries a bracketed tag that names the event.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext<OnnxFaceDetector>();
    /// <summary>
    /// Static, so session initialisation is serialised across every instance, not only within one.
    /// </summary>
    private static readonly object InitGate = new();

    private InferenceSession? _session;
    /// <summary>
    /// Set before any loading work, so a failed manifest, model or session load is never retried by
    /// this instance.
    /// </summary>
    private bool _sessionInitAttempted;
    private ModelManifest? _manifest;
    private string _modelPath = string.Empty;
    private string _statusSummary = "ONNX face detector not initialized.";

    /// <summary>
    /// Only true after EnsureSession has loaded a manifest that names a model file; before the
    /// first Detect call it is false.
    /// </summary>
    public bool IsConfigured => _manifest is not null && !string.IsNullOrWhiteSpace(_manifest.FaceDetectionModel);

    public bool IsReady => _session is not null;

    public string StatusSummary => _statusSummary;

    /// <summary>
    /// Returns an empty list for a blank or missing path, for an unusable session, for an
    /// unreadable image and for any exception thrown during the passes. On an exception it also
    /// writes the error message into StatusSummary.
    /// </summary>
    public IReadOnlyList<VisualTargetCandidate> Detect(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        // Lazily loads the manifest, model and session on first use; after that it returns at
        // once.
        EnsureSession();
        if (_session is null || _manifest is null)
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        try
        {
            // Always decoded as 3-channel BGR, which PrepareInput relies on when it copies into
            // its 3-channel canvas.
            using var original = Cv2.ImRead(imagePath, ImreadModes.Color);
            if (original.Empty())
            {
                Log.Information("[GMAD_DETECT_ONNX_IMAGE_EMPTY] Image={ImagePath}", imagePath);
                return Array.Empty<VisualTargetCandidate>();
            }

            return Detect(original, Path.GetFileName(imagePath));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GMAD_DETECT_ONNX_RUN_FAIL] Image={ImagePath}", imagePath);
            _statusSummary = $"ONNX face detection failed on '{Path.GetFileName(imagePath)}': {ex.Message}";
            return Array.Empty<VisualTargetCandidate>();
        }
    }

    /// <summary>
    /// Runs the passes against an already loaded image; sourceLabel appears only in logs and
    /// StatusSummary.
    /// </summary>
    private IReadOnlyList<VisualTargetCandidate> Detect(Mat image, string sourceLabel)
    {
        if (_session is null || _manifest is null)
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        var decoded = new List<FaceDetection>(32);
        // Collects per-pass detection counts such as "full=1" for the status text and logs.
        var passLog = new List<string>();

        // Pass 1 — full frame at the manifest threshold.
        var fullPass = RunPass(image, _manifest.ScoreThreshold, "full");
        decoded.AddRange(fullPass);
        passLog.Add($"full={fullPass.Count}");

        // Pass 2 — CLAHE-normalised full frame at a relaxed threshold.
        using (var clahe = BuildClaheVariant(image))
        {
            // The equalised frame is scored 0.10 below the manifest threshold but never below
            // 0.34; with the default 0.52 this gives 0.42.
            var relaxedThreshold = Math.Max(0.34f, _manifest.ScoreThreshold - 0.10f);
            var clahePass = RunPass(clahe, relaxedThreshold, "clahe");
            decoded.AddRange(clahePass);
            passLog.Add($"clahe={clahePass.Count}");
        }

        // Pass 3/4 — center-right crops, upscaled to the model input size.
        foreach (var cropPass in BuildCropPasses(image.Width, image.Height))
        {
            using var crop = new Mat(image, cropPass.Rect);
            // Default 0.52 gives 0.40 for centerRight (relax 0.12) and 0.36 for tightRight (relax
            // 0.16); the floor is 0.30.
            var relaxedThreshold = Math.Max(0.30f, _manifest.ScoreThreshold - cropPass.ThresholdRelax);
            var detections = RunPass(crop, relaxedThreshold, cropPass.Name);
            if (detections.Count > 0)
            {
                decoded.AddRange(OffsetDetections(detections, cropPass.Rect));
            }

            passLog.Add($"{cropPass.Name}={detections.Count}");
        }

        // Detections from all passes overlap heavily, so they are sorted by score and suppressed
        // together; at least 3 survivors are allowed even when TopK is smaller.
        var detectionsForOutput = ApplyNms(
            decoded.OrderByDescending(x => x.Score).ToList(),
            _manifest.NmsThreshold,
            Math.Max(3, _manifest.TopK));

        if (detectionsForOutput.Count == 0)
        {
            _statusSummary = $"YuNet ONNX loaded, but no face candidate survived thresholds on '{sourceLabel}'. Passes={string.Join(", ", passLog)}";
            Log.Information(
                "[GMAD_DETECT_ONNX_NONE] Image={Image} ScoreThreshold={Score} Nms={Nms} Passes={Passes}",
                sourceLabel, _manifest.ScoreThreshold, _manifest.NmsThreshold, string.Join(", ", passLog));
            return Array.Empty<VisualTargetCandidate>();
        }

        var candidates = new List<VisualTargetCandidate>(detectionsForOutput.Count * 3);
        // At most three faces are emitted, each as a face, eyes, mouth triple in that order, so
        // the result holds up to nine candidates.
        foreach (var detection in detectionsForOutput.Take(3))
        {
            candidates.Add(BuildFaceCandidate(detection, image.Width, image.Height));
            candidates.Add(BuildEyeCandidate(detection, image.Width, image.Height));
            candidates.Add(BuildMouthCandidate(detection, image.Width, image.Height));
        }

        _statusSummary =
            $"YuNet ONNX ready. Faces={detectionsForOutput.Count}; Model={_manifest.FaceDetectionModel}; Source={sourceLabel}; Passes={string.Join(", ", passLog)}";

        Log.Information(
            "[GMAD_DETECT_ONNX_FACE_OK] Image={Image} Faces={Faces} TopScore={Score:F3} Passes={Passes}",
            sourceLabel, detectionsForOutput.Count, detectionsForOutput[0].Score, string.Join(", ", passLog));

        return candidates;
    }

    /// <summary>
    /// Letterboxes the image, runs the model and returns detections in the pixel space of the image
    /// passed in, already filtered by scoreThreshold and sorted by score.
    /// </summary>
    private List<FaceDetection> RunPass(Mat image, float scoreThreshold, string passName)
    {
        if (_session is null || _manifest is null)
        {
            return new List<FaceDetection>();
        }

        var prepared = PrepareInput(image, _manifest.InputWidth, _manifest.InputHeight);
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_session.InputNames[0], prepared.InputTensor)
        };

        // Twelve outputs, one per kind and stride; Decode looks each up under exactly these names,
        // so a model lacking any of them fails the run.
        string[] requestedOutputs =
        [
            "cls_8", "cls_16", "cls_32",
            "obj_8", "obj_16", "obj_32",
            "bbox_8", "bbox_16", "bbox_32",
            "kps_8", "kps_16", "kps_32"
        ];

        using var results = _session.Run(inputs, requestedOutputs);
        // Each output is flattened to a float array in its native order and keyed by its name.
        var blobs = results.ToDictionary(x => x.Name, x => x.AsEnumerable<float>().ToArray(), StringComparer.Ordinal);
        var decoded = Decode(blobs, prepared, image.Width, image.Height, scoreThreshold)
            .OrderByDescending(x => x.Score)
            .ToList();

        Log.Debug(
            "[GMAD_DETECT_ONNX_PASS] Pass={Pass} Threshold={Threshold} Detections={Detections}",
            passName, scoreThreshold, decoded.Count);

        return decoded;
    }

    /// <summary>
    /// CLAHE on the lightness channel of the Lab image. Used for detection only,
    /// so candidate boxes continue to map to original pixels.
    /// </summary>
    private static Mat BuildClaheVariant(Mat source)
    {
        // Equalisation runs only on the lightness channel, so colours keep their hue while local
        // contrast rises.
        using var lab = new Mat();
        Cv2.CvtColor(source, lab, ColorConversionCodes.BGR2Lab);
        var channels = Cv2.Split(lab);
        // Clip limit 2.2 over an 8×8 tile grid.
        using var clahe = Cv2.CreateCLAHE(clipLimit: 2.2, tileGridSize: new OpenCvSharp.Size(8, 8));
        clahe.Apply(channels[0], channels[0]);

        using var mergedLab = new Mat();
        Cv2.Merge(channels, mergedLab);
        // The split channels are separate Mats and are released once merged.
        foreach (var channel in channels)
        {
            channel.Dispose();
        }

        // The caller owns and disposes the returned Mat.
        var result = new Mat();
        Cv2.CvtColor(mergedLab, result, ColorConversionCodes.Lab2BGR);

        return result;
    }

    /// <summary>
    /// Produces two fixed crop regions as fractions of the image. For a 1000×800 image centerRight
    /// is x=380, y=80, 460×480 and tightRight is x=480, y=128, 280×336.
    /// </summary>
    private static IEnumerable<CropPass> BuildCropPasses(int imageWidth, int imageHeight)
    {
        yield return new CropPass(
            "centerRight",
            ClampRect(
                (int)Math.Round(imageWidth * 0.38),
                (int)Math.Round(imageHeight * 0.10),
                (int)Math.Round(imageWidth * 0.46),
                (int)Math.Round(imageHeight * 0.60),
                imageWidth,
                imageHeight),
            ThresholdRelax: 0.12f);

        yield return new CropPass(
            "tightRight",
            ClampRect(
                (int)Math.Round(imageWidth * 0.48),
                (int)Math.Round(imageHeight * 0.16),
                (int)Math.Round(imageWidth * 0.28),
                (int)Math.Round(imageHeight * 0.42),
                imageWidth,
                imageHeight),
            ThresholdRelax: 0.16f);
    }

    /// <summary>
    /// Keeps the origin inside the image and the size at least 1 and no larger than what remains
    /// right and below; a region running past the edge is trimmed, not moved.
    /// </summary>
    private static Rect ClampRect(int x, int y, int width, int height, int imageWidth, int imageHeight)
    {
        var clampedX = Math.Clamp(x, 0, Math.Max(0, imageWidth - 1));
        var clampedY = Math.Clamp(y, 0, Math.Max(0, imageHeight - 1));
        var clampedWidth = Math.Clamp(width, 1, imageWidth - clampedX);
        var clampedHeight = Math.Clamp(height, 1, imageHeight - clampedY);
        return new Rect(clampedX, clampedY, clampedWidth, clampedHeight);
    }

    /// <summary>
    /// Adds the crop origin to the box corner and to every landmark; sizes are unchanged because
    /// crops are not scaled here. The sequence is lazy and is consumed by AddRange.
    /// </summary>
    private static IEnumerable<FaceDetection> OffsetDetections(IEnumerable<FaceDetection> detections, Rect offset)
    {
        foreach (var detection in detections)
        {
            var box = new Rect2f(
                detection.Box.X + offset.X,
                detection.Box.Y + offset.Y,
                detection.Box.Width,
                detection.Box.Height);

            var points = detection.Points
                .Select(p => new Point2f(p.X + offset.X, p.Y + offset.Y))
                .ToArray();

            yield return new FaceDetection(box, points, detection.Score);
        }
    }

    private void EnsureSession()
    {
        // Unlocked fast path; the flag is checked again inside the lock before any work is done.
        if (_sessionInitAttempted)
        {
            return;
        }

        lock (InitGate)
        {
            if (_sessionInitAttempted)
            {
                return;
            }

            _sessionInitAttempted = true;
            _manifest = LoadManifest();
            if (_manifest is null)
            {
                _statusSummary = "ONNX face detector manifest missing.";
                Log.Information("[GMAD_DETECT_ONNX_WAITING] Manifest missing.");
                return;
            }

            if (string.IsNullOrWhiteSpace(_manifest.FaceDetectionModel))
            {
                _statusSummary = "ONNX face detector manifest present, but faceDetectionModel is empty.";
                Log.Information("[GMAD_DETECT_ONNX_WAITING] faceDetectionModel empty.");
                return;
            }

            // The model file name from the manifest is resolved under the same Resources/Models
            // folder as the manifest.
            _modelPath = Path.Combine(ResolveModelRoot(), _manifest.FaceDetectionModel);
            // A missing or hash-mismatched model leaves the session null, so IsReady stays false
            // and Detect returns empty.
            if (!EnsureModelPresent(_manifest, _modelPath))
            {
                return;
            }

            try
            {
                var sessionOptions = new SessionOptions
                {
                    LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING
                };

                _session = new InferenceSession(_modelPath, sessionOptions);
                _statusSummary = $"YuNet ONNX ready ({_manifest.FaceDetectionModel}).";
                Log.Information("[GMAD_DETECT_ONNX_READY] Model={ModelPath}", _modelPath);
            }
            catch (Exception ex)
            {
                // Any failure while creating the session leaves the detector permanently not ready
                // for this instance.
                _session = null;
                _statusSummary = $"Failed to initialize YuNet ONNX: {ex.Message}";
                Log.Warning(ex, "[GMAD_DETECT_ONNX_INIT_FAIL] Model={ModelPath}", _modelPath);
            }
        }
    }

    /// <summary>
    /// Returns true only when a usable model file ends up at modelPath. An existing file that fails
    /// the hash check is rejected without any download attempt.
    /// </summary>
    private static bool EnsureModelPresent(ModelManifest manifest, string modelPath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(modelPath)!);
            if (File.Exists(modelPath))
            {
                if (VerifyHashIfPresent(modelPath, manifest.Sha256))
                {
                    Log.Information("[GMAD_DETECT_ONNX_LOCAL_OK] Model={ModelPath}", modelPath);
                    return true;
                }

                Log.Warning(
                    "[GMAD_DETECT_ONNX_LOCAL_HASH_FAIL] Model={ModelPath} Fix=Replace the bundled ONNX with the expected verified file.",
                    modelPath);
                return false;
            }

            // Downloading needs both AllowAutoDownload and a non-blank URL.
            if (!manifest.AllowAutoDownload || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                Log.Information(
                    "[GMAD_DETECT_ONNX_LOCAL_REQUIRED] Face model missing at {ModelPath} Fix=Ship face_detection_yunet_2023mar.onnx under Resources/Models.",
                    modelPath);
                return false;
            }

            Log.Information("[GMAD_DETECT_ONNX_DOWNLOAD_START] Url={Url} Model={ModelPath}", manifest.DownloadUrl, modelPath);

            using var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Math.Clamp(manifest.DownloadTimeoutSeconds, 3, 30))
            };
            // Blocks the calling thread until the whole file is in memory.
            var bytes = httpClient.GetByteArrayAsync(manifest.DownloadUrl).GetAwaiter().GetResult();
            if (bytes is null || bytes.Length == 0)
            {
                Log.Warning("[GMAD_DETECT_ONNX_DOWNLOAD_EMPTY] Url={Url}", manifest.DownloadUrl);
                return false;
            }

            // The downloaded bytes are hashed before anything is written, so a mismatched download
            // never reaches disk.
            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                if (!string.Equals(actual, manifest.Sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    Log.Warning(
                        "[GMAD_DETECT_ONNX_DOWNLOAD_HASH_FAIL] Expected={Expected} Actual={Actual}",
                        manifest.Sha256, actual);
                    return false;
                }
            }

            // Writes to a side file first so modelPath only ever holds a complete file.
            var tempPath = modelPath + ".download";
            File.WriteAllBytes(tempPath, bytes);
            // File.Move without an overwrite flag throws when the target exists, so any file
            // already there is removed first.
            if (File.Exists(modelPath))
            {
                File.Delete(modelPath);
            }

            File.Move(tempPath, modelPath);
            Log.Information("[GMAD_DETECT_ONNX_DOWNLOAD_OK] Model={ModelPath} Bytes={Bytes}", modelPath, bytes.Length);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GMAD_DETECT_ONNX_DOWNLOAD_FAIL] Model={ModelPath}", modelPath);
            return false;
        }
    }

    /// <summary>
    /// A blank expected hash counts as a pass. Otherwise the lowercase hex SHA-256 of the file is
    /// compared with the trimmed, lowercased expectation; read errors count as failure.
    /// </summary>
    private static bool VerifyHashIfPresent(string path, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            return true;
        }

        try
        {
            var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
            return string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GMAD_DETECT_ONNX_HASH_FAIL] Model={ModelPath}", path);
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file is absent or fails to parse. Property names match
    /// case-insensitively, and keys the JSON omits keep the defaults in ModelManifest.
    /// </summary>
    private static ModelManifest? LoadManifest()
    {
        var manifestPath = Path.Combine(ResolveModelRoot(), "model-manifest.json");
        if (!File.Exists(manifestPath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ModelManifest>(
                File.ReadAllText(manifestPath),
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GMAD_DETECT_ONNX_MANIFEST_FAIL] Manifest={Manifest}", manifestPath);
            return null;
        }
    }

    private static string ResolveModelRoot()
        => Path.Combine(AppContext.BaseDirectory, "Resources", "Models");

    /// <summary>
    /// Letterboxes into the model input and records the geometry needed to map results back.
    /// Example: 1280×720 into 640×640 gives scale = min(0.5, 0.889) = 0.5, a resized size of
    /// 640×360, padX = 0 and padY = 140.
    /// </summary>
    private static PreparedInput PrepareInput(Mat image, int inputWidth, int inputHeight)
    {
        var width = image.Width;
        var height = image.Height;
        var scale = Math.Min((double)inputWidth / width, (double)inputHeight / height);
        var resizedWidth = Math.Max(1, (int)Math.Round(width * scale));
        var resizedHeight = Math.Max(1, (int)Math.Round(height * scale));
        var padX = (inputWidth - resizedWidth) / 2;
        var padY = (inputHeight - resizedHeight) / 2;

        using var resized = new Mat();
        Cv2.Resize(
            image,
            resized,
            new OpenCvSharp.Size(resizedWidth, resizedHeight),
            0,
            0,
            InterpolationFlags.Linear);

        // Bars left uncovered by the resized image stay black.
        using var canvas = new Mat(new OpenCvSharp.Size(inputWidth, inputHeight), MatType.CV_8UC3, Scalar.Black);

        using (var canvasRoi = new Mat(canvas, new Rect(padX, padY, resizedWidth, resizedHeight)))
        {
            resized.CopyTo(canvasRoi);
        }

        // The tensor holds three consecutive channel planes; for 640×640 each plane has 409600
        // values and the array has 1228800.
        var plane = inputWidth * inputHeight;
        var data = new float[3 * plane];
        for (var y = 0; y < inputHeight; y++)
        {
            for (var x = 0; x < inputWidth; x++)
            {
                // YuNet's official preprocessing is NCHW BGR in 0..255. Do not normalize to 0..1 here.
                var pixel = canvas.At<Vec3b>(y, x);
                var index = y * inputWidth + x;
                data[index] = pixel.Item0;                 // B
                data[index + plane] = pixel.Item1;         // G
                data[index + plane * 2] = pixel.Item2;     // R
            }
        }

        // Shape is batch 1, 3 channels, height, width.
        var tensor = new DenseTensor<float>(data, new[] { 1, 3, inputHeight, inputWidth });
        return new PreparedInput(tensor, scale, padX, padY, inputWidth, inputHeight, width, height);
    }

    /// <summary>
    /// Scans the grids for each stride; a 640×640 input gives 80×80, 40×40 and 20×20 cells for
    /// strides 8, 16 and 32.
    /// </summary>
    private static List<FaceDetection> Decode(
        IReadOnlyDictionary<string, float[]> blobs,
        PreparedInput prep,
        int originalWidth,
        int originalHeight,
        float scoreThreshold)
    {
        var strides = new[] { 8, 16, 32 };
        var detections = new List<FaceDetection>(32);

        foreach (var stride in strides)
        {
            var cls = blobs[$"cls_{stride}"];
            var obj = blobs[$"obj_{stride}"];
            var bbox = blobs[$"bbox_{stride}"];
            var kps = blobs[$"kps_{stride}"];
            var cols = prep.InputWidth / stride;
            var rows = prep.InputHeight / stride;

            for (var row = 0; row < rows; row++)
            {
                for (var col = 0; col < cols; col++)
                {
                    // Cells are laid out row-major; any cell whose index falls outside the score
                    // arrays is skipped.
                    var idx = row * cols + col;
                    if (idx >= cls.Length || idx >= obj.Length)
                    {
                        continue;
                    }

                    var clsScore = Math.Clamp(cls[idx], 0f, 1f);
                    var objScore = Math.Clamp(obj[idx], 0f, 1f);
                    // The combined score is the geometric mean of class and objectness; for
                    // example, 0.81 and 0.64 give sqrt(0.5184) = 0.72.
                    var score = (float)Math.Sqrt(clsScore * objScore);
                    if (score < scoreThreshold)
                    {
                        continue;
                    }

                    // Each cell owns four box values: centre offset in cell units, then log width
                    // and log height.
                    var pOffset = idx * 4;
                    if (pOffset + 3 >= bbox.Length)
                    {
                        continue;
                    }

                    // Example at stride 16: column 10 with offset 0.5 gives centreX = 168, and a
                    // log width of 1.0 gives w = e × 16 ≈ 43.5 input pixels.
                    var centerX = (col + bbox[pOffset]) * stride;
                    var centerY = (row + bbox[pOffset + 1]) * stride;
                    var w = (float)Math.Exp(bbox[pOffset + 2]) * stride;
                    var h = (float)Math.Exp(bbox[pOffset + 3]) * stride;
                    var x = centerX - w * 0.5f;
                    var y = centerY - h * 0.5f;

                    var points = new Point2f[5];
                    // Each cell owns ten landmark values, five x,y pairs, decoded like the box
                    // centre.
                    var kpsOffset = idx * 10;
                    if (kpsOffset + 9 < kps.Length)
                    {
                        for (var p = 0; p < 5; p++)
                        {
                            points[p] = new Point2f(
                                (kps[kpsOffset + p * 2] + col) * stride,
                                (kps[kpsOffset + p * 2 + 1] + row) * stride);
                        }
                    }

                    var detection = MapDetection(x, y, w, h, points, prep, originalWidth, originalHeight, score);
                    // Boxes narrower or shorter than 6 pixels after mapping back to the original
                    // image are dropped.
                    if (detection.Box.Width >= 6f && detection.Box.Height >= 6f)
                    {
                        detections.Add(detection);
                    }
                }
            }
        }

        return detections.OrderByDescending(x => x.Score).ToList();
    }

    /// <summary>
    /// Undoes the letterbox by subtracting padding and dividing by the scale, then clamps into the
    /// image. With scale 0.5 and padY 140, an input y of 200 maps to (200 − 140) / 0.5 = 120.
    /// </summary>
    private static FaceDetection MapDetection(
        float x,
        float y,
        float width,
        float height,
        Point2f[] points,
        PreparedInput prep,
        int originalWidth,
        int originalHeight,
        float score)
    {
        // A non-positive scale falls back to 1, so the division cannot blow up.
        var invScale = prep.Scale <= 0 ? 1.0 : prep.Scale;
        var mappedX = (float)((x - prep.PadX) / invScale);
        var mappedY = (float)((y - prep.PadY) / invScale);
        var mappedW = (float)(width / invScale);
        var mappedH = (float)(height / invScale);

        mappedX = Math.Clamp(mappedX, 0, Math.Max(0, originalWidth - 1));
        mappedY = Math.Clamp(mappedY, 0, Math.Max(0, originalHeight - 1));
        // Because x is at most width − 1, the upper bound is at least 1 and the clamp range is
        // never inverted.
        mappedW = Math.Clamp(mappedW, 1, originalWidth - mappedX);
        mappedH = Math.Clamp(mappedH, 1, originalHeight - mappedY);

        var mappedPoints = new Point2f[5];
        for (var i = 0; i < points.Length; i++)
        {
            mappedPoints[i] = new Point2f(
                (float)Math.Clamp((points[i].X - prep.PadX) / invScale, 0, originalWidth - 1),
                (float)Math.Clamp((points[i].Y - prep.PadY) / invScale, 0, originalHeight - 1));
        }

        return new FaceDetection(new Rect2f(mappedX, mappedY, mappedW, mappedH), mappedPoints, score);
    }

    /// <summary>
    /// Greedy suppression: in score order, a box is kept only when its IoU with every kept box is
    /// at most iouThreshold, and scanning stops once topK (minimum 1) boxes are kept.
    /// </summary>
    private static List<FaceDetection> ApplyNms(IReadOnlyList<FaceDetection> detections, float iouThreshold, int topK)
    {
        var selected = new List<FaceDetection>(Math.Min(detections.Count, Math.Max(1, topK)));
        foreach (var detection in detections.OrderByDescending(x => x.Score))
        {
            var overlap = selected.Any(existing => IoU(existing.Box, detection.Box) > iouThreshold);
            if (overlap)
            {
                continue;
            }

            selected.Add(detection);
            if (selected.Count >= Math.Max(1, topK))
            {
                break;
            }
        }

        return selected;
    }

    /// <summary>
    /// Example: two 10×10 boxes offset by 5 horizontally share 50 of a 150 union, so IoU ≈ 0.333
    /// and the weaker one is suppressed at the default threshold of 0.30.
    /// </summary>
    private static float IoU(Rect2f a, Rect2f b)
    {
        var ax1 = a.X;
        var ay1 = a.Y;
        var ax2 = a.X + a.Width;
        var ay2 = a.Y + a.Height;
        var bx1 = b.X;
        var by1 = b.Y;
        var bx2 = b.X + b.Width;
        var by2 = b.Y + b.Height;

        var interLeft = Math.Max(ax1, bx1);
        var interTop = Math.Max(ay1, by1);
        var interRight = Math.Min(ax2, bx2);
        var interBottom = Math.Min(ay2, by2);
        var interWidth = Math.Max(0, interRight - interLeft);
        var interHeight = Math.Max(0, interBottom - interTop);
        var interArea = interWidth * interHeight;
        var union = a.Width * a.Height + b.Width * b.Height - interArea;
        // Degenerate boxes with no area give 0 rather than a division by zero.
        return union <= 0 ? 0 : interArea / union;
    }

    /// <summary>
    /// Uses the mapped box directly, without extra clamping; confidence is capped at 0.99.
    /// </summary>
    private static VisualTargetCandidate BuildFaceCandidate(FaceDetection detection, int imageWidth, int imageHeight)
    {
        return new VisualTargetCandidate
        {
            Kind = VisualTargetKind.Face,
            SourceProvider = nameof(OnnxFaceDetector) + ".YuNet",
            Confidence = Math.Clamp(detection.Score, 0.0, 0.99),
            IsHeuristic = false,
            X = Normalize(detection.Box.X, imageWidth),
            Y = Normalize(detection.Box.Y, imageHeight),
            Width = Normalize(detection.Box.Width, imageWidth),
            Height = Normalize(detection.Box.Height, imageHeight),
            Notes =
            [
                "Face box decoded from YuNet ONNX outputs.",
                $"Score={detection.Score:0.000}."
            ]
        };
    }

    private static VisualTargetCandidate BuildEyeCandidate(FaceDetection detection, int imageWidth, int imageHeight)
    {
        // YuNet landmark order: right_eye, left_eye, nose_tip, mouth_right, mouth_left.
        var rightEye = detection.Points[0];
        var leftEye = detection.Points[1];
        var faceW = detection.Box.Width;
        var faceH = detection.Box.Height;

        var pad = faceW * 0.1f;
        var x = Math.Min(rightEye.X, leftEye.X) - pad;
        var xEnd = Math.Max(rightEye.X, leftEye.X) + pad;
        var yCenter = (rightEye.Y + leftEye.Y) * 0.5f;
        var h = Math.Max(faceH * 0.16f, MathF.Abs(rightEye.Y - leftEye.Y) + faceH * 0.1f);
        var y = yCenter - (h * 0.5f);

        // Confidence is 0.02 below the face score and capped at 0.97, so an eye box never outranks
        // its face.
        return BuildCandidate(
            VisualTargetKind.Eyes,
            nameof(OnnxFaceDetector) + ".YuNet",
            confidence: Math.Clamp(detection.Score - 0.02, 0.0, 0.97),
            x: x,
            y: y,
            width: Math.Max(4, xEnd - x),
            height: Math.Max(4, h),
            imageWidth,
            imageHeight,
            note: "Eye region derived from YuNet landmark pair.");
    }

    private static VisualTargetCandidate BuildMouthCandidate(FaceDetection detection, int imageWidth, int imageHeight)
    {
        var mouthRight = detection.Points[3];
        var mouthLeft = detection.Points[4];
        var faceW = detection.Box.Width;
        var faceH = detection.Box.Height;

        var pad = faceW * 0.1f;
        var x = Math.Min(mouthRight.X, mouthLeft.X) - pad;
        var xEnd = Math.Max(mouthRight.X, mouthLeft.X) + pad;
        // Built like the eye box, but its centre sits 2% of the face height below the line between
        // the mouth corners.
        var yCenter = (mouthRight.Y + mouthLeft.Y) * 0.5f + faceH * 0.02f;
        var h = Math.Max(faceH * 0.16f, MathF.Abs(mouthRight.Y - mouthLeft.Y) + faceH * 0.1f);
        var y = yCenter - (h * 0.5f);

        return BuildCandidate(
            VisualTargetKind.Mouth,
            nameof(OnnxFaceDetector) + ".YuNet",
            confidence: Math.Clamp(detection.Score - 0.03, 0.0, 0.96),
            x: x,
            y: y,
            width: Math.Max(4, xEnd - x),
            height: Math.Max(4, h),
            imageWidth,
            imageHeight,
            note: "Mouth region derived from YuNet mouth-corner landmarks.");
    }

    /// <summary>
    /// Clamps the pixel box into the image in the same way as MapDetection, then converts it to
    /// fractions of the image size.
    /// </summary>
    private static VisualTargetCandidate BuildCandidate(
        VisualTargetKind kind,
        string source,
        double confidence,
        float x,
        float y,
        float width,
        float height,
        int imageWidth,
        int imageHeight,
        string note)
    {
        var clampedX = Math.Clamp(x, 0, Math.Max(0, imageWidth - 1));
        var clampedY = Math.Clamp(y, 0, Math.Max(0, imageHeight - 1));
        var clampedW = Math.Clamp(width, 1, imageWidth - clampedX);
        var clampedH = Math.Clamp(height, 1, imageHeight - clampedY);

        return new VisualTargetCandidate
        {
            Kind = kind,
            SourceProvider = source,
            Confidence = confidence,
            IsHeuristic = false,
            X = Normalize(clampedX, imageWidth),
            Y = Normalize(clampedY, imageHeight),
            Width = Normalize(clampedW, imageWidth),
            Height = Normalize(clampedH, imageHeight),
            Notes = [note]
        };
    }

    /// <summary>
    /// A non-positive size yields 0; otherwise the ratio is kept within 0..1.
    /// </summary>
    private static double Normalize(float value, int size)
        => size <= 0 ? 0.0 : Math.Clamp(value / size, 0.0, 1.0);

    /// <summary>
    /// The init flag stays set, so after disposal Detect returns empty lists and does not rebuild
    /// the session.
    /// </summary>
    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
    }

    /// <summary>
    /// Filled from model-manifest.json; the property values here are the defaults for keys the file
    /// omits.
    /// </summary>
    private sealed class ModelManifest
    {
        public int Version { get; set; } = 1;
        public string FaceDetectionModel { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public bool AllowAutoDownload { get; set; } = true;
        public int DownloadTimeoutSeconds { get; set; } = 5;
        public int InputWidth { get; set; } = 640;
        public int InputHeight { get; set; } = 640;
        public float ScoreThreshold { get; set; } = 0.52f;
        public float NmsThreshold { get; set; } = 0.30f;
        public int TopK { get; set; } = 24;
        public string License { get; set; } = "MIT";
        public string Source { get; set; } = string.Empty;
    }

    /// <summary>
    /// Records the letterbox scale and padding so MapDetection can move model-space coordinates
    /// back to the source image.
    /// </summary>
    private readonly record struct PreparedInput(
        DenseTensor<float> InputTensor,
        double Scale,
        int PadX,
        int PadY,
        int InputWidth,
        int InputHeight,
        int OriginalWidth,
        int OriginalHeight);

    /// <summary>
    /// Box and five landmarks, in pixels of whichever image the pass ran on until OffsetDetections
    /// shifts them.
    /// </summary>
    private readonly record struct FaceDetection(
        Rect2f Box,
        Point2f[] Points,
        float Score);

    /// <summary>
    /// Rect is in full-image pixels, and ThresholdRelax is subtracted from the manifest score
    /// threshold for this crop.
    /// </summary>
    private readonly record struct CropPass(
        string Name,
        Rect Rect,
        float ThresholdRelax);
}
