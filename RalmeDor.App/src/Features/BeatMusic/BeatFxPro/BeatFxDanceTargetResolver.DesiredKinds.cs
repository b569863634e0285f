using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

internal static partial class BeatFxDanceTargetResolver
{
    /// <summary>
    /// The target kinds a beat effect asks the shared resolver for, from the same keywords as
    /// KindFromText. A body part falls back to the subject, and whole-frame or manual-surface
    /// intents ask for the subject itself.
    /// </summary>
    private static IReadOnlyList<MediaTargetEvidenceKind> ResolveDesiredKinds(string text)
    {
        var kind = KindFromText(text);
        return kind switch
        {
            MediaTargetEvidenceKind.FullFrame or MediaTargetEvidenceKind.DrawArea or MediaTargetEvidenceKind.Tap =>
                new[] { MediaTargetEvidenceKind.SubjectCore, MediaTargetEvidenceKind.Person },
            MediaTargetEvidenceKind.Face =>
                new[] { MediaTargetEvidenceKind.Face, MediaTargetEvidenceKind.Head },
            MediaTargetEvidenceKind.Body =>
                new[] { MediaTargetEvidenceKind.Body, MediaTargetEvidenceKind.SubjectBody, MediaTargetEvidenceKind.SubjectCore },
            MediaTargetEvidenceKind.BackgroundSafe =>
                new[] { MediaTargetEvidenceKind.BackgroundSafe, MediaTargetEvidenceKind.Background },
            _ => new[] { kind, MediaTargetEvidenceKind.SubjectCore }
        };
    }
}
