/*
 * Turns a bound string file path into a frozen BitmapImage for WPF, returning null instead of
 * throwing for a non-string value, a blank path, a file that does not exist or any load failure.
 * ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Cache;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using RalmeDor.Core.Obdemex.Models;
using RalmeDor.App.ObdemexCanvas.Visuals;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public sealed class FilePathToBitmapNoCacheConverter : IValueConverter
    {
        public object? Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            try
            {
                string? path = value as string;
                if (path == null)
                {
                    return null;
                }

                // The path is trimmed first, so " C:\a.png " is found as "C:\a.png".
                path = path.Trim();

                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }

                if (!File.Exists(path))
                {
                    return null;
                }

                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not kept open.
                // IgnoreImageCache makes WPF read the file again even if it already loaded this
                // URI, so changes on disk show up.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // A relative path throws a UriFormatException here, and the catch below turns that
                // into null.
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                bmp.Freeze();

                return bmp;
            }
            catch
            {
                // Decode and I/O errors show as no image rather than a binding error.
                return null;
            }
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
