/*
 * Renders SVG files to frozen WPF bitmaps for Image elements through two attached properties:
 * Source, a resource or file path, and OverrideColor, a tint brush. Setting either property calls
 * the same change handler. That handler works out a pixel size from the Image's Width and Height
 * and builds a cache key. On a cache miss it resolves a stream, optionally rewrites the SVG's
 * colors to the tint, and rasterizes the result with Svg.Skia and SkiaSharp. Finished bitmaps go
 * into a static cache shared by every Image, and the failure paths here log and clear the Image's
 * source instead of throwing.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace RalmeDor.App.UI
{
    /// <summary>
    /// Allows reactive, tintable SVGs loaded from embedded resources.
    /// </summary>
    public static class SvgHelper
    {
        /// <summary>
        /// Rendered bitmaps keyed by assembly, path hash, pixel size and tint. ConcurrentDictionary
        /// lets lookups and inserts run without a lock. Nothing in this class removes entries, so
        /// each distinct key stays for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapImage> _cache = new();
        /// <summary>
        /// Paths already reported as missing. A path that can't be resolved logs this warning once,
        /// not every time an Image is pointed at it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _missingLogged = new();


        /// <summary>
        /// Attached string path read by OnSourceChanged. The default is null, which clears the
        /// Image. Only Image targets react; on any other element the value is stored but ignored.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(SvgHelper), 
                new PropertyMetadata(null, OnSourceChanged));

        public static void SetSource(DependencyObject element, string value)
        {
            element.SetValue(SourceProperty, value);
        }

        public static string GetSource(DependencyObject element)
        {
            return (string)element.GetValue(SourceProperty);
        }


        /// <summary>
        /// Attached tint brush that shares OnSourceChanged, so changing the color re-renders the
        /// SVG. Only a SolidColorBrush tints. Any other brush, or null, renders the SVG's own
        /// colors and puts "none" in the cache key.
        /// </summary>
        public static readonly DependencyProperty OverrideColorProperty =
            DependencyProperty.RegisterAttached("OverrideColor", typeof(Brush), typeof(SvgHelper), 
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSourceChanged));

        public static void SetOverrideColor(DependencyObject element, Brush value)
        {
            element.SetValue(OverrideColorProperty, value);
        }

        public static Brush? GetOverrideColor(DependencyObject element)
        {
            return (Brush?)element.GetValue(OverrideColorProperty);
        }

        /// <summary>
        /// Runs on every change of Source or OverrideColor and reads both current values, so the
        /// last change decides the image whatever order XAML sets them in. The size is read only
        /// here, so a later change to Width or Height alone doesn't re-render.
        /// </summary>
        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Image img) return;
            
            string? path = GetSource(img);
            if (string.IsNullOrWhiteSpace(path))
            {
                img.Source = null;
                return;
            }

            try
            {
                // Auto (NaN) or non-positive sizes fall back to 32 px. The cast truncates, so a
                // Width of 24.7 renders at 24 px.
                int targetWidth = (int)(double.IsNaN(img.Width) || img.Width <= 0 ? 32 : img.Width);
                int targetHeight = (int)(double.IsNaN(img.Height) || img.Height <= 0 ? 32 : img.Height);

                string asmName = (Application.ResourceAssembly ?? Assembly.GetExecutingAssembly()).GetName().Name ?? "RalmeDor.App";
                // Normalizing separators and dropping the leading slash makes "Icons\a.svg" and
                // "/Icons/a.svg" share one cache entry.
                var normCachePath = path.Replace("\\", "/").TrimStart('/');
                
                Brush? overrideBrush = GetOverrideColor(img);
                // Only RGB enters the key, matching the RGB-only hex written into the SVG below.
                // Solid brushes that differ only in alpha therefore share a key and an image.
                string colorHash = overrideBrush is SolidColorBrush scb ? $"{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}" : "none";
                string pathHash = normCachePath.GetHashCode().ToString("X");
                // For example, a red tint at the default size gives a key of the form
                // asm|hash|32x32|FF0000.
                var cacheKey = $"{asmName}|{pathHash}|{targetWidth}x{targetHeight}|{colorHash}";
                
                // A hit hands the same frozen bitmap to this Image, so many Images can share one
                // bitmap instance.
                if (_cache.TryGetValue(cacheKey, out var cached))
                {
                    img.Source = cached;
                    return;
                }

                using (var stream = ResolveSvgStream(path))
                {
                    if (stream == null)
                    {
                        // ResolveSvgStream has already logged each failed attempt; this extra
                        // warning fires once per raw path string.
                        if (!_missingLogged.ContainsKey(path))
                        {
                            _missingLogged[path] = true;
                            Core.Services.LoggerService.LogWarning("SvgHelper", $"SVG not found or could not resolve path: {path}");
                        }
                        img.Source = null;
                        return;
                    }

                    BitmapImage? bitmap = null;
                    var overrideSolid = overrideBrush as SolidColorBrush;
                    if (overrideSolid != null)
                    {
                         var color = overrideSolid.Color;
                         string colorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                        // Reading the whole SVG as text lets the color rewrites below run before
                        // rendering.
                        using (var reader = new StreamReader(stream))
                        {
                            var svgContent = reader.ReadToEnd();
                            // Handles the attribute form first: for a red tint,
                            // fill="currentColor" becomes fill="#FF0000".
                            svgContent = Regex.Replace(svgContent, "(fill|stroke)=\"currentColor\"", $"$1=\"{colorHex}\"", RegexOptions.IgnoreCase);
                            // Any remaining currentColor, for example inside a style attribute,
                            // gets the hex too.
                            svgContent = Regex.Replace(svgContent, "currentColor", colorHex, RegexOptions.IgnoreCase);
                            // In style blocks, replaces a six-digit color, with or without "#",
                            // that ends the last declaration of a rule: ".a{fill:#123456;}"
                            // becomes ".a{fill:#FF0000;}". Colors followed by further
                            // declarations, or written with three digits, are not matched.
                            svgContent = Regex.Replace(svgContent, @"#?[A-Fa-f0-9]{6}\s*;\s*}", $"{colorHex};}}", RegexOptions.IgnoreCase);
                            
                            // Re-encoded as UTF-8 into a fresh stream, because the reader has
                            // already consumed the original one.
                            var bytes = System.Text.Encoding.UTF8.GetBytes(svgContent);
                            using (var memStream = new MemoryStream(bytes))
                            {
                                bitmap = RenderSvgToBitmap(memStream, targetWidth, targetHeight);
                            }
                        }
                    }
                    else
                    {
                        // The untinted path passes the resolved stream straight to the renderer,
                        // rewinding it only when the stream supports seeking.
                        if (stream.CanSeek) stream.Position = 0;
                        bitmap = RenderSvgToBitmap(stream, targetWidth, targetHeight);
                    }

                    if (bitmap != null)
                    {
                        // Only successful renders are cached, so a null result is tried again on
                        // the next property change.
                        _cache[cacheKey] = bitmap;
                        img.Source = bitmap;
                    }
                    else
                    {
                        Core.Services.LoggerService.LogWarning("SvgHelper", $"SVG rendered null: {path}");
                        img.Source = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Core.Services.LoggerService.LogError("SvgHelper", $"Failed to render SVG: {e.NewValue}", ex);
                img.Source = null;
            }
        }

        /// <summary>
        /// Tries three locations in order and returns the first stream found. First a pack URI in
        /// the resource assembly's component namespace using the normalized path. Then the raw path
        /// on disk, where relative paths resolve against the process's current directory. Last a
        /// pack URI with no assembly part. Each failed attempt is logged before the next is tried,
        /// and null means all three failed. The caller owns and disposes the returned stream.
        /// </summary>
        private static Stream? ResolveSvgStream(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            var normPath = path.Replace("\\", "/").TrimStart('/');

            try
            {
                var asmName = Application.ResourceAssembly?.GetName().Name ?? Assembly.GetExecutingAssembly().GetName().Name;
                var packUri = new Uri($"pack://application:,,,/{asmName};component/{normPath}", UriKind.Absolute);
                var res = Application.GetResourceStream(packUri);
                if (res != null) return res.Stream;
            }
            catch (Exception ex) { Core.Services.LoggerService.LogWarning("SvgHelper", $"Pack-URI attempt 1 failed for {path}: {ex.Message}"); }

            try
            {
                string fullPath = System.IO.Path.IsPathRooted(path) ? path : System.IO.Path.GetFullPath(path);
                if (System.IO.File.Exists(fullPath))
                {
                    return System.IO.File.OpenRead(fullPath);
                }
            }
            catch (Exception ex) { Core.Services.LoggerService.LogWarning("SvgHelper", $"File system attempt failed for {path}: {ex.Message}"); }

            try
            {
                var packUri = new Uri($"pack://application:,,,/{normPath}", UriKind.Absolute);
                var res = Application.GetResourceStream(packUri);
                if (res != null) return res.Stream;
            }
            catch (Exception ex) { Core.Services.LoggerService.LogWarning("SvgHelper", $"Pack-URI attempt 2 failed for {path}: {ex.Message}"); }

            Core.Services.LoggerService.LogWarning("SvgHelper", $"Failed to resolve any valid stream for path: {path}");
            return null;
        }

          /// <summary>
          /// Draws the SVG into a transparent BGRA surface of the target size, scaled uniformly to
          /// fit and centered, then goes through PNG into a BitmapImage. Returns null when Svg.Skia
          /// yields no picture, when the surface or the encoding fails, or when anything throws
          /// (which is logged).
          /// </summary>
          private static BitmapImage? RenderSvgToBitmap(Stream svgStream, int targetWidth, int targetHeight)
        {
            try
            {
                using var skSvg = new Svg.Skia.SKSvg();
                skSvg.Load(svgStream);

                if (skSvg.Picture == null)
                    return null;

                var bounds = skSvg.Picture.CullRect;
                // Clamping to 1 keeps an empty cull rect from dividing by zero in the scale below.
                float srcWidth = Math.Max(1f, bounds.Width);
                float srcHeight = Math.Max(1f, bounds.Height);

                int width = Math.Max(1, targetWidth);
                int height = Math.Max(1, targetHeight);

                // Fits inside while keeping the aspect ratio. A 24x12 SVG into 32x32 gives scale =
                // min(1.333, 2.667) = 1.333, drawn at 32x16, offsetX 0, offsetY 8.
                float scale = Math.Min(width / srcWidth, height / srcHeight);
                float drawWidth = srcWidth * scale;
                float drawHeight = srcHeight * scale;
                float offsetX = (width - drawWidth) * 0.5f;
                float offsetY = (height - drawHeight) * 0.5f;

                using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
                if (surface == null)
                    return null;

                var canvas = surface.Canvas;
                canvas.Clear(SkiaSharp.SKColors.Transparent);
                // Translating before scaling keeps the offset in output pixels rather than SVG
                // units.
                canvas.Translate(offsetX, offsetY);
                canvas.Scale(scale, scale);
                canvas.DrawPicture(skSvg.Picture);
                canvas.Flush();

                using var image = surface.Snapshot();
                using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                if (encoded == null)
                    return null;

                using var ms = new MemoryStream(encoded.ToArray());
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes fully during EndInit, so the memory stream can be disposed when
                // this method returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread, which the shared
                // static cache relies on.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                Core.Services.LoggerService.LogError("SvgHelper", "RenderSvgToBitmap failed", ex);
                return null;
            }
        }
    }
}
