/*
 * Turns one enabled ambient local-effect event into an atmosphere track range, or returns null
 * when the event is rejected. It clips the event's timing to the timeline and resolves its target,
 * falling back to a full-field target. It copies the event's parameter maps into case-insensitive
 * dictionaries and builds the ambient layer payload. The payload's values are stamped into those
 * copies, not into the event, before the parameters and the target are hashed into the range.
 */
using System.Globalization;
using System.Collections.Generic;
using System;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientEventAdapter
{
    public static SceneDirectorAtmosphereTrackRange? TryCreateRange(SceneDirectorLocalEffectEvent? local, double totalDurationSeconds)
    {
        // The ambient-rule check runs before the null test, so it receives the event even when it
        // is null; null and disabled events then return null.
        if (!SceneDirectorAmbientLayerRules.IsAmbientEvent(local) || local is null || !local.IsEnabled)
        {
            return null;
        }

        var start = Math.Max(0.0, local.StartTimeSeconds);
        // The end is kept at least 0.05 s past the start and is capped at the timeline length when
        // that length is above 0.05 s. For example, start 9.99, end 12 and total 10 give end =
        // min(10, 12) = 10, which fails the check below.
        var end = totalDurationSeconds > 0.05
            ? Math.Min(totalDurationSeconds, Math.Max(start + 0.05, local.EndTimeSeconds))
            : Math.Max(start + 0.05, local.EndTimeSeconds);
        // Rejects ranges of 0.05 s or less, including events that start within 0.05 s of the
        // timeline end or past it.
        if (end <= start + 0.05)
        {
            return null;
        }

        var target = local.TargetBinding ?? SceneDirectorAmbientLayerRules.CreateFullFieldTarget(local.Label);
        var numeric = Clone(local.NumericParams);
        var strings = Clone(local.StringParams);
        // Each profile, style and variant id prefers the sd-prefixed key, then the plain key, then
        // empty. The two numeric literals are passed through as they stand.
        var payload = SceneDirectorAmbientLayerPayloadBuilder.Build(
            local.EffectId,
            numeric,
            Read(strings, "sdMaterialProfileId", Read(strings, "MaterialProfileId", string.Empty)),
            Read(strings, "sdStylePresetId", Read(strings, "StylePresetId", string.Empty)),
            Read(strings, "sdVariantId", Read(strings, "VariantId", string.Empty)),
            1.0,
            1337.0);
        // Stamping happens before hashing, so ParamHash covers the payload-derived values as well
        // as the event's own parameters.
        SceneDirectorAmbientLayerPayloadBuilder.StampNumericParams(numeric, payload);
        SceneDirectorAmbientLayerPayloadBuilder.StampStringParams(strings, payload);
        var paramHash = SceneDirectorAmbientPlanHash.BuildDictionaryHash(numeric, strings);

        return new SceneDirectorAtmosphereTrackRange
        {
            SourceEventId = local.EventId,
            EffectId = local.EffectId ?? string.Empty,
            ToyId = local.ToyId ?? string.Empty,
            Label = local.Label ?? string.Empty,
            MediaUnitId = local.MediaUnitId ?? string.Empty,
            StartSeconds = start,
            EndSeconds = end,
            TimingSource = ResolveTimingSource(local),
            UserOwned = IsUserOwned(local),
            StackOrder = local.StackOrder,
            MaterialProfileId = Read(strings, "sdMaterialProfileId", Read(strings, "MaterialProfileId", string.Empty)),
            StylePresetId = Read(strings, "sdStylePresetId", Read(strings, "StylePresetId", string.Empty)),
            VariantId = Read(strings, "sdVariantId", Read(strings, "VariantId", string.Empty)),
            TargetHash = BuildTargetHash(target),
            TargetId = target.TargetId,
            TargetLabel = target.Label ?? string.Empty,
            TargetKind = target.Kind.ToString(),
            TargetXNorm = target.XNorm,
            TargetYNorm = target.YNorm,
            TargetWidthNorm = target.WidthNorm,
            TargetHeightNorm = target.HeightNorm,
            TargetRadiusNorm = target.RadiusNorm,
            ParamHash = paramHash,
            AmbientLayerPayloadHash = payload.PayloadHash,
            AmbientLayerPayload = payload,
            NumericParams = numeric,
            StringParams = strings,
        };
    }

    /// <summary>
    /// A null target hashes to a fixed marker. Numbers use the invariant culture with up to six
    /// decimals, so the hash does not change with locale, and values that differ only past the
    /// sixth decimal hash alike. Search radius and edit sequence feed the hash even though the
    /// range does not store them separately.
    /// </summary>
    public static string BuildTargetHash(SceneDirectorTargetBinding? target)
    {
        if (target is null)
        {
            return "target:none";
        }

        return SceneDirectorAmbientPlanHash.Build(
            target.TargetId,
            target.Kind.ToString(),
            target.XNorm.ToString("0.######", CultureInfo.InvariantCulture),
            target.YNorm.ToString("0.######", CultureInfo.InvariantCulture),
            target.WidthNorm.ToString("0.######", CultureInfo.InvariantCulture),
            target.HeightNorm.ToString("0.######", CultureInfo.InvariantCulture),
            target.RadiusNorm.ToString("0.######", CultureInfo.InvariantCulture),
            target.SearchRadiusNorm.ToString("0.######", CultureInfo.InvariantCulture),
            target.TargetEditSequence);
    }

    /// <summary>
    /// A range counts as user owned when its source is UserHold or its ownership state is
    /// UserOwned, UserHold or UserHoldEditing.
    /// </summary>
    private static bool IsUserOwned(SceneDirectorEventBase local)
    {
        return local.Source == SceneDirectorEventSource.UserHold ||
               local.OwnershipState == SceneDirectorOwnershipState.UserOwned ||
               local.OwnershipState == SceneDirectorOwnershipState.UserHold ||
               local.OwnershipState == SceneDirectorOwnershipState.UserHoldEditing;
    }

    /// <summary>
    /// Reads the event's own StringParams, not the clone, so key matching follows that dictionary's
    /// comparer; a blank value falls back to "SceneDirector".
    /// </summary>
    private static string ResolveTimingSource(SceneDirectorLocalEffectEvent local)
    {
        return local.StringParams.TryGetValue("SceneDirectorAtmosphereDurationSource", out var source) &&
               !string.IsNullOrWhiteSpace(source)
            ? source.Trim()
            : "SceneDirector";
    }

    /// <summary>
    /// The copy uses a case-insensitive comparer, and a null map becomes an empty one.
    /// </summary>
    private static Dictionary<string, double> Clone(Dictionary<string, double>? values)
    {
        return values is null
            ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            : values.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> Clone(Dictionary<string, string>? values)
    {
        // Null values become empty strings, so later reads never see null.
        return values is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : values.ToDictionary(x => x.Key, x => x.Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank value counts as missing, and a found value is returned trimmed.
    /// </summary>
    private static string Read(System.Collections.Generic.IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }
}
