using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

/// <summary>
/// A painted mood over a time span, tied to a target. It suggests a behavior or, failing that, a
/// fallback toy that the render projection turns into an event.
/// </summary>
public sealed class SceneDirectorMoodField
{
    private const string DefaultMoodId = "mood.manual";
    private const string DefaultLabel = "Mood";
    private const string DefaultAccentHex = "#7FD6FF";

    public Guid MoodFieldId { get; set; } = Guid.NewGuid();
    public string MoodId { get; set; } = DefaultMoodId;
    public string Label { get; set; } = DefaultLabel;
    public string AccentHex { get; set; } = DefaultAccentHex;
    public double Intensity { get; set; } = 0.75;
    public string? SuggestedBehaviorId { get; set; }
    public string? FallbackToyId { get; set; }
    public string? Notes { get; set; }
    public string? MediaUnitId { get; set; }
    public double StartTimeSeconds { get; set; }
    public double EndTimeSeconds { get; set; }
    public SceneDirectorTargetBinding TargetBinding { get; set; } = new();
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Copies every field, including the id and timestamps, and clones the binding so the copy can
    /// be edited on its own.
    /// </summary>
    public SceneDirectorMoodField Clone()
    {
        return new SceneDirectorMoodField
        {
            MoodFieldId = MoodFieldId,
            MoodId = MoodId,
            Label = Label,
            AccentHex = AccentHex,
            Intensity = Intensity,
            SuggestedBehaviorId = SuggestedBehaviorId,
            FallbackToyId = FallbackToyId,
            Notes = Notes,
            MediaUnitId = MediaUnitId,
            StartTimeSeconds = StartTimeSeconds,
            EndTimeSeconds = EndTimeSeconds,
            TargetBinding = TargetBinding.Clone(),
            CreatedAtUtc = CreatedAtUtc,
            UpdatedAtUtc = UpdatedAtUtc
        };
    }

    public bool ReferencesTarget(Guid targetId)
    {
        return targetId != Guid.Empty && TargetBinding.TargetId == targetId;
    }

    public void Normalize()
    {
        Normalize(updateTimestamp: true);
    }

    /// <summary>
    /// Same rules as the attention field: ids and labels fall back to defaults, optional strings
    /// collapse to null when blank, intensity is held in 0..1, and only a real change touches the
    /// timestamp.
    /// </summary>
    public void Normalize(bool updateTimestamp)
    {
        bool hasChanges = false;

        if (MoodFieldId == Guid.Empty)
        {
            MoodFieldId = Guid.NewGuid();
            hasChanges = true;
        }

        hasChanges |= Replace(MoodId, string.IsNullOrWhiteSpace(MoodId) ? DefaultMoodId : MoodId.Trim(), v => MoodId = v!);
        hasChanges |= Replace(Label, string.IsNullOrWhiteSpace(Label) ? DefaultLabel : Label.Trim(), v => Label = v!);

        string normalizedAccent = string.IsNullOrWhiteSpace(AccentHex) ? DefaultAccentHex : AccentHex.Trim();
        if (!string.Equals(AccentHex, normalizedAccent, StringComparison.OrdinalIgnoreCase))
        {
            AccentHex = normalizedAccent;
            hasChanges = true;
        }

        hasChanges |= Replace(SuggestedBehaviorId, NullIfBlank(SuggestedBehaviorId), v => SuggestedBehaviorId = v);
        hasChanges |= Replace(FallbackToyId, NullIfBlank(FallbackToyId), v => FallbackToyId = v);
        hasChanges |= Replace(MediaUnitId, NullIfBlank(MediaUnitId), v => MediaUnitId = v);
        hasChanges |= Replace(Notes, NullIfBlank(Notes), v => Notes = v);

        double normalizedIntensity = Intensity < 0 ? 0 : Intensity > 1 ? 1 : Intensity;
        if (!Intensity.Equals(normalizedIntensity))
        {
            Intensity = normalizedIntensity;
            hasChanges = true;
        }

        double normalizedStart = double.IsNaN(StartTimeSeconds) || double.IsInfinity(StartTimeSeconds) ? 0 : Math.Max(0, StartTimeSeconds);
        double normalizedEnd = double.IsNaN(EndTimeSeconds) || double.IsInfinity(EndTimeSeconds) ? 0 : Math.Max(0, EndTimeSeconds);
        if (normalizedEnd > 0 && normalizedEnd < normalizedStart)
        {
            normalizedEnd = normalizedStart;
        }

        if (!StartTimeSeconds.Equals(normalizedStart))
        {
            StartTimeSeconds = normalizedStart;
            hasChanges = true;
        }

        if (!EndTimeSeconds.Equals(normalizedEnd))
        {
            EndTimeSeconds = normalizedEnd;
            hasChanges = true;
        }

        TargetBinding ??= new SceneDirectorTargetBinding();
        var bindingUpdatedAt = TargetBinding.UpdatedAtUtc;
        TargetBinding.Normalize();
        if (TargetBinding.UpdatedAtUtc != bindingUpdatedAt)
        {
            hasChanges = true;
            if (!updateTimestamp)
            {
                TargetBinding.UpdatedAtUtc = bindingUpdatedAt;
            }
        }

        if (updateTimestamp && hasChanges)
        {
            Touch();
        }
    }

    public void Touch()
    {
        UpdatedAtUtc = DateTime.UtcNow;
    }

    private static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static bool Replace(string? current, string? normalized, Action<string?> assign)
    {
        if (string.Equals(current, normalized, StringComparison.Ordinal))
        {
            return false;
        }

        assign(normalized);
        return true;
    }
}
