using System;

namespace RalmeDor.Core.Obdemex.Models
{
    /// <summary>
    /// Represents a single slide (image, audio, or text) within a Obdemex card.
    /// Multiple slides can be grouped to form one visual card sequence.
    /// </summary>
    public class ObdemexSlide
    {
        /// <summary>Unique ID of the slide.</summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>Optional index in the original script file.</summary>
        public int SourceLineIndex { get; set; } = -1;

        /// <summary>Timestamp of the last edit (for preview updates).</summary>
        public DateTime LastEditedAt { get; set; } = DateTime.MinValue;

        /// <summary>Confidence level of the parser for this slide (0–1).</summary>
        public double Confidence { get; set; } = 1.0;

        /// <summary>True if this slide should be rendered (false = skip in timeline).</summary>
        public bool IsActive { get; set; } = true;

        /// <summary>Optional image path for this slide.</summary>
        public string ImagePath { get; set; }

        /// <summary>Optional video clip path for animated visual slides.</summary>
        public string VideoPath { get; set; }

        /// <summary>Optional text to display or narrate.</summary>
        public string Text { get; set; }

        /// <summary>Optional audio path (voiceover, effect or music).</summary>
        public string AudioPath { get; set; }

        /// <summary>Duration in seconds for this slide.</summary>
        public double DurationSeconds { get; set; }

        /// <summary>Position of the slide in the order within the card.</summary>
        public int OrderIndex { get; set; } = 0;

        /// <summary>Debug-safe serialization of the slide.</summary>
        public override string ToString()
        {
            // Null paths print as "none", and null text gives a length of 0.
            return $"Slide(Id={Id}, Img={ImagePath ?? "none"}, Vid={VideoPath ?? "none"}, " +
                   $"Audio={AudioPath ?? "none"}, TextLen={Text?.Length ?? 0}, Dur={DurationSeconds}s, Active={IsActive})";
        }

        /// <summary>Clone the slide for data safety (nondestructive copy).</summary>
        public ObdemexSlide Clone()
        {
            // The clone gets a new Id. OrderIndex is not copied, so the copy starts at 0.
            return new ObdemexSlide
            {
                Id = Guid.NewGuid(),
                ImagePath = this.ImagePath,
                VideoPath = this.VideoPath,
                Text = this.Text,
                AudioPath = this.AudioPath,
                DurationSeconds = this.DurationSeconds,
                IsActive = this.IsActive,
                SourceLineIndex = this.SourceLineIndex,
                Confidence = this.Confidence,
                LastEditedAt = this.LastEditedAt
            };
        }
    }
}
