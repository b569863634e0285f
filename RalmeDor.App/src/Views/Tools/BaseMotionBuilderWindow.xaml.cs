/*
 * Turns one chosen still image into one or more short portrait MP4 clips by building ffmpeg
 * zoom/pan arguments and running ffmpeg once per clip. The text boxes feed BuildRequest, which
 * clamps each value and packs the values into a request. UpdateCommandPreview reuses that request
 * to show the command line. OnGenerateClick clones it for each clip, nudges the pan and writes the
 * files into a per-card temp folder. The handlers share only the selected image path and the list
 * of finished clip paths, which a caller can read after the window closes with a true dialog
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Models;
using Microsoft.Win32;
using Serilog;

namespace RalmeDor.App.Views.Tools
{
    /// <summary>
    /// BaseMotion Builder UI.
    /// - Generates a ffmpeg zoompan video from a single image.
    /// - Lets you generate multiple clips and add them into a card.
    /// </summary>
    public partial class BaseMotionBuilderWindow : Window
    {
        /// <summary>
        /// Picks the card's own output folder and is written into license-block log entries.
        /// </summary>
        private readonly Guid _cardId;
        /// <summary>
        /// Null until the user picks a file; while null, BuildRequest returns null, so the preview
        /// shows a hint and generation stops early.
        /// </summary>
        private string? _imagePath;

        /// <summary>
        /// Filled only by OnGenerateClick and cleared at the start of each run, so after a failed
        /// run it holds just the clips that finished before the failure.
        /// </summary>
        public List<string> GeneratedVideos { get; } = new List<string>();

        public BaseMotionBuilderWindow(Guid cardId)
        {
            InitializeComponent();
            _cardId = cardId;

            // The presets are added in this order, so index 2 below selects Rotate, whose starting
            // values match BuildRequest's fallback pan and rotation.
            PresetCombo.Items.Add(FfmpegBaseMotionArgsBuilder.Preset.Wide);
            PresetCombo.Items.Add(FfmpegBaseMotionArgsBuilder.Preset.Tighter);
            PresetCombo.Items.Add(FfmpegBaseMotionArgsBuilder.Preset.Rotate);
            PresetCombo.SelectedIndex = 2;

            // Hints and preview both read the selected preset and cast it directly, so they must
            // run after the combo has a selection.
            ApplyPresetHints();
            UpdateCommandPreview();

            // Runs after the preview because BuildRequest writes "Select an image first." to the
            // status; checking the license last lets a blocked reason be the message shown.
            ApplyLicenseState();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        private bool EnsureLicenseAllowsBaseMotion()
        {
            // When the feature is allowed the status text is left as it is; otherwise the reason
            // from the license service is logged with the card id and shown.
            if (LicenseService.Instance.IsBatchFeatureAllowed(LicenseFeatures.BaseMotionBuilder, "BaseMotionBuilder", out var reason))
                return true;

            Log.Warning("[BASEMOTION_BLOCKED_BY_LICENSE] Card={CardId} Reason={Reason}", _cardId, reason);
            StatusText.Text = reason;
            return false;
        }

        private void ApplyLicenseState()
        {
            _ = EnsureLicenseAllowsBaseMotion();
        }

        private void OnSelectImageClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var ofd = new OpenFileDialog
                {
                    Title = "Select an image (PNG/JPG/WebP)",
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.webp|All files|*.*",
                    CheckFileExists = true
                };

                // A cancelled dialog leaves the previous image and preview in place.
                if (ofd.ShowDialog(this) != true)
                    return;

                _imagePath = ofd.FileName;
                ImagePathText.Text = _imagePath;

                UpdateCommandPreview();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[BASEMOTION_SELECT_IMAGE_FAIL]");
                StatusText.Text = "Failed to select image. Check logs.";
            }
        }

        private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyPresetHints();

            // Each preset writes its own starting numbers into the boxes, replacing anything
            // typed; the else branch covers Rotate, the only preset with a nonzero rotation.
            var preset = (FfmpegBaseMotionArgsBuilder.Preset)PresetCombo.SelectedItem;
            if (preset == FfmpegBaseMotionArgsBuilder.Preset.Wide)
            {
                ZoomBox.Text = "0.030";
                PanXBox.Text = "6";
                PanYBox.Text = "10";
                RotateBox.Text = "0";
            }
            else if (preset == FfmpegBaseMotionArgsBuilder.Preset.Tighter)
            {
                ZoomBox.Text = "0.035";
                PanXBox.Text = "14";
                PanYBox.Text = "18";
                RotateBox.Text = "0";
            }
            else
            {
                ZoomBox.Text = "0.035";
                PanXBox.Text = "18";
                PanYBox.Text = "22";
                RotateBox.Text = "0.0028";
            }

            UpdateCommandPreview();
        }

        private void ApplyPresetHints()
        {
            var preset = (FfmpegBaseMotionArgsBuilder.Preset)PresetCombo.SelectedItem;
            PresetExplain.Text = FfmpegBaseMotionArgsBuilder.DescribePreset(preset);
            PresetSuggest.Text = "Beat 3 suggestion: " + FfmpegBaseMotionArgsBuilder.SuggestValuesForBeat3(preset);
        }

        private void UpdateCommandPreview()
        {
            try
            {
                // With no image the request is null and the command box shows a hint; any
                // exception from building the args is caught, so bad input only changes the
                // preview text.
                var req = BuildRequest(previewOnly: true);
                if (req == null)
                {
                    CommandBox.Text = "Select an image to see the generated ffmpeg command.";
                    return;
                }

                var args = FfmpegBaseMotionArgsBuilder.BuildArgs(req);
                CommandBox.Text = "ffmpeg " + args;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BASEMOTION_CMD_PREVIEW_FAIL]");
                CommandBox.Text = "Command preview failed. Check inputs.";
            }
        }

        private async void OnGenerateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked again at click time, so a blocked license stops the run before ffmpeg is
                // checked or started.
                if (!EnsureLicenseAllowsBaseMotion())
                    return;

                StatusText.Text = "Checking FFmpeg...";
                var status = await FfmpegHelper.CheckStatusAsync();
                if (status != FfmpegStatus.Available)
                {
                    StatusText.Text = "FFmpeg not available. Open Settings and configure it.";
                    return;
                }

                var ffmpeg = FfmpegHelper.GetResolvedFfmpegPath();
                if (string.IsNullOrWhiteSpace(ffmpeg))
                {
                    StatusText.Text = "FFmpeg path is missing. Open Settings.";
                    return;
                }

                var reqBase = BuildRequest(previewOnly: false);
                // A null request means no image was chosen, and BuildRequest has already put that
                // reason in the status text.
                if (reqBase == null)
                    return;

                // The clip count is clamped to 1..30; text that does not parse gives 3.
                int count = ParseInt(CountBox.Text, 1, 30, 3);

                // Clips are named motion_01.mp4, motion_02.mp4 and so on inside this card's
                // folder, so a later run reuses the same file names.
                var outDir = GetCardMotionDir(_cardId);
                Directory.CreateDirectory(outDir);

                GeneratedVideos.Clear();
                StatusText.Text = $"Generating {count} clip(s)...";

                using var cts = new CancellationTokenSource();

                for (int i = 0; i < count; i++)
                {
                    var outFile = Path.Combine(outDir, $"motion_{i + 1:00}.mp4");

                    // Cloning keeps reqBase unchanged, so each clip's offset is computed from the
                    // original values instead of stacking on the previous clip.
                    var req = Clone(reqBase);
                    req.OutputVideoPath = outFile;

                    // Slight variation per clip so you can quickly choose.
                    req.PanX = req.PanX + (i * 2);
                    // With PanX 18 and PanY 22, clip 1 uses 18/22, clip 2 uses 20/21 and clip 3
                    // uses 22/20; these offsets are added after clamping, so a PanY of 0 gives -1
                    // on the second clip.
                    req.PanY = req.PanY - (i * 1);

                    var args = FfmpegBaseMotionArgsBuilder.BuildArgs(req);

                    StatusText.Text = $"Running FFmpeg ({i + 1}/{count})...";
                    var res = await FfmpegProcessRunner.RunAsync(ffmpeg, args, onStdErrLine: null, ct: cts.Token);

                    // A clip counts only if the runner reports success and the file exists; the
                    // first failing clip ends the run with its exit code and output logged, and
                    // the window stays open.
                    if (!res.Success || !File.Exists(outFile))
                    {
                        StatusText.Text = "FFmpeg failed. Check logs.";
                        Log.Error("[BASEMOTION_FFMPEG_FAIL] Exit={Exit} Out={Out} Err={Err}", res.ExitCode, res.StdOut, res.StdErr);
                        return;
                    }

                    GeneratedVideos.Add(outFile);
                }

                StatusText.Text = $"Done. Generated {GeneratedVideos.Count} clip(s). Close this window to add them.";
                // A true dialog result is set only when every requested clip was produced.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[BASEMOTION_GENERATE_FAIL]");
                StatusText.Text = "Generation failed. Check logs.";
            }
        }

        private FfmpegBaseMotionArgsBuilder.BuildRequest? BuildRequest(bool previewOnly)
        {
            if (string.IsNullOrWhiteSpace(_imagePath))
            {
                StatusText.Text = "Select an image first.";
                return null;
            }

            // Keep defaults stable for portrait.
            int fps = ParseInt(FpsBox.Text, 24, 120, 60);
            // Each box is parsed with the invariant culture and then clamped: "200" frames per
            // second becomes 120, and a zoom typed as "0,035" does not parse, so it falls back to
            // 0.035.
            double duration = ParseDouble(DurationBox.Text, 1, 30, 5);

            double zoom = ParseDouble(ZoomBox.Text, 0, 0.12, 0.035);
            double panX = ParseDouble(PanXBox.Text, 0, 120, 18);
            double panY = ParseDouble(PanYBox.Text, 0, 120, 22);
            double rotate = ParseDouble(RotateBox.Text, 0, 0.02, 0.0028);

            var preset = (FfmpegBaseMotionArgsBuilder.Preset)PresetCombo.SelectedItem;
            // The rotation box is ignored unless Rotate is selected, even when it holds a nonzero
            // value.
            if (preset != FfmpegBaseMotionArgsBuilder.Preset.Rotate)
                rotate = 0;

            // The output size is fixed at 1080x1920. The output path is a temp file only for
            // preview; for generation it is left empty and set for each clip by OnGenerateClick.
            return new FfmpegBaseMotionArgsBuilder.BuildRequest
            {
                InputImagePath = _imagePath!,
                OutputVideoPath = previewOnly ? Path.Combine(Path.GetTempPath(), "RalmeDor", "preview_motion.mp4") : string.Empty,
                Width = 1080,
                Height = 1920,
                Fps = fps,
                DurationSeconds = duration,
                ZoomAmount = zoom,
                PanX = panX,
                PanY = panY,
                RotateAmount = rotate,
                MotionPreset = preset
            };
        }

        /// <summary>
        /// Copies every field into a new object, so per-clip edits to the output path and pan do
        /// not touch the shared base request.
        /// </summary>
        private static FfmpegBaseMotionArgsBuilder.BuildRequest Clone(FfmpegBaseMotionArgsBuilder.BuildRequest r)
        {
            return new FfmpegBaseMotionArgsBuilder.BuildRequest
            {
                InputImagePath = r.InputImagePath,
                OutputVideoPath = r.OutputVideoPath,
                Width = r.Width,
                Height = r.Height,
                Fps = r.Fps,
                DurationSeconds = r.DurationSeconds,
                ZoomAmount = r.ZoomAmount,
                PanX = r.PanX,
                PanY = r.PanY,
                RotateAmount = r.RotateAmount,
                MotionPreset = r.MotionPreset
            };
        }

        /// <summary>
        /// A parse failure takes def first and clamping comes after, so a def outside min..max
        /// would also be clamped.
        /// </summary>
        private static int ParseInt(string? s, int min, int max, int def)
        {
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                v = def;
            if (v < min) v = min;
            if (v > max) v = max;
            return v;
        }

        private static double ParseDouble(string? s, double min, double max, double def)
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                v = def;
            if (v < min) v = min;
            if (v > max) v = max;
            return v;
        }

        private static string GetCardMotionDir(Guid cardId)
        {
            // "N" formats the GUID as 32 digits without hyphens.
            return Path.Combine(Path.GetTempPath(), "RalmeDor", "RenderEngineV2", "VideoStory", cardId.ToString("N"), "BaseMotion");
        }
    }
}
