/*
 * Fills a hook engine context with per-node visual and semantic evidence from the shared media
 * evidence resolver, then folds that evidence into the context's hint dictionary. Enrich walks the
 * story nodes in order, asks the resolver to analyse each node's source with a story text built
 * from the context, attaches the returned or fallback results to the node, and merges per-node
 * hints as it goes. After the loop it replaces the context's map and probe lists, then writes
 * averaged, best-node and summary hints. Coverage and summary lines are logged through a 20-second
 * throttle. Every hint value this class computes passes through Clamp01, so it lies in 0..1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.MediaEvidence;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Media.Evidence;
using Serilog;

namespace RalmeDor.App.Features.Vision
{
    internal static class RealVisualEvidenceBuilder
    {
        /// <summary>
        /// Logger tagged with this class as its source context, used by the three logging helpers.
        /// </summary>
        private static readonly ILogger Log = Serilog.Log.ForContext(typeof(RealVisualEvidenceBuilder));

        /// <summary>
        /// Mutates and returns the context it receives, or a new one when given null. A null node
        /// list is treated as empty. Null nodes are skipped, so the map and probe lists can be
        /// shorter than the node list, and their positions need not match node positions.
        /// </summary>
        public static HookEngineContext Enrich(HookEngineContext context)
        {
            if (context == null)
            {
                context = new HookEngineContext();
            }

            var resolver = SharedMediaEvidenceResolver.Shared;
            var nodes = context.VisualStoryNodes ?? new List<VisualStoryNode>();
            var maps = new List<VisualEvidenceMap>();
            var semanticProbes = new List<SceneSemanticProbeResult>();
            for (var index = 0; index < nodes.Count; index++)
            {
                var node = nodes[index];
                if (node == null)
                {
                    continue;
                }

                // A negative SequenceIndex falls back to the loop position, and null nodes still
                // count toward it. Example: with SequenceIndex -1 at position 3, the node is
                // analysed as index 3.
                var sequenceIndex = node.SequenceIndex >= 0 ? node.SequenceIndex : index;
                // The story text is rebuilt from the context on every pass and passed in for each
                // node's analysis.
                var evidence = resolver.AnalyzeMedia(
                    node.SourcePath,
                    sequenceIndex,
                    BuildSemanticStoryText(context));
                // A missing visual result becomes a fallback map whose Summary carries the reason,
                // so the node and the lists always get a non-null map.
                var map = evidence.Visual ?? EmptyVisual(node.SourcePath, sequenceIndex, "SharedVisualEvidenceMissing");
                node.VisualEvidence = map;
                // Both branches record the summary in Diagnostics. Only maps with real evidence
                // also get the provenance note.
                if (map.HasRealEvidence)
                {
                    node.Notes.Add("RealVisualEvidence=SharedMediaEvidenceV2");
                    node.Diagnostics.Add(map.Summary);
                }
                else
                {
                    node.Diagnostics.Add(map.Summary);
                }

                maps.Add(map);
                // The per-node hint prefix uses the map's own NodeIndex. For a fallback map, that
                // is the sequence index clamped at zero.
                map.AddGlobalHints(context.VisualEvidenceHints, $"visual.node.{map.NodeIndex}");

                // The fallback reason comes from the resolver's diagnostics, and the node index
                // comes from the map so that visual and semantic entries line up.
                var semantic = evidence.Semantic ?? EmptySemantic(node.SourcePath, map.NodeIndex, evidence.Diagnostics.FallbackReason);
                node.SemanticScene = semantic;
                semanticProbes.Add(semantic);
                MergeSemanticHints(context, semantic);

                LogHookVisualEvidenceCoverage(ResolveCardId(context), map);
                LogHookSemanticCoverage(ResolveCardId(context), semantic);
            }

            // The lists are replaced, not appended to. The merges below run after the loop, so
            // their aggregate keys overwrite any values that per-node merging left under the same
            // names.
            context.VisualEvidenceMaps = maps;
            context.SceneSemanticProbes = semanticProbes;
            MergeGlobalHints(context, maps);
            MergeSemanticSummaryHints(context, semanticProbes);
            LogHookVisualEvidenceSummary(context, maps);
            return context;
        }

        /// <summary>
        /// A negative index is clamped to 0, so the key becomes "Node:0", and a null path becomes
        /// empty.
        /// </summary>
        private static VisualEvidenceMap EmptyVisual(string path, int nodeIndex, string reason)
        {
            var index = Math.Max(0, nodeIndex);
            return new VisualEvidenceMap
            {
                NodeIndex = index,
                NodeKey = $"Node:{index}",
                SourcePath = path ?? string.Empty,
                FullFrame = VisualEvidenceSnapshot.Empty(reason),
                Summary = "Visual evidence unavailable: " + reason
            };
        }

        /// <summary>
        /// Marks the result as a fallback. A blank or null reason is replaced with
        /// "SemanticUnavailable", so the logged Reason is never empty here.
        /// </summary>
        private static SceneSemanticProbeResult EmptySemantic(string path, int nodeIndex, string reason)
        {
            var index = Math.Max(0, nodeIndex);
            return new SceneSemanticProbeResult
            {
                NodeIndex = index,
                SourcePath = path ?? string.Empty,
                Provider = "SharedMediaEvidenceV2",
                FallbackUsed = true,
                FallbackReason = string.IsNullOrWhiteSpace(reason) ? "SemanticUnavailable" : reason
            };
        }

        private static string ResolveCardId(HookEngineContext context)
        {
            return context == null ? "<none>" : context.CardId == Guid.Empty ? "<none>" : context.CardId.ToString("N");
        }

        private static void LogHookVisualEvidenceCoverage(string cardId, VisualEvidenceMap map)
        {
            if (map == null)
            {
                return;
            }

            // The throttle key includes the real-evidence flag and the confidence rounded to two
            // decimals. A change in either gives a different key from the earlier line.
            var key = $"HookVisualEvidence:{cardId}:{map.NodeIndex}:{map.HasRealEvidence}:{map.FullFrame?.Confidence:0.00}";
            if (!LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(20), out var suppressed))
            {
                return;
            }

            // When a line gets through after earlier ones were held back, the held-back count is
            // logged at debug level first.
            if (suppressed > 0)
            {
                Log.Debug("[VISUAL_EVIDENCE_THROTTLED] Scope=Hook Node={Node} Suppressed={Suppressed} WindowSec={WindowSec}", map.NodeIndex, suppressed, 20);
            }

            Log.Information(
                "[VISUAL_EVIDENCE_COVERAGE] Scope=Hook Card={CardId} Node={Node} RealImageAnalysis={Real} Confidence={Confidence:0.###} Edge={Edge:0.###} BrightLine={BrightLine:0.###} Dark={Dark:0.###} Flow={Flow:0.###} Source={Source} Summary={Summary}",
                cardId ?? "<none>",
                map.NodeIndex,
                map.HasRealEvidence,
                map.FullFrame?.Confidence ?? 0,
                map.FullFrame?.EdgeEnergy ?? 0,
                map.FullFrame?.BrightLineScore ?? 0,
                map.FullFrame?.DarkPocketScore ?? 0,
                map.FullFrame?.FlowScore ?? 0,
                map.FullFrame?.SourceKind.ToString() ?? string.Empty,
                map.Summary ?? string.Empty);
        }

        private static void LogHookVisualEvidenceSummary(HookEngineContext context, IReadOnlyList<VisualEvidenceMap> maps)
        {
            var count = maps?.Count ?? 0;
            // The average covers only real maps. Example: five maps, two of them real with
            // confidences 0.6 and 0.8, give count 5, realCount 2 and avg 0.7.
            var realCount = maps?.Count(x => x?.HasRealEvidence == true) ?? 0;
            var avg = realCount == 0
                ? 0d
                : maps.Where(x => x?.HasRealEvidence == true).Average(x => x.FullFrame.Confidence);
            // The key uses the raw CardId, while the logged Card value goes through ResolveCardId.
            var key = $"HookVisualEvidenceSummary:{context?.CardId}:{count}:{realCount}:{avg:0.00}";
            if (!LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(20), out var suppressed))
            {
                return;
            }

            if (suppressed > 0)
            {
                Log.Debug("[VISUAL_EVIDENCE_THROTTLED] Scope=HookSummary Suppressed={Suppressed} WindowSec={WindowSec}", suppressed, 20);
            }

            Log.Information(
                "[VISUAL_EVIDENCE_SUMMARY] Scope=Hook Card={CardId} Nodes={Nodes} RealNodes={RealNodes} AvgConfidence={AvgConfidence:0.###}",
                ResolveCardId(context),
                count,
                realCount,
                avg);
        }

        /// <summary>
        /// Joins the hook line, the full story and the space-joined story lines with single spaces,
        /// dropping blank parts. Example: hook "A", a blank full story and lines ["b","c"] give "A
        /// b c".
        /// </summary>
        private static string BuildSemanticStoryText(HookEngineContext context)
        {
            return context == null
                ? string.Empty
                : string.Join(" ", new[]
                {
                    context.HookLineText ?? string.Empty,
                    context.FullStoryText ?? string.Empty,
                    string.Join(" ", context.StoryLineTexts ?? new List<string>())
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        private static void MergeSemanticHints(HookEngineContext context, SceneSemanticProbeResult semantic)
        {
            if (context?.VisualEvidenceHints == null || semantic == null)
            {
                return;
            }

            // Takes each node's top 12 scores. The shared "semantic.<key>" hint keeps the maximum
            // seen across nodes, and the per-node key holds this node's value. Example: key k
            // scoring 0.4 on node 0 and 0.7 on node 1 ends as semantic.k = 0.7.
            foreach (var score in semantic.TopScores(12))
            {
                var feature = "semantic." + score.Key;
                context.VisualEvidenceHints[feature] = Math.Max(ReadHint(context.VisualEvidenceHints, feature), Clamp01(score.Score));
                context.VisualEvidenceHints[$"semantic.node.{semantic.NodeIndex}.{score.Key}"] = Clamp01(score.Score);
            }

            context.VisualEvidenceHints[$"semantic.node.{semantic.NodeIndex}.confidence"] = Clamp01(semantic.Confidence);
            // Overall confidence is likewise a running maximum, read back clamped through
            // ReadHint.
            context.VisualEvidenceHints["semantic.confidence"] = Math.Max(ReadHint(context.VisualEvidenceHints, "semantic.confidence"), Clamp01(semantic.Confidence));
            // This method only ever sets the flag to 1. It never lowers it, so one model-backed
            // node is enough to set it.
            if (semantic.ModelBacked)
            {
                context.VisualEvidenceHints["semantic.modelBacked"] = 1;
            }
        }

        private static void MergeSemanticSummaryHints(HookEngineContext context, IReadOnlyList<SceneSemanticProbeResult> results)
        {
            if (context?.VisualEvidenceHints == null || results == null || results.Count == 0)
            {
                return;
            }

            // Every result, fallbacks included, counts toward the node total, but the average uses
            // only useful ones. Example: three results, two useful at 0.5 and 0.9, give 3, 2 and
            // 0.7.
            var useful = results.Where(x => x?.HasUsefulSemanticSignal == true).ToList();
            context.VisualEvidenceHints["semantic.nodes"] = results.Count;
            context.VisualEvidenceHints["semantic.usefulNodes"] = useful.Count;
            context.VisualEvidenceHints["semantic.avgConfidence"] = useful.Count == 0 ? 0 : Clamp01(useful.Average(x => x.Confidence));
        }

        private static void LogHookSemanticCoverage(string cardId, SceneSemanticProbeResult semantic)
        {
            if (semantic == null)
            {
                return;
            }

            // The best score's key is part of the throttle key, so a change in the top label gives
            // a different key.
            var best = semantic.BestScore;
            var key = $"HookSemantic:{cardId}:{semantic.NodeIndex}:{semantic.ModelBacked}:{best?.Key}:{semantic.Confidence:0.00}";
            if (!LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(20), out var suppressed))
            {
                return;
            }

            if (suppressed > 0)
            {
                Log.Debug("[SCENE_SEMANTIC_THROTTLED] Scope=Hook Node={Node} Suppressed={Suppressed} WindowSec={WindowSec}", semantic.NodeIndex, suppressed, 20);
            }

            Log.Information(
                "[SCENE_SEMANTIC_COVERAGE] Scope=Hook Card={CardId} Node={Node} ModelBacked={ModelBacked} Fallback={Fallback} Confidence={Confidence:0.###} Best={Best} Bundle={Bundle} Primary={Primary} Support={Support} Reason={Reason}",
                cardId ?? "<none>",
                semantic.NodeIndex,
                semantic.ModelBacked,
                semantic.FallbackUsed,
                semantic.Confidence,
                best?.Key ?? "<none>",
                best?.RecommendedBundle ?? string.Empty,
                best?.PrimaryEffectId ?? string.Empty,
                best?.SupportEffectId ?? string.Empty,
                semantic.FallbackReason ?? string.Empty);
        }

        private static double ReadHint(IDictionary<string, double> hints, string key)
        {
            // A missing key or a null dictionary reads as 0, and a stored value is clamped on
            // read.
            return hints != null && hints.TryGetValue(key, out var value) ? Clamp01(value) : 0;
        }

        private static void MergeGlobalHints(HookEngineContext context, IReadOnlyList<VisualEvidenceMap> maps)
        {
            if (context == null || context.VisualEvidenceHints == null || maps == null || maps.Count == 0)
            {
                return;
            }

            // With no real maps, only the two evidence flags are zeroed. Any other visual.* hints
            // already in the dictionary are left as they are.
            var realMaps = maps.Where(x => x?.HasRealEvidence == true).ToList();
            if (realMaps.Count == 0)
            {
                context.VisualEvidenceHints["visual.evidence.realAnalysis"] = 0;
                context.VisualEvidenceHints["visual.evidence.confidence"] = 0;
                return;
            }

            // The constant selector gives an average of exactly 1, so this flag is 1 whenever any
            // real map exists. All averages below are over real maps only.
            WriteAverage(context.VisualEvidenceHints, "visual.evidence.realAnalysis", realMaps, _ => 1);
            WriteAverage(context.VisualEvidenceHints, "visual.evidence.confidence", realMaps, x => x.FullFrame.Confidence);
            WriteAverage(context.VisualEvidenceHints, "visual.edge.energy", realMaps, x => x.FullFrame.EdgeEnergy);
            WriteAverage(context.VisualEvidenceHints, "visual.brightLine.score", realMaps, x => x.FullFrame.BrightLineScore);
            WriteAverage(context.VisualEvidenceHints, "visual.darkPocket.score", realMaps, x => x.FullFrame.DarkPocketScore);
            WriteAverage(context.VisualEvidenceHints, "visual.flow.score", realMaps, x => x.FullFrame.FlowScore);
            WriteAverage(context.VisualEvidenceHints, "visual.featureSupport.score", realMaps, x => x.FullFrame.FeatureSupport);
            WriteAverage(context.VisualEvidenceHints, "visual.highlightRisk.score", realMaps, x => x.FullFrame.HighlightRisk);
            WriteAverage(context.VisualEvidenceHints, "visual.detailDensity.score", realMaps, x => x.FullFrame.DetailDensity);
            WriteAverage(context.VisualEvidenceHints, "visual.colorEnergy.score", realMaps, x => x.FullFrame.ColorEnergy);

            // Picks the map with the highest feature support, breaking ties by confidence. LINQ
            // ordering is stable, so on a full tie the earliest map wins.
            var best = realMaps.OrderByDescending(x => x.FullFrame.FeatureSupport).ThenByDescending(x => x.FullFrame.Confidence).FirstOrDefault();
            if (best != null)
            {
                best.AddGlobalHints(context.VisualEvidenceHints, "visual.best");
                context.VisualEvidenceHints["visual.anchor.x"] = Clamp01(best.RecommendedAnchorX);
                context.VisualEvidenceHints["visual.anchor.y"] = Clamp01(best.RecommendedAnchorY);
                context.VisualEvidenceHints["visual.secondary.x"] = Clamp01(best.RecommendedSecondaryX);
                context.VisualEvidenceHints["visual.secondary.y"] = Clamp01(best.RecommendedSecondaryY);
                context.VisualEvidenceHints["visual.radius"] = Clamp01(best.RecommendedRadius);
                // The index is divided by the total map count minus one, not by the count of real
                // maps, so the last node maps to 1. Example: five nodes with real maps at node
                // indices 0 and 4 give 4 / 4 = 1; with a single map the divisor is 1.
                context.VisualEvidenceHints["visual.best.nodeIndex"] = Clamp01(best.NodeIndex / Math.Max(1, maps.Count - 1d));
            }
        }

        private static void WriteAverage(IDictionary<string, double> hints, string key, IReadOnlyList<VisualEvidenceMap> maps, Func<VisualEvidenceMap, double> selector)
        {
            if (hints == null || maps == null || maps.Count == 0 || selector == null)
            {
                return;
            }

            // A NaN or infinite average falls to 0 through Clamp01.
            var value = maps.Select(selector).Average();
            hints[key] = Clamp01(value);
        }

        private static double Clamp01(double value)
        {
            // NaN and both infinities map to 0, not to a bound. Finite values are clamped, so 1.3
            // becomes 1 and -0.2 becomes 0.
            return double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Max(0, Math.Min(1, value));
        }
    }
}
