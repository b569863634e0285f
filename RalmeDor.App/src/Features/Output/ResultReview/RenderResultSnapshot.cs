namespace RalmeDor.App.Features.Output.ResultReview;

/// <summary>
/// One route from the result review back into editing. RouteKey is the stable key the card view
/// acts on; an unavailable route carries the reason shown instead of the button.
/// </summary>
public sealed record RenderResultReviewEditRoute(
    RenderResultReviewEditRouteKind Kind,
    string Title,
    string Description,
    bool IsAvailable,
    string UnavailableReason,
    string RouteKey);

/// <summary>
/// A saved record of one render result review; paths are stored only when the file existed when
/// the record was built.
/// </summary>
public sealed class RenderResultSnapshot
{
    public int Version { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid CardId { get; set; }
    public Guid JobId { get; set; }
    public string CardKind { get; set; } = string.Empty;
    public string CardTitle { get; set; } = string.Empty;
    public string OutputVideoPath { get; set; } = string.Empty;
    public string? BeforeVideoPath { get; set; }
    public double BeforeStartSeconds { get; set; }
    public string BeforeLabel { get; set; } = string.Empty;
    public string AfterLabel { get; set; } = string.Empty;
    public string? CaptionsPath { get; set; }
    public string? VttCaptionsPath { get; set; }
    public string? PublishDraftPath { get; set; }
    public List<string> Badges { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public StoryResultSnapshot? Story { get; set; }
    public BeatResultSnapshot? Beat { get; set; }
}

public sealed class StoryResultSnapshot
{
    public string? RawVideoSourcePath { get; set; }
    public string? SceneDirectorBasePreviewPath { get; set; }
    public bool SceneDirectorBasePreviewFresh { get; set; }
    public bool SceneDirectorCommittedSnapshotPresent { get; set; }
    public bool SceneDirectorRenderOverrideEnabled { get; set; }
    public string SceneDirectorProjectionSummary { get; set; } = string.Empty;
}

public sealed class BeatResultSnapshot
{
    public string? OriginalClipPath { get; set; }
    public double OriginalClipStartSeconds { get; set; }
    public string OriginalClipResolveSource { get; set; } = string.Empty;
    public string? MusicAudioPath { get; set; }
    public string SelectedVariant { get; set; } = string.Empty;
    public string BeatLabSelectedVariantRecipe { get; set; } = string.Empty;
    public string BeatLabSelectedVariantPreviewPath { get; set; } = string.Empty;
    public string BeatLabCommittedMixPreviewPath { get; set; } = string.Empty;
    public string BeatLabCommittedMixSignature { get; set; } = string.Empty;
    public int BeatLabDraftRevision { get; set; }
    public int EffectChipCount { get; set; }
    public int UserOwnedEffectCount { get; set; }
}
