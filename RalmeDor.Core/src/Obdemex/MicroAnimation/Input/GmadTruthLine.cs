/*
 * Mutable data holder for one script line with its source kind, role, order index and flags.
 * Weight defaults to 1.0 and Notes to an empty list, and ToString gives a 'SourceKind#OrderIndex:
 * Text' form.
 */
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.MicroAnimation.Input
{
    public sealed class GmadTruthLine
    {
        public string Text { get; set; } = string.Empty;

        public GmadTruthSourceKind SourceKind { get; set; }

        public double Weight { get; set; } = 1.0;

        public List<string> Notes { get; set; } = new();

        public RalmeDor.Core.Obdemex.Enums.VideoStoryLineRole Role { get; set; }

        public int OrderIndex { get; set; }

        public bool IsAuthoritative { get; set; }

        public bool CarriesTiming { get; set; }

        public override string ToString()
        {
            return $"{SourceKind}#{OrderIndex}: {Text}";
        }
    }
}
