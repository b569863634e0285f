/*
 * Restarts the card's clip player at a saved resume position and passes reveal-video duration
 * probing through to an existing helper, alongside static loggers and a timing constant.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using SDrawingColor = System.Drawing.Color;
using RalmeDor.App;
using RalmeDor.App.ObdemexCanvas;
using RalmeDor.App.Services;
using RalmeDor.App.Views;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryCardView : UserControl, INotifyPropertyChanged
    {
        private static readonly Serilog.ILogger MetaUiLog = Serilog.Log.ForContext<VideoStoryCardView>();
        private static readonly TimeSpan NlrsMinimumRefreshSpacing = TimeSpan.FromMilliseconds(220);
        private static readonly Serilog.ILogger RevealVideoUiLog = Serilog.Log.ForContext<VideoStoryCardView>();

        /// <summary>
        /// Returns whatever GetRevealVideoDurationSeconds gives for the path, with no change.
        /// </summary>
        private double ProbeRevealVideoDurationSeconds(string path)
        {
            return GetRevealVideoDurationSeconds(path);
        }

        /// <summary>
        /// Any exception from playback, delay or seek is swallowed, so callers never see a failure
        /// from this method.
        /// </summary>
        private async Task RestartClipPlayerAtResumeAsync()
        {
            try
            {
                // Both awaits resume on the captured context, so the seek runs there after
                // playback starts.
                await PlaySelectedAsync(suppressScrollIntoView: true).ConfigureAwait(continueOnCapturedContext: true);
                await Task.Delay(250).ConfigureAwait(continueOnCapturedContext: true);
                // A negative resume time such as -3 seeks to 0; if there is no clip player,
                // nothing is sought.
                _clipPlayer?.SeekSeconds(Math.Max(0.0, _resumeSeconds));
            }
            catch
            {
            }
        }
    }
}
