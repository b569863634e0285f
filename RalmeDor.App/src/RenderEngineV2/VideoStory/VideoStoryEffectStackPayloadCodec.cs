using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    public enum VideoStoryEffectStackLayerRole
    {
        Base,
        Build,
        Accent,
        Lock
    }

    /// <summary>
    /// The layer stack of one render instance, carried on the slide as JSON
    /// (SlideRenderInfo.EffectStackPayloadJson) from the plan to the GPU effect runner.
    /// </summary>
    public sealed class VideoStoryEffectStackPayload
    {
        public string OwnerEffectId { get; set; } = string.Empty;
        public double LocalStartSeconds { get; set; }
        public double LocalDurationSeconds { get; set; }
        public List<VideoStoryEffectStackLayerPayload> Layers { get; set; } = new();
    }

    public sealed class VideoStoryEffectStackLayerPayload
    {
        public string EffectId { get; set; } = string.Empty;
        public VideoStoryEffectStackLayerRole Role { get; set; }
        public Dictionary<string, double> EffectParams { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> StringMetadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public double StartOffsetNormalized { get; set; }
        public double EndOffsetNormalized { get; set; } = 1.0;
        public double IntensityWeight { get; set; } = 1.0;
        public int ExecutionOrder { get; set; }
        public int ContractVersion { get; set; }
        public int BlendMode { get; set; }
        public int LayerFlags { get; set; }
    }

    public static class VideoStoryEffectStackPayloadCodec
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

        /// <summary>
        /// Encodes the segment's layers for the instance window [localStart, localStart +
        /// localDuration]: each layer window, normalized to the segment, is re-normalized to the
        /// instance, and layers outside the instance are left out. Null when no layer remains.
        /// </summary>
        public static string? EncodeLocalSegment(VideoStoryEffectSegment? segment, double localStartSeconds, double localDurationSeconds, string? ownerEffectId)
        {
            if (segment == null || !segment.HasEffectLayers)
                return null;

            double segmentDuration = Math.Max(0.0001, segment.EndSeconds - segment.StartSeconds);
            double instanceDuration = Math.Max(0.0001, localDurationSeconds);
            var payload = new VideoStoryEffectStackPayload
            {
                OwnerEffectId = string.IsNullOrWhiteSpace(ownerEffectId) ? segment.EffectId : ownerEffectId.Trim(),
                LocalStartSeconds = localStartSeconds,
                LocalDurationSeconds = instanceDuration
            };

            foreach (VideoStoryEffectLayer layer in segment.OrderedLayers)
            {
                if (string.IsNullOrWhiteSpace(layer.EffectId))
                    continue;

                double layerStart = segment.StartSeconds + Math.Clamp(layer.StartOffsetNormalized, 0, 1) * segmentDuration;
                double layerEnd = segment.StartSeconds + Math.Clamp(layer.EndOffsetNormalized, 0, 1) * segmentDuration;
                double start = Math.Clamp((layerStart - localStartSeconds) / instanceDuration, 0, 1);
                double end = Math.Clamp((layerEnd - localStartSeconds) / instanceDuration, 0, 1);
                if (end <= start)
                    continue;

                Dictionary<string, double> parameters = layer.EffectParams == null
                    ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, double>(layer.EffectParams, StringComparer.OrdinalIgnoreCase);
                payload.Layers.Add(new VideoStoryEffectStackLayerPayload
                {
                    EffectId = layer.EffectId.Trim(),
                    Role = (VideoStoryEffectStackLayerRole)(int)layer.Role,
                    EffectParams = parameters,
                    StringMetadata = layer.StringMetadata == null
                        ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, string>(layer.StringMetadata, StringComparer.OrdinalIgnoreCase),
                    StartOffsetNormalized = start,
                    EndOffsetNormalized = end,
                    IntensityWeight = layer.IntensityWeight,
                    ExecutionOrder = layer.ExecutionOrder,
                    ContractVersion = (int)Math.Round(parameters.TryGetValue("shaderContractVersion", out double contract) ? contract : 0),
                    BlendMode = (int)Math.Round(parameters.TryGetValue("shaderBlendMode", out double blend) ? blend : 0),
                    LayerFlags = (int)Math.Round(parameters.TryGetValue("shaderLayerFlags", out double flags) ? flags : 0)
                });
            }

            return payload.Layers.Count == 0 ? null : JsonSerializer.Serialize(payload, JsonOptions);
        }

        public static bool TryDecode(string? json, out VideoStoryEffectStackPayload? payload)
        {
            payload = null;
            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                payload = JsonSerializer.Deserialize<VideoStoryEffectStackPayload>(json, JsonOptions);
                if (payload == null)
                    return false;

                payload.Layers = (payload.Layers ?? new List<VideoStoryEffectStackLayerPayload>())
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.EffectId))
                    .OrderBy(x => x.ExecutionOrder)
                    .ToList();
                foreach (var layer in payload.Layers)
                {
                    layer.EffectParams = new Dictionary<string, double>(layer.EffectParams ?? new(), StringComparer.OrdinalIgnoreCase);
                    layer.StringMetadata = new Dictionary<string, string>(layer.StringMetadata ?? new(), StringComparer.OrdinalIgnoreCase);
                }

                return true;
            }
            catch (JsonException ex)
            {
                Log.Warning(ex, "[VS_STACK_PAYLOAD_DECODE_FAIL] Length={Length}", json.Length);
                payload = null;
                return false;
            }
        }
    }
}
