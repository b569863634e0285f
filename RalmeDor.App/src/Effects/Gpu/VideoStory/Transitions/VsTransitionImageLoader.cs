/*
 * Loads an image file, scales it to fill the requested size with a centered crop, and returns its
 * pixels as a tightly packed RGBA byte array. GDI+ draws the cropped source into a 32-bit ARGB
 * bitmap. The locked bits are then copied out and each pixel is reordered from the bitmap's
 * in-memory blue, green, red, alpha order to red, green, blue, alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

internal static class VsTransitionImageLoader
{
    // Loads the image cover-fitted (center crop) into the output size as tightly packed RGBA.
    public static byte[] LoadImageAsRgbaCover(string path, int width, int height)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Image path is required.", nameof(path));

        using var src = new Bitmap(path);
        using var dst = new Bitmap(width, height, PixelFormat.Format32bppArgb);

        using (var g = Graphics.FromImage(dst))
        {
            // Clearing to black gives any destination pixels the draw leaves uncovered a defined
            // value instead of transparent zeros.
            g.Clear(Color.Black);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            double srcRatio = src.Width / (double)src.Height;
            double dstRatio = width / (double)height;
            int cropW, cropH;
            // The crop keeps the target aspect ratio: a 4000x3000 source into 1920x1080 takes the
            // else branch, giving cropW 4000 and cropH round(4000 / 1.7778) = 2250, then cropY
            // (3000 - 2250) / 2 = 375.
            if (srcRatio > dstRatio)
            {
                cropH = src.Height;
                cropW = (int)Math.Round(cropH * dstRatio);
            }
            else
            {
                cropW = src.Width;
                cropH = (int)Math.Round(cropW / dstRatio);
            }

            // Keeps the source rectangle at least one pixel wide and high when extreme ratios
            // round a side down to zero.
            if (cropW < 1) cropW = 1;
            if (cropH < 1) cropH = 1;
            // Centers the crop and, through the clamp, keeps its origin inside the source even if
            // rounding makes the crop slightly larger than the image.
            int cropX = Math.Clamp((src.Width - cropW) / 2, 0, Math.Max(0, src.Width - cropW));
            int cropY = Math.Clamp((src.Height - cropH) / 2, 0, Math.Max(0, src.Height - cropH));
            var routeCrop = new Rectangle(cropX, cropY, cropW, cropH);
            var destA = new Rectangle(0, 0, width, height);
            g.DrawImage(src, destA, routeCrop, GraphicsUnit.Pixel);
        }

        var data = dst.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = data.Stride;
            // Copies whole locked rows, including any padding past width * 4 bytes that a row may
            // carry.
            int bytes = Math.Abs(stride) * height;
            var buffer = new byte[bytes];
            Marshal.Copy(data.Scan0, buffer, 0, bytes);

            // The checked multiply throws OverflowException for huge sizes instead of allocating a
            // wrong-sized array.
            var output = new byte[checked(width * height * 4)];
            int rowBytes = width * 4;
            for (int y = 0; y < height; y++)
            {
                // Source rows advance by the locked stride while output rows advance by exactly
                // width * 4, which strips any row padding.
                int srcRow = y * stride;
                int dstRow = y * rowBytes;
                for (int x = 0; x < width; x++)
                {
                    int srcPixel = srcRow + x * 4;
                    int dstPixel = dstRow + x * 4;
                    // Swaps bytes 0 and 2 to turn the bitmap's blue-first memory order into
                    // red-first; green and alpha keep their positions.
                    output[dstPixel + 0] = buffer[srcPixel + 2];
                    output[dstPixel + 1] = buffer[srcPixel + 1];
                    output[dstPixel + 2] = buffer[srcPixel + 0];
                    output[dstPixel + 3] = buffer[srcPixel + 3];
                }
            }

            return output;
        }
        finally
        {
            // Unlocking in finally releases the bitmap even when the copy throws, before the using
            // statement disposes it.
            dst.UnlockBits(data);
        }
    }
}
