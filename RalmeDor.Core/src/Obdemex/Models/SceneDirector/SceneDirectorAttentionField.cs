/*
 * Holds one weighted, time-ranged attention marker tied to a target binding, with a Normalize pass
 * that repairs its fields in place. Each repair step compares the old and new value and sets a
 * shared hasChanges flag only when something actually differs. After all fields and the nested
 * binding have been checked, UpdatedAtUtc moves only if a change happened and the caller asked for
 * the timestamp to be updated. Clone gives an independent copy that keeps the same id and
 * timestamps.
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorAttentionField
{
    private const string DefaultAttentionId = "attention.manual";
    private const string DefaultLabel = "Attention";
    private const string DefaultAccentHex = "#FFCB63";

    public Guid AttentionFieldId { get; set; } = Guid.NewGuid();
    public string AttentionId { get; set; } = DefaultAttentionId;
    public string Label { get; set; } = DefaultLabel;
    public string AccentHex { get; set; } = DefaultAccentHex;
    public double Weight { get; set; } = 0.75;
    public string? SuggestedToyId { get; set; }
    public string? Notes { get; set; }
    public string? MediaUnitId { get; set; }
    public double StartTimeSeconds { get; set; }
    public double EndTimeSeconds { get; set; }
    public SceneDirectorTargetBinding TargetBinding { get; set; } = new();
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Every property is copied, including AttentionFieldId and both timestamps, so the copy is the
    /// same logical field. TargetBinding goes through its own Clone, so editing the copy's binding
    /// does not reach this instance.
    /// </summary>
    public SceneDirectorAttentionField Clone()
    {
        return new SceneDirectorAttentionField
        {
            AttentionFieldId = AttentionFieldId,
            AttentionId = AttentionId,
            Label = Label,
            AccentHex = AccentHex,
            Weight = Weight,
            SuggestedToyId = SuggestedToyId,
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
        // An empty targetId never matches, even when the binding's TargetId is also Guid.Empty.
        return targetId != Guid.Empty && TargetBinding.TargetId == targetId;
    }

    public void Normalize()
    {
        Normalize(updateTimestamp: true);
    }

    /// <summary>
    /// When updateTimestamp is false, repairs are still applied but neither this object's nor the
    /// binding's UpdatedAtUtc moves.
    /// </summary>
    public void Normalize(bool updateTimestamp)
    {
        bool hasChanges = false;

        if (AttentionFieldId == Guid.Empty)
        {
            AttentionFieldId = Guid.NewGuid();
            hasChanges = true;
        }

        // For example, "  focus " becomes "focus", and a null or blank value becomes
        // DefaultAttentionId.
        string normalizedAttentionId = string.IsNullOrWhiteSpace(AttentionId) ? DefaultAttentionId : AttentionId.Trim();
        if (!string.Equals(AttentionId, normalizedAttentionId, StringComparison.Ordinal))
        {
            AttentionId = normalizedAttentionId;
            hasChanges = true;
        }

        string normalizedLabel = string.IsNullOrWhiteSpace(Label) ? DefaultLabel : Label.Trim();
        if (!string.Equals(Label, normalizedLabel, StringComparison.Ordinal))
        {
            Label = normalizedLabel;
            hasChanges = true;
        }

        string normalizedAccent = NormalizeAccent(AccentHex, DefaultAccentHex);
        // NormalizeAccent only trims or falls back, so a change is counted only when trimming or
        // the blank fallback altered the value; a difference in letter case alone is never treated
        // as a change.
        if (!string.Equals(AccentHex, normalizedAccent, StringComparison.OrdinalIgnoreCase))
        {
            AccentHex = normalizedAccent;
            hasChanges = true;
        }

        // Optional ids and notes collapse blank to null rather than to a default, and are trimmed
        // otherwise.
        string? normalizedSuggestedToyId = string.IsNullOrWhiteSpace(SuggestedToyId) ? null : SuggestedToyId.Trim();
        if (!string.Equals(SuggestedToyId, normalizedSuggestedToyId, StringComparison.Ordinal))
        {
            SuggestedToyId = normalizedSuggestedToyId;
            hasChanges = true;
        }

        string? normalizedMediaUnitId = string.IsNullOrWhiteSpace(MediaUnitId) ? null : MediaUnitId.Trim();
        if (!string.Equals(MediaUnitId, normalizedMediaUnitId, StringComparison.Ordinal))
        {
            MediaUnitId = normalizedMediaUnitId;
            hasChanges = true;
        }

        string? normalizedNotes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
        if (!string.Equals(Notes, normalizedNotes, StringComparison.Ordinal))
        {
            Notes = normalizedNotes;
            hasChanges = true;
        }

        // For example, 1.4 becomes 1 and -0.2 becomes 0.
        double normalizedWeight = Clamp01(Weight);
        if (!Weight.Equals(normalizedWeight))
        {
            Weight = normalizedWeight;
            hasChanges = true;
        }

        NormalizeTimeRange(ref hasChanges);

        // A change inside the binding is detected by comparing its UpdatedAtUtc before and after
        // its own Normalize. If the caller asked for no timestamp update, that old time is written
        // back onto the binding.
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

    /// <summary>
    /// Non-finite or negative times become 0. An end below the start is raised to the start only
    /// when the end is above 0, so an end of 0 stays 0. For example, start 5 and end 3 give end 5,
    /// while start 5 and end -2 give end 0.
    /// </summary>
    private void NormalizeTimeRange(ref bool hasChanges)
    {
        double normalizedStart = double.IsNaN(StartTimeSeconds) || double.IsInfinity(StartTimeSeconds)
            ? 0
            : Math.Max(0, StartTimeSeconds);

        double normalizedEnd = double.IsNaN(EndTimeSeconds) || double.IsInfinity(EndTimeSeconds)
            ? 0
            : Math.Max(0, EndTimeSeconds);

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
    }

    /// <summary>
    /// Comparisons with NaN are false, so NaN is returned as it came in.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (value < 0)
        {
            return 0;
        }

        return value > 1 ? 1 : value;
    }

    /// <summary>
    /// Only trims the value; the hex format is not checked.
    /// </summary>
    private static string NormalizeAccent(string? accentHex, string fallback)
    {
        return string.IsNullOrWhiteSpace(accentHex)
            ? fallback
            : accentHex.Trim();
    }
}
