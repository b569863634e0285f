using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RalmeDor.App.QoL.Actions;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Dialog that edits a copy of the story lines (role and text). Nothing reaches the story until
    /// the caller, after Save, calls SaveIntoStory. Ctrl+S saves as the Save button does.
    /// </summary>
    public partial class VideoStoryStoryEditorWindow : Window, IQoLSaveTargetV1
    {
        private readonly ObservableCollection<LineRow> _lines = new();

        public VideoStoryStoryEditorWindow(VideoStoryCardData story)
        {
            if (story == null) throw new ArgumentNullException(nameof(story));

            InitializeComponent();

            // Rows are copies sorted by OrderIndex, and a null collection gives an empty list.
            // Edits touch only these copies until SaveIntoStory.
            foreach (var line in (story.StoryLines ?? new ObservableCollection<VideoStoryLineData>()).OrderBy(l => l.OrderIndex))
            {
                _lines.Add(new LineRow
                {
                    Role = line.Role,
                    Text = line.Text ?? string.Empty,
                    TargetClipIndex = line.TargetClipIndex,
                    VoiceAudioPath = line.VoiceAudioPath,
                    DurationSeconds = line.DurationSeconds
                });
            }

            LinesList.ItemsSource = _lines;
        }

        /// <summary>
        /// Replaces the story lines with the edited ones, numbered in list order.
        /// </summary>
        public void SaveIntoStory(VideoStoryCardData story)
        {
            if (story == null) throw new ArgumentNullException(nameof(story));

            // The lines are replaced wholesale, so saving an empty list leaves the story with no
            // lines.
            story.StoryLines ??= new ObservableCollection<VideoStoryLineData>();
            story.StoryLines.Clear();
            for (int i = 0; i < _lines.Count; i++)
            {
                var row = _lines[i];
                // OrderIndex is renumbered 0..n-1 by list position, so gaps or duplicate indices
                // from the loaded story vanish. Only the text changes besides: it is trimmed.
                story.StoryLines.Add(new VideoStoryLineData
                {
                    Role = row.Role,
                    OrderIndex = i,
                    Text = (row.Text ?? string.Empty).Trim(),
                    TargetClipIndex = row.TargetClipIndex,
                    VoiceAudioPath = row.VoiceAudioPath,
                    DurationSeconds = row.DurationSeconds
                });
            }
        }

        private void OnAddLineClick(object sender, RoutedEventArgs e)
        {
            // A new row inherits the last row's role; the first row takes the enum default.
            var role = _lines.Count > 0 ? _lines[_lines.Count - 1].Role : default;
            _lines.Add(new LineRow { Role = role });
        }

        private void OnRemoveLineClick(object sender, RoutedEventArgs e)
        {
            // Each remove button's Tag carries its row.
            if (sender is FrameworkElement { Tag: LineRow row })
                _lines.Remove(row);
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog; the caller must still
            // call SaveIntoStory.
            DialogResult = true;
        }

        public Task<bool> TrySaveAsync(string source)
        {
            // The Ctrl+S path always reports success.
            DialogResult = true;
            return Task.FromResult(true);
        }

        internal sealed class LineRow
        {
            public VideoStoryLineRole Role { get; set; }
            public string Text { get; set; } = string.Empty;
            public int? TargetClipIndex { get; set; }
            public string? VoiceAudioPath { get; set; }
            public double DurationSeconds { get; set; }
            /// <summary>
            /// Each row returns the full role list for its own combo box.
            /// </summary>
            public Array RoleOptions => Enum.GetValues(typeof(VideoStoryLineRole));
        }
    }
}
