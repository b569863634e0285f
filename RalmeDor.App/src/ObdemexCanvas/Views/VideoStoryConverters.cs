/*
 * Two WPF one-way value converters turn video story data into duration labels. Each label is a
 * number of seconds with one decimal place and an "s" suffix, formatted with invariant culture.
 * One converter estimates narration time from the words in a sequence of story lines. The other
 * uses a card's narration duration or its timeline total. Both return a fallback label on any
 * exception and throw on ConvertBack.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using RalmeDor.App;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public sealed class VideoStoryNarrationEstimateConverter : IValueConverter
    {
        /// <summary>
        /// Speaking rate used to turn a word count into seconds; the pause below is added once
        /// between each pair of counted lines.
        /// </summary>
        private const double WordsPerSecond = 2.6;
        private const double PerLinePauseSeconds = 0.15;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                IEnumerable lines = value as IEnumerable;
                if (lines == null)
                {
                    return "n/a";
                }

                int wordCount = 0;
                int lineCount = 0;
                foreach (object line in lines)
                {
                    VideoStoryLineData lineData = line as VideoStoryLineData;
                    // Null items, items of other types and blank lines are skipped, so they add
                    // neither words nor a pause.
                    if (lineData == null || string.IsNullOrWhiteSpace(lineData.Text))
                    {
                        continue;
                    }

                    wordCount += CountWords(lineData.Text);
                    lineCount++;
                }

                if (wordCount <= 0)
                {
                    return "n/a";
                }

                // Example: 26 words over 3 lines gives 26 / 2.6 = 10.0 plus 2 × 0.15 = 0.3,
                // returned as "10.3s".
                double seconds = (wordCount / WordsPerSecond) + ((Math.Max(0, lineCount - 1)) * PerLinePauseSeconds);
                return seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
            }
            catch
            {
                return "n/a";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static int CountWords(string text)
        {
            try
            {
                // A null separator array splits on any whitespace, and RemoveEmptyEntries drops
                // the empty tokens between repeated spaces, so "a  b" counts as 2.
                var tokens = text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
                return tokens.Length;
            }
            catch
            {
                return 0;
            }
        }
    }

    public sealed class VideoStoryFinalTimelineDurationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                VideoStoryCardData card = value as VideoStoryCardData;
                if (card == null)
                {
                    return "0.0s";
                }

                double seconds;
                // With beat markers on, a narration duration above 0.01 wins; otherwise the card
                // computes its total from its timeline.
                if (card.BeatMarkersEnabled && card.NarrationDurationSeconds > 0.01)
                {
                    seconds = card.NarrationDurationSeconds;
                }
                else
                {
                    seconds = card.GetTotalTimelineDurationSeconds();
                }

                // Tiny or negative totals are clamped to zero, so the label shows "0.0s" rather
                // than a negative value.
                if (seconds <= 0.001)
                {
                    seconds = 0.0;
                }

                return seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
            }
            catch
            {
                return "0.0s";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
