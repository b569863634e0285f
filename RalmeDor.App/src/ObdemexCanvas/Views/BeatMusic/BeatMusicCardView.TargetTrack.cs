/*
 * Has the model prepare the Beat Lab target track for a preview file. A flag makes overlapping
 * calls return at once instead of preparing twice. Failures are logged as warnings and not
 * rethrown, and the flag is cleared either way.
 */
using NAudio.Wave;
using Serilog;
using RalmeDor.Core.Infrastructure;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic
{
    public partial class BeatMusicCardView : UserControl
    {
        private async Task EnsureBeatLabTargetTrackPreparedAsync(string previewPath)
        {
            if (_beatLabTargetTrackPreparing)
            {
                return;
            }

            _beatLabTargetTrackPreparing = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI context, so the overlay refresh below can
                // read RemixDeckMedia; with no deck media it uses 0 seconds.
                await Model.PrepareBeatLabTargetTrackAsync(previewPath).ConfigureAwait(true);
                UpdateBeatLabTargetOverlayTime(RemixDeckMedia?.Position.TotalSeconds ?? 0);
                Log.Information("[BEAT_LAB_TARGET_OVERLAY_TRACK_READY] Preview={Preview}", Path.GetFileName(previewPath));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[BEAT_LAB_TARGET_OVERLAY_TRACK_FAIL] Preview={Preview}", Path.GetFileName(previewPath));
            }
            finally
            {
                _beatLabTargetTrackPreparing = false;
            }
        }
    }
}
