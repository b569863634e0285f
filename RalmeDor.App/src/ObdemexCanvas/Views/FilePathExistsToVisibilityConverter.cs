/*
 * Turns a path string into a Visibility for XAML bindings. It is visible when the trimmed,
 * non-blank path names an existing file, and the result is inverted when the parameter is
 * "missing" in any letter case. Conversion back is not supported.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public sealed class FilePathExistsToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool exists = false;
            try
            {
                if (value is string s && !string.IsNullOrWhiteSpace(s))
                    exists = File.Exists(s.Trim());
            }
            catch
            {
                exists = false;
            }

            if (string.Equals(parameter as string, "missing", StringComparison.OrdinalIgnoreCase))
                return exists ? Visibility.Collapsed : Visibility.Visible;

            return exists ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
