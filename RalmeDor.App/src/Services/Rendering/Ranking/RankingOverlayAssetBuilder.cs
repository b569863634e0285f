/*
 * Marked Obsolete with error set to true, so any reference to the class fails to compile. Its one
 * private method writes a premultiplied BGRA pixel buffer to a PNG file through WPF.
 */
using System;
using System.IO;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Services.Rendering.Ranking;

[Obsolete("PNG overlay path is deprecated. Ranking overlays must be rendered by FFmpeg (RankingFfmpegCommandBuilder).", true)]
public static class RankingOverlayAssetBuilder
{
    private static void SaveRgbaAsPng(
        byte[] bgra,
        int width,
        int height,
        string path)
    {
        // Four bytes per pixel, so a 1920-wide row is 7680 bytes. The buffer must hold stride ×
        // height bytes.
        int stride = width * 4;

        // WPF Pbgra32 is premultiplied alpha.
        var bmp = BitmapSource.Create(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32,
            null,
            bgra,
            stride);

        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));

        // FileMode.Create overwrites an existing file, and Flush(true) pushes the data to disk
        // before the stream closes.
        using (var fs = new FileStream(
            path,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read))
        {
            enc.Save(fs);
            fs.Flush(flushToDisk: true);
        }

        // Extra safety: give WPF breathing room so PngBitmapEncoder releases internal buffers.
        bmp = null;
        // Forces a full collection and waits for finalizers, which blocks the calling thread.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }
}
