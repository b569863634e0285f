using System;
using System.Collections.ObjectModel;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.Commands.VideoStory
{
    /// <summary>
    /// Adds one story line to a video story and removes it again on undo. An index of -1 (or past
    /// the end) appends; any other index inserts there and renumbers the lines by position.
    /// </summary>
    public sealed class VideoStoryAddLineCommand : ICommand
    {
        private readonly VideoStoryCardData _story;
        private readonly VideoStoryLineData _line;
        private readonly int _index;
        private bool _executed;

        public string Name => "VideoStoryAddLine";

        public EngineCommandContext Context { get; }

        public VideoStoryAddLineCommand(VideoStoryCardData story, VideoStoryLineData line, int index, Guid cardId, string source = "Unknown", string detail = "")
        {
            _story = story ?? throw new ArgumentNullException(nameof(story));
            _line = line ?? throw new ArgumentNullException(nameof(line));
            _index = index;
            Context = new EngineCommandContext(cardId, source, detail);
        }

        public void Execute()
        {
            // The guard stops a second Execute from inserting the same line twice.
            if (_executed)
            {
                Log.Warning("[VS_ADD_LINE_CMD] Execute called twice | Card {CardId}", Context.TargetCardId);
                return;
            }

            // A story without a line collection gets an empty one first.
            _story.StoryLines ??= new ObservableCollection<VideoStoryLineData>();
            // An index equal to Count also appends. Appending does not renumber, so the new line
            // keeps the OrderIndex the caller gave it.
            if (_index < 0 || _index >= _story.StoryLines.Count)
            {
                _story.StoryLines.Add(_line);
            }
            else
            {
                _story.StoryLines.Insert(_index, _line);
                Renumber();
            }

            _executed = true;
        }

        public void Undo()
        {
            if (!_executed)
            {
                Log.Warning("[VS_ADD_LINE_CMD] Undo without Execute | Card {CardId}", Context.TargetCardId);
                return;
            }

            _story.StoryLines?.Remove(_line);
            Renumber();
            // Clearing the flag allows a redo through Execute.
            _executed = false;
        }

        private void Renumber()
        {
            for (int i = 0; i < _story.StoryLines.Count; i++)
                _story.StoryLines[i].OrderIndex = i;
        }
    }
}
