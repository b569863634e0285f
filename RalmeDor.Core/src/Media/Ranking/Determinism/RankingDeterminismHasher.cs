/*
 * Builds a determinism fingerprint for a ranking render. The timeline plan, normalization profile,
 * render settings signature and ffmpeg toolchain signature are each turned into prefixed canonical
 * text and hashed with SHA-256. The four hex digests are then joined with '|' and hashed again to
 * give the final value. The toolchain lookup runs ffmpeg through ToolchainSignatureProvider, and
 * its failures come back as fixed strings, so a hash is still produced when ffmpeg is missing. Any
 * change in segment order, paths, trims or timeline times changes the result.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.Core.Media.Ranking.Determinism
{
    public sealed class RankingDeterminismHasher
    {
        private static ILogger Log => Serilog.Log.Logger.ForContext<RankingDeterminismHasher>();

        /// <summary>
        /// The provider holds no state, so each BuildAsync call starts a new ffmpeg -version
        /// process.
        /// </summary>
        private readonly ToolchainSignatureProvider _toolchain = new();

        public async Task<DeterminismHash> BuildAsync(
            RankingTimelinePlan plan,
            string normalizationProfile,
            string renderSettingsSignature,
            CancellationToken ct)
        {
            var timelineCanonical = BuildTimelineCanonical(plan);
            var timelineHash = Sha256Hex.HashUtf8(timelineCanonical);

            // The profile is trimmed, so " v2 " and "v2" hash alike, and a null profile hashes as
            // "norm_profile=".
            var normCanonical = "norm_profile=" + CanonicalText.NormString(normalizationProfile);
            var normHash = Sha256Hex.HashUtf8(normCanonical);

            var renderCanonical = "render_settings=" + CanonicalText.NormString(renderSettingsSignature);
            var renderHash = Sha256Hex.HashUtf8(renderCanonical);

            // A cancelled token does not throw here: the provider returns "ffmpeg:cancelled", and
            // that string is hashed.
            var toolchainSig = await _toolchain.GetSignatureAsync(ct).ConfigureAwait(false);
            var toolchainHash = Sha256Hex.HashUtf8("toolchain=" + CanonicalText.NormString(toolchainSig));

            // Combine hashes: timeline_hash | normalization_hash | render_settings_hash | toolchain_hash
            var finalHash = Sha256Hex.HashUtf8($"{timelineHash}|{normHash}|{renderHash}|{toolchainHash}");

            // InputsVersion is fixed at "1"; GeneratedUtc is metadata only and enters no hash.
            var result = new DeterminismHash
            {
                Value = finalHash,
                InputsVersion = "1",
                GeneratedUtc = DateTime.UtcNow,
                TimelineHash = timelineHash,
                NormalizationHash = normHash,
                RenderSettingsHash = renderHash,
                ToolchainHash = toolchainHash
            };

            Log.Information(
                "[DETERMINISM_HASH_BUILD] Hash={Hash} Timeline={Timeline} Norm={Norm} Render={Render} Tool={Tool}",
                result.Value,
                result.TimelineHash,
                result.NormalizationHash,
                result.RenderSettingsHash,
                result.ToolchainHash);

            return result;
        }

        /// <summary>
        /// Every line is key=value plus a newline. Segment keys carry their index, e.g.
        /// "seg[0].trim_start=1.5", so swapping two segments changes the text even when their
        /// fields are equal.
        /// </summary>
        private static string BuildTimelineCanonical(RankingTimelinePlan plan)
        {
            // Stable encoding: include version + ordered segments + key fields only.
            var sb = new StringBuilder(capacity: 4096);

            CanonicalText.AppendKV(sb, "card_id", plan.CardId.ToString());
            CanonicalText.AppendKV(sb, "segment_count", plan.Segments.Count.ToString());

            // Include total duration (stable)
            CanonicalText.AppendKV(sb, "total_duration_s", CanonicalText.NormDouble(plan.TotalDurationSeconds));

            // Segments in plan order
            for (int i = 0; i < plan.Segments.Count; i++)
            {
                var ts = plan.Segments[i];
                var seg = ts.Segment;

                // Include only stable fields
                // Path: normalize basic trim. Do not lowercase whole path (Windows is case-insensitive but risky otherwise)
                CanonicalText.AppendKV(sb, $"seg[{i}].rank", seg.RankNumber.ToString());
                // Only whitespace is trimmed; letter case and separators are kept, so "A.mp4" and
                // "a.mp4" hash differently.
                CanonicalText.AppendKV(sb, $"seg[{i}].path", CanonicalText.NormString(seg.SourcePath));

                // Trim values. Paths may be same but trim differs.
                CanonicalText.AppendKV(sb, $"seg[{i}].trim_start", CanonicalText.NormDouble(seg.TrimStartSeconds));
                CanonicalText.AppendKV(sb, $"seg[{i}].trim_end", CanonicalText.NormDouble(seg.TrimEndSeconds));
                CanonicalText.AppendKV(sb, $"seg[{i}].dur", CanonicalText.NormDouble(seg.DurationSeconds));

                // Start/End times on main timeline are part of determinism
                CanonicalText.AppendKV(sb, $"seg[{i}].t_start", CanonicalText.NormDouble(ts.StartTimeSeconds));
                CanonicalText.AppendKV(sb, $"seg[{i}].t_end", CanonicalText.NormDouble(ts.EndTimeSeconds));
            }

            return sb.ToString();
        }
    }
}
