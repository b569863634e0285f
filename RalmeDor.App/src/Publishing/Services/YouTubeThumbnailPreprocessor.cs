/*
 * Builds a 1280x720 JPEG thumbnail from a JPG or PNG image and caches it in a temp folder, keyed
 * by a hash of the source's path, size and write time. PrepareForYouTubeUpload checks the input
 * and returns a cached file if its size is within
 * PublishPreflightService.SafeYouTubeThumbnailBytes. Otherwise it draws a darkened, cropped cover
 * of the source behind an uncropped, centered copy. EncodeJpegUnderLimit then lowers JPEG quality
 * step by step until the bytes fit that ceiling, and the written file is checked against it again
 * before being returned. The helpers keep no state; the only shared state is the files on disk.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// Prepares a 16:9 custom thumbnail for YouTube uploads.
///
/// Workflow:
/// Source 1080x1920
/// -> Background 1280x720 (cover + dark)
/// -> Foreground contain 720px tall / 405px wide (center)
/// </summary>
public static class YouTubeThumbnailPreprocessor
{
    public const int TargetWidth = 1280;
    public const int TargetHeight = 720;

    /// <summary>
    /// EncodeJpegUnderLimit tries these in order, from 92 down to 40 in steps of 4. The first
    /// quality whose output fits the size ceiling is used, so higher quality is preferred whenever
    /// it fits.
    /// </summary>
    private static readonly long[] QualitySteps =
    {
        92L, 88L, 84L, 80L, 76L, 72L, 68L, 64L, 60L, 56L, 52L, 48L, 44L, 40L
    };

    public static YouTubeThumbnailPrepareResult PrepareForYouTubeUpload(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            throw new ArgumentException("Thumbnail path is empty.", nameof(sourcePath));

        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Thumbnail file not found.", sourcePath);

        // The extension is the only format check here; the content is decoded later by Bitmap,
        // which throws if it cannot read the file.
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (ext != ".jpg" && ext != ".jpeg" && ext != ".png")
            throw new InvalidOperationException("YouTube cover preparation supports JPG and PNG only.");

        var tempDir = Path.Combine(Path.GetTempPath(), "RalmeDor", "PublishThumbnails");
        Directory.CreateDirectory(tempDir);

        var fi = new FileInfo(sourcePath);
        // Including length and last-write ticks means an edited source gets a different hash and a
        // new output file. The target size and suffix are in the key so that changing either also
        // avoids reusing old output.
        var key = $"{sourcePath}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}|{TargetWidth}x{TargetHeight}|ytjpeg";
        var hash = CreateShortHash(key);

        var outputPath = Path.Combine(
            tempDir,
            $"yt_thumbnail_{hash}_{TargetWidth}x{TargetHeight}.jpg");

        if (File.Exists(outputPath))
        {
            // A cache hit reports WasPrepared = true, the same as a freshly built file.
            var cachedInfo = new FileInfo(outputPath);
            // SafeYouTubeThumbnailBytes is the size ceiling used in every check here; a cached file
            // that is empty or over it is discarded and rebuilt.
            if (cachedInfo.Length > 0 && cachedInfo.Length <= PublishPreflightService.SafeYouTubeThumbnailBytes)
            {
                return new YouTubeThumbnailPrepareResult
                {
                    UploadPath = outputPath,
                    SizeBytes = cachedInfo.Length,
                    WasPrepared = true
                };
            }

            TryDelete(outputPath);
        }

        // Both bitmaps stay alive until the method ends, after encoding and writing are done.
        using var source = new Bitmap(sourcePath);
        using var target = new Bitmap(TargetWidth, TargetHeight, PixelFormat.Format32bppArgb);
        target.SetResolution(96f, 96f);

        using (var g = Graphics.FromImage(target))
        {
            // The black fill shows through the background drawn at 28% alpha, so the final
            // darkness comes from that draw plus the overlay on top of it.
            g.Clear(Color.Black);
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.HighQuality;

            // 1) Cover background.
            var fillRect = CalculateFillRect(
                source.Width,
                source.Height,
                TargetWidth,
                TargetHeight);

            using (var imageAttributes = new ImageAttributes())
            {
                var cm = new ColorMatrix
                {
                    Matrix33 = 0.28f // alpha = 28%, dark but still visible
                };

                imageAttributes.SetColorMatrix(
                    cm,
                    ColorMatrixFlag.Default,
                    ColorAdjustType.Bitmap);

                g.DrawImage(
                    source,
                    fillRect,
                    0,
                    0,
                    source.Width,
                    source.Height,
                    GraphicsUnit.Pixel,
                    imageAttributes);
            }

            // 2) Extra dark overlay.
            using (var overlay = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
                g.FillRectangle(overlay, 0, 0, TargetWidth, TargetHeight);

            // 3) Foreground contain without cropping.
            // Vertical source stays full, so left/right shows the darkened background.
            var containRect = CalculateContainRect(
                source.Width,
                source.Height,
                TargetWidth,
                TargetHeight);

            // This copy is drawn last and at full opacity, so it sits above both dark layers.
            g.DrawImage(source, containRect);
        }

        var bytes = EncodeJpegUnderLimit(target);

        File.WriteAllBytes(outputPath, bytes);

        var saved = new FileInfo(outputPath);
        // The file on disk is checked, not just the byte array, so a bad write is deleted before
        // the error is raised.
        if (saved.Length <= 0 || saved.Length > PublishPreflightService.SafeYouTubeThumbnailBytes)
        {
            TryDelete(outputPath);
            throw new InvalidOperationException(
                "Prepared YouTube cover is still too large (" +
                PublishPreflightService.FormatBytes(saved.Length) + ").");
        }

        Log.Information(
            "[PUBLISH_YT_THUMBNAIL_PREPARED] Source={Source} Output={Output} Size={Size} Target={Width}x{Height}",
            sourcePath,
            outputPath,
            PublishPreflightService.FormatBytes(saved.Length),
            TargetWidth,
            TargetHeight);

        return new YouTubeThumbnailPrepareResult
        {
            UploadPath = outputPath,
            SizeBytes = saved.Length,
            WasPrepared = true
        };
    }

    private static Rectangle CalculateFillRect(
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight)
    {
        // Cover scaling takes the larger ratio so the source fills both dimensions and overflows
        // one of them. For 1080x1920 the scale is max(1.185, 0.375) = 1.185, giving 1280x2276 at y
        // = (720 - 2276) / 2 = -778, so the canvas crops the top and bottom. Math.Max(1, ...)
        // keeps a zero dimension from dividing by zero.
        var scale = Math.Max(
            targetWidth / (double)Math.Max(1, sourceWidth),
            targetHeight / (double)Math.Max(1, sourceHeight));

        var drawWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        var drawHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));

        var x = (targetWidth - drawWidth) / 2;
        var y = (targetHeight - drawHeight) / 2;

        return new Rectangle(x, y, drawWidth, drawHeight);
    }

    private static Rectangle CalculateContainRect(
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight)
    {
        // Contain scaling takes the smaller ratio so the whole source fits. For 1080x1920 the
        // scale is min(1.185, 0.375) = 0.375, giving 405x720 at x = (1280 - 405) / 2 = 437, y = 0.
        // This leaves bands on both sides where the background shows.
        var scale = Math.Min(
            targetWidth / (double)Math.Max(1, sourceWidth),
            targetHeight / (double)Math.Max(1, sourceHeight));

        var drawWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        var drawHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));

        var x = (targetWidth - drawWidth) / 2;
        var y = (targetHeight - drawHeight) / 2;

        return new Rectangle(x, y, drawWidth, drawHeight);
    }

    private static byte[] EncodeJpegUnderLimit(Bitmap bitmap)
    {
        // Picks the codec whose FormatID matches the JPEG format GUID, comparing the two as
        // strings while ignoring case.
        var encoder = ImageCodecInfo.GetImageDecoders()
            .FirstOrDefault(x => string.Equals(
                x.FormatID.ToString(),
                ImageFormat.Jpeg.Guid.ToString(),
                StringComparison.OrdinalIgnoreCase));

        if (encoder == null)
            throw new InvalidOperationException("JPEG encoder not available.");

        byte[]? last = null;

        foreach (var quality in QualitySteps)
        {
            using var ms = new MemoryStream();
            using var encoderParams = new EncoderParameters(1);

            encoderParams.Param[0] = new EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality,
                quality);

            bitmap.Save(ms, encoder, encoderParams);

            var bytes = ms.ToArray();
            last = bytes;

            // Each pass re-encodes the same bitmap at a lower quality, and the method returns at
            // the first fit, so there are at most 14 encodes.
            if (bytes.Length <= PublishPreflightService.SafeYouTubeThumbnailBytes)
                return bytes;
        }

        if (last != null && last.Length <= PublishPreflightService.SafeYouTubeThumbnailBytes)
            return last;

        // Reached when even quality 40 stays above the ceiling; PrepareForYouTubeUpload does not
        // catch this, so it fails with this error.
        throw new InvalidOperationException(
            "Could not prepare the YouTube cover below Obvovo's safe upload target.");
    }

    private static string CreateShortHash(string text)
    {
        using var sha = SHA1.Create();
        var bytes = Encoding.UTF8.GetBytes(text);
        var hash = Convert.ToHexString(sha.ComputeHash(bytes));

        // The 40-character SHA-1 hex string is cut to its first 12 characters and lowercased for
        // use in the file name.
        return hash[..12].ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        // Exceptions are swallowed, so cleanup never stops the caller from going on or from
        // throwing its own error.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Temp cover is disposable.
        }
    }
}
