/*
 * Builds the display snapshot for the story preview inspector from a VideoStory card, an optional
 * reveal session and a playhead time. Build takes one of three paths. With no card it returns a
 * placeholder. With no session, or when the caller says the story is not eligible, it returns a
 * setup view whose three-zone strip uses fixed proportions and is filled from the hook plan.
 * Otherwise it returns a live view with zones derived from the narration timeline, per-image
 * reveal states, sorted warnings, a scrub line and a diagnostic panel. The duration is resolved
 * and the playhead clamped once, and every later step reads that clamped time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Preview
{
    public sealed class StoryPreviewInspectorBuilder
    {
        /// <summary>
        /// Each of the three paths in Build asks this builder for its panel: BuildUnavailable,
        /// BuildIneligible or Build. It is the class's only instance state; every helper below is
        /// static.
        /// </summary>
        private readonly StoryDiagnosticPanelBuilder _diagnosticPanelBuilder = new();
        /// <summary>
        /// Reference width for scaling zone bars by their share of the duration. A zone covering
        /// 25% of the timeline gets 372 × 0.25 = 93 px, before the minimums applied in BuildZones.
        /// </summary>
        private const double ZoneBarPixels = 372.0;

        /// <summary>
        /// The eligible flag is copied into the snapshot before any branch, so even the no-card
        /// placeholder reports it.
        /// </summary>
        public StoryPreviewInspectorSnapshot Build(
            VideoStoryCardData story,
            StoryRevealSessionState? session,
            double currentSeconds,
            bool eligible,
            string eligibilityReason)
        {
            var snapshot = new StoryPreviewInspectorSnapshot
            {
                IsEligible = eligible
            };

            // This check has to come before duration resolution, because ResolveTotalDuration
            // dereferences story without a null check.
            if (story == null)
            {
                snapshot.StatusTitle = "Story inspector unavailable";
                snapshot.StatusDetail = "No VideoStory card is currently bound to this view.";
                snapshot.ScoreText = "Timing score unavailable • Creator truth unavailable";
                snapshot.PayoffUnlockText = "Payoff unlock unavailable";
                snapshot.SummaryText = "Load a VideoStory card to unlock narration-guided preview guidance.";
                snapshot.ScrubInfo = new StoryPreviewScrubInfo();
                snapshot.Warnings.Add(new StoryPreviewWarningItem
                {
                    Title = "No story context",
                    Message = "The preview inspector cannot evaluate timing without a bound VideoStory card.",
                    SuggestedFix = "Reload the card or reopen the VideoStory panel.",
                    TimeText = "Now",
                    SeverityText = "Setup",
                    AccentBrush = "#FF7FD7FF",
                    IsCritical = false
                });
                // The panel is given the same StatusDetail text, so the panel and the header show
                // the same message.
                snapshot.DiagnosticPanel = _diagnosticPanelBuilder.BuildUnavailable(snapshot.StatusDetail);
                return snapshot;
            }

            // The duration is resolved before the session check so the setup view also gets a
            // duration. ResolveTotalDuration tolerates a null session through its null-conditional
            // access.
            var totalDurationSeconds = ResolveTotalDuration(story, session);
            // The parameter is overwritten on purpose, so every later use sees the clamped value.
            // NaN or infinite input becomes 0, and values above the duration become the duration.
            currentSeconds = ClampSeconds(currentSeconds, totalDurationSeconds);
            snapshot.TotalDurationSeconds = totalDurationSeconds;
            snapshot.CurrentSeconds = currentSeconds;
            // The near-zero guard avoids dividing by a tiny duration. Example: 3 s of a 12 s story
            // gives 25%.
            snapshot.ProgressPercent = totalDurationSeconds <= 0.001
                ? 0
                : Math.Clamp((currentSeconds / totalDurationSeconds) * 100.0, 0, 100);

            // The setup view is chosen when the session is missing or the caller passed eligible =
            // false, even if a session exists. session.IsEligible is not consulted on this path.
            if (session == null || !eligible)
            {
                // hookPlan may be null. The "== true" comparison turns a missing plan into an
                // unlocked state, so every locked branch below can dereference hookPlan directly.
                var hookPlan = story.HookEngine?.AppliedPlan;
                var sceneUnderstandingPlan = hookPlan?.SceneUnderstandingPlan;
                var hookAuthorityLocked = hookPlan?.HookAuthorityLocked == true;

                snapshot.StatusTitle = hookAuthorityLocked
                    ? "Authoritative hook contract is applied"
                    : "Story timing is waiting for setup";

                snapshot.StatusDetail = hookAuthorityLocked
                    ? "Hook authority, scene roles, and pressure plan are already committed. Full NLRS timing is still waiting for Beat/Narration prerequisites."
                    : string.IsNullOrWhiteSpace(eligibilityReason)
                        ? "Beat Markers, Metamorphosis, narration duration, and start/mid images are required."
                        : eligibilityReason;

                // In the locked branch only sceneUnderstandingPlan can still be null. A null
                // nullable score interpolates as an empty string rather than throwing.
                snapshot.ScoreText = hookAuthorityLocked
                    ? $"Hook confidence {hookPlan.ConfidenceScore * 100.0:0} • Scene pack {sceneUnderstandingPlan?.ScenePackConfidence * 100.0:0}"
                    : "Timing score unavailable • Story confidence unavailable";

                snapshot.PayoffUnlockText = hookAuthorityLocked
                    ? $"Payoff owner {sceneUnderstandingPlan?.SceneC?.PrimaryOwnerTag ?? hookPlan.HookAuthoritySelectedType} • Beat3 {hookPlan.Beat3Seconds:0.0}s"
                    : "Image C unlock time unavailable";

                // The summary has three outcomes: locked plan details, an unlocked plan that names
                // its hook type, or no plan at all.
                snapshot.SummaryText = hookPlan != null
                    ? hookAuthorityLocked
                        ? $"Hook={hookPlan.HookType}; Theme={sceneUnderstandingPlan?.PrimaryTheme}; Roles={sceneUnderstandingPlan?.RolePlanSummary}; Pressure={sceneUnderstandingPlan?.PressurePlanSummary}"
                        : $"The hook plan is applied ({hookPlan.HookType}), but the full story timing is not ready yet."
                    : "Finish the story timing setup and this panel will turn into a live timing coach.";

                // These four strings fill the ScrubInfo slots with setup content. The zone slot
                // carries subject and threat tags, the image-state slot carries scene owners, the
                // cap slot carries effect ids, and the guidance slot carries the next step.
                var sceneARangeText = hookPlan != null
                    ? hookAuthorityLocked
                        ? $"Subject={sceneUnderstandingPlan?.SceneA?.RoleTag ?? "Unknown"} • Threat={sceneUnderstandingPlan?.SceneB?.PressureCarrierTag ?? "Unknown"}"
                        : "Hook plan ready • waiting for NLRS"
                    : "Zone unavailable";

                var sceneBRangeText = hookPlan != null
                    ? hookAuthorityLocked
                        ? $"A={sceneUnderstandingPlan?.SceneA?.PrimaryOwnerTag ?? "Unknown"} • B={sceneUnderstandingPlan?.SceneB?.PrimaryOwnerTag ?? "Unknown"} • C={sceneUnderstandingPlan?.SceneC?.PrimaryOwnerTag ?? "Unknown"}"
                        : "Reveal states unavailable"
                    : "Reveal states unavailable";

                var sceneCRangeText = hookPlan != null
                    ? hookAuthorityLocked
                        ? $"PreHook={hookPlan.PreHookEffectId} • T12={hookPlan.Transition12EffectId} • T23={hookPlan.Transition23EffectId}"
                        : "Hook caps pending full NLRS mapping"
                    : "Visibility caps unavailable";

                var sceneDRangeText = hookPlan != null
                    ? hookAuthorityLocked
                        ? "The hook authority is already committed. Build or refresh the full story plan so preview and render can share one motion contract."
                        : $"Apply Beat Markers / Metamorphosis prerequisites so the active hook plan ({hookPlan.HookType}) can expand into full NLRS timing."
                    : "Enable Beat Markers, enable Metamorphosis, generate narration duration, and provide start/mid images.";

                // The time text still shows the clamped playhead, even though nothing else on this
                // path is time-based.
                snapshot.ScrubInfo = new StoryPreviewScrubInfo
                {
                    TimeText = FormatSeconds(currentSeconds),
                    ZoneText = sceneARangeText,
                    ImageStateText = sceneBRangeText,
                    CapText = sceneCRangeText,
                    GuidanceText = sceneDRangeText
                };

                // The placeholder strip uses fixed fractions of 0–25%, 25–70% and 70–100%, with
                // floors of 0.5, 1.0 and 1.5 s. For 12 s this gives 0–3, 3–8.4 and 8.4–12. For 1 s
                // it gives 0–0.5, 0.5–1.0 and 1.0–1.5, so the last zone runs past the duration.
                // All widths are 120 and Hook is always marked active, whatever the playhead.
                snapshot.Zones = new List<StoryPreviewZoneStripItem>
                {
                    new()
                    {
                        Title = "Hook",
                        TimeRangeText = "Pending",
                        Summary = hookPlan != null
                            ? (hookAuthorityLocked
                                ? sceneUnderstandingPlan?.SceneA?.PrimaryOwnerTag ?? hookPlan.HookAuthoritySelectedType
                                : hookPlan.Explanation)
                            : "Visibility caps unavailable",
                        FillBrush = "#FF0F4663",
                        AccentBrush = "#FF35D6FF",
                        BarWidth = 120,
                        IsActive = true,
                        StartSeconds = 0,
                        EndSeconds = Math.Max(0.5, totalDurationSeconds * 0.25)
                    },
                    new()
                    {
                        Title = "Reveal",
                        TimeRangeText = "Pending",
                        Summary = hookPlan != null
                            ? (hookAuthorityLocked
                                ? $"{sceneUnderstandingPlan?.SceneB?.PrimaryOwnerTag ?? hookPlan.HookAuthoritySelectedFamily} • {sceneUnderstandingPlan?.SceneB?.Notes}"
                                : "Delay the full handoff long enough to matter.")
                            : "Build tension. Do not leak the payoff.",
                        FillBrush = "#FF0B5E53",
                        AccentBrush = "#FF52F0C8",
                        BarWidth = 120,
                        IsActive = false,
                        StartSeconds = Math.Max(0.5, totalDurationSeconds * 0.25),
                        EndSeconds = Math.Max(1.0, totalDurationSeconds * 0.7)
                    },
                    new()
                    {
                        Title = "Payoff",
                        TimeRangeText = "Pending",
                        Summary = hookPlan != null
                            ? (hookAuthorityLocked
                                ? $"{sceneUnderstandingPlan?.SceneC?.PrimaryOwnerTag ?? hookPlan.HookAuthoritySelectedType} • {sceneUnderstandingPlan?.SceneC?.Notes}"
                                : "Make the final frame earn its moment.")
                            : "Image C unlock time unavailable",
                        FillBrush = "#FF5A3B11",
                        AccentBrush = "#FFFFB86B",
                        BarWidth = 120,
                        IsActive = false,
                        StartSeconds = Math.Max(1.0, totalDurationSeconds * 0.7),
                        EndSeconds = Math.Max(1.5, totalDurationSeconds)
                    }
                };

                // A single critical warning is added. Its Message reuses StatusDetail, so it
                // explains the same blocker as the header.
                snapshot.Warnings.Add(new StoryPreviewWarningItem
                {
                    Title = hookPlan == null
                        ? "NLRS is not eligible yet"
                        : "Hook plan is ready but NLRS is not eligible yet",
                    Message = snapshot.StatusDetail,
                    SuggestedFix = hookPlan == null
                        ? "Beat Markers ON • Metamorphosis ON • valid narration duration • valid Image A and Image B."
                        : "Keep the applied hook plan, then turn Beat Markers ON, enable Metamorphosis, and provide valid narration duration plus Image A / B.",
                    TimeText = "Setup",
                    SeverityText = "Action required",
                    AccentBrush = "#FFFFD27A",
                    IsCritical = true
                });

                // This returns early, so none of the live-path helpers run without a session.
                snapshot.DiagnosticPanel = _diagnosticPanelBuilder.BuildIneligible(snapshot.StatusDetail);
                return snapshot;
            }

            // Each missing session part is replaced with an empty default; the timeline default
            // carries the resolved duration. The helpers below can then dereference timeline, plan
            // and report without null checks.
            var timeline = session.Timeline ?? new StoryNarrationTimeline
            {
                TotalDurationSeconds = totalDurationSeconds
            };
            var plan = session.RevealPlan ?? new RevealPlan();
            var report = session.QualityReport ?? new StoryTimingQualityReport();
            // The animation, GMAD, parity and fallback fragments each begin with a space or are
            // empty. That lets them be concatenated directly into SummaryText.
            var animationText = string.IsNullOrWhiteSpace(session.AnimationSummary)
                ? "Animation profile pending."
                : $"Animation profile: {session.AnimationSummary}";
            var previewPlan = session.PreviewPlan;
            var gmadSummary = string.IsNullOrWhiteSpace(previewPlan?.GmadReadinessSummary)
                ? string.Empty
                : $" GMAD: {previewPlan.GmadReadinessSummary}";
            // Both fingerprints may be null. Only the comparison's summary text is used, and only
            // when it is non-blank.
            var gmadParityComparison = GmadParityVerifier.Compare(
                session.PreviewPlan?.GmadParityFingerprint,
                session.RenderPlan?.GmadParityFingerprint);
            var gmadParityText = string.IsNullOrWhiteSpace(gmadParityComparison.SummaryText)
                ? string.Empty
                : $" {gmadParityComparison.SummaryText}";
            var gmadFallbackText = string.IsNullOrWhiteSpace(previewPlan?.GmadFallbackSummary)
                ? string.Empty
                : $" Fallback: {previewPlan.GmadFallbackSummary}";

            // The title reads session.IsEligible, which can differ from the eligible argument.
            // That argument is true on this path, so a built but blocked session shows as blocked.
            snapshot.StatusTitle = session.IsEligible
                ? "Story timing is live"
                : "Story timing is built, but still blocked";
            // The session's own activation summary is preferred; the caller's eligibility reason
            // is the fallback.
            snapshot.StatusDetail = string.IsNullOrWhiteSpace(session.ActivationSummary)
                ? eligibilityReason
                : session.ActivationSummary;

            // The preview plan's score wins only when it is positive. With no preview plan the
            // lifted comparison is false, so the session score is used. A final score of zero or
            // below shows as unavailable.
            var creatorTruthScore = previewPlan?.GmadCreatorTruthScore > 0
                ? previewPlan.GmadCreatorTruthScore
                : session.GmadCreatorTruthScore;
            var creatorTruthText = creatorTruthScore > 0
                ? $"Creator truth {creatorTruthScore:0.0}"
                : "Creator truth unavailable";

            // The truth summary and the hard-cap reason follow the same rule: the preview plan
            // first, then the session, then nothing.
            var truthSummary = !string.IsNullOrWhiteSpace(previewPlan?.GmadTruthSummary)
                ? previewPlan.GmadTruthSummary
                : session.GmadTruthSummary;
            var truthCapText = !string.IsNullOrWhiteSpace(previewPlan?.GmadTruthHardCapReason)
                ? $" Cap: {previewPlan.GmadTruthHardCapReason}"
                : string.IsNullOrWhiteSpace(session.GmadTruthHardCapReason)
                    ? string.Empty
                    : $" Cap: {session.GmadTruthHardCapReason}";

            snapshot.ScoreText = $"Timing score {report.TimingQualityScore:0.0} • {creatorTruthText}";
            snapshot.PayoffUnlockText = BuildPayoffUnlockText(timeline, plan);
            // The summary text branches only on the warning count; the appended fragments are the
            // same in both cases.
            snapshot.SummaryText = report.Warnings.Count == 0
                ? $"No timing warnings. Timing is clean, but creator truth still decides whether the current reveal flow is honest. {animationText}{gmadSummary}{gmadFallbackText}{gmadParityText} Truth: {truthSummary}{truthCapText}"
                : $"{report.Warnings.Count} timing fix(es) available. Timing is only one part of readiness. {animationText}{gmadSummary}{gmadFallbackText}{gmadParityText} Truth: {truthSummary}{truthCapText}";

            // Every builder gets the same clamped playhead. Warnings is replaced wholesale rather
            // than appended to.
            snapshot.Zones = BuildZones(timeline, currentSeconds);
            snapshot.Images = BuildImages(plan, currentSeconds);
            snapshot.Warnings = BuildWarnings(session, report);
            snapshot.ScrubInfo = BuildScrubInfo(timeline, plan, report, currentSeconds);
            snapshot.DiagnosticPanel = _diagnosticPanelBuilder.Build(session, report, currentSeconds);

            return snapshot;
        }

        /// <summary>
        /// Zones come from NormalizeZones, so there are always five contiguous zones. The 0.001
        /// floor on total prevents division by zero when computing shares.
        /// </summary>
        private static List<StoryPreviewZoneStripItem> BuildZones(StoryNarrationTimeline timeline, double currentSeconds)
        {
            var normalizedZones = NormalizeZones(timeline);
            var total = Math.Max(0.001, timeline.TotalDurationSeconds);

            // Bar width is the zone's share of ZoneBarPixels, with the share floored at 5% and the
            // result floored at 56 px. Example: a 1.2 s zone of 12 s gives 0.1 × 372 = 37.2,
            // raised to 56. A 6 s zone gives 186.
            return normalizedZones.Select(zone => new StoryPreviewZoneStripItem
            {
                Title = ZoneTitle(zone.ZoneType),
                TimeRangeText = $"{FormatSeconds(zone.StartSeconds)}–{FormatSeconds(zone.EndSeconds)}",
                Summary = string.IsNullOrWhiteSpace(zone.Summary) ? DefaultZoneSummary(zone.ZoneType) : zone.Summary,
                FillBrush = ZoneFill(zone.ZoneType),
                AccentBrush = ZoneAccent(zone.ZoneType),
                BarWidth = Math.Max(56, ZoneBarPixels * Math.Max(0.05, zone.DurationSeconds / total)),
                IsActive = ContainsInclusive(zone, currentSeconds, total),
                StartSeconds = zone.StartSeconds,
                EndSeconds = zone.EndSeconds
            }).ToList();
        }

        /// <summary>
        /// There are always exactly three slots, indices 0–2, labelled A, B and C by adding the
        /// index to 'A'. A missing track or window fills its slot with placeholder text instead of
        /// being skipped.
        /// </summary>
        private static List<StoryPreviewImageStateItem> BuildImages(RevealPlan plan, double currentSeconds)
        {
            var items = new List<StoryPreviewImageStateItem>();
            for (var index = 0; index < 3; index++)
            {
                // GetTrack may return null for an unmapped slot. ResolveWindow and every label
                // below handle that case.
                var track = plan.GetTrack(index);
                var window = ResolveWindow(track, currentSeconds);
                items.Add(new StoryPreviewImageStateItem
                {
                    ImageLabel = $"Image {((char)('A' + index))}",
                    RoleLabel = track == null ? "Not mapped" : TrackRoleLabel(track),
                    StateLabel = window == null ? "No active state" : StateLabel(window.State),
                    CapLabel = window == null ? "Cap unavailable" : $"{Math.Round(window.MaxVisibilityPercent * 100, 0):0}% cap",
                    Note = window?.Note ?? track?.VisualEvidenceSummary ?? "No reveal notes available.",
                    AccentBrush = ImageAccent(track, window),
                    IsActive = window != null && window.State != RevealState.Hidden,
                    IsPayoffCarrier = track?.IsPayoffCarrier == true
                });
            }

            return items;
        }

        /// <summary>
        /// Warnings are sorted by severity, highest first. Ties are ordered by time, and warnings
        /// with no time count as 0 s, so they come first among equal severities.
        /// </summary>
        private static List<StoryPreviewWarningItem> BuildWarnings(StoryRevealSessionState session, StoryTimingQualityReport report)
        {
            var mapped = report.Warnings
                .OrderByDescending(w => w.SeverityScore)
                .ThenBy(w => w.AtSeconds ?? 0)
                .Select(MapWarning)
                .ToList();

            // Any real warning suppresses the "clean" item below, so the list is never empty.
            if (mapped.Count > 0)
            {
                return mapped;
            }

            // With no warnings, one non-critical item is returned, carrying the report's own
            // summary when it has one.
            return new List<StoryPreviewWarningItem>
            {
                new()
                {
                    Title = "No timing fixes needed",
                    Message = string.IsNullOrWhiteSpace(report.Summary)
                        ? "The current NLRS plan passed the core timing gates."
                        : report.Summary,
                    SuggestedFix = "Nothing urgent. The creator can preview and render with confidence.",
                    TimeText = "Ready",
                    SeverityText = "Clean",
                    AccentBrush = "#FF7FE0B4",
                    IsCritical = false
                }
            };
        }

        /// <summary>
        /// This produces the one-line view of the playhead: the current zone, compact per-image
        /// states and caps, and the single most relevant fix.
        /// </summary>
        private static StoryPreviewScrubInfo BuildScrubInfo(
            StoryNarrationTimeline timeline,
            RevealPlan plan,
            StoryTimingQualityReport report,
            double currentSeconds)
        {
            // The first zone that contains the playhead wins. The zones are contiguous, so at a
            // shared boundary the earlier zone can match first, depending on
            // NarrationZone.Contains.
            var currentZone = NormalizeZones(timeline).FirstOrDefault(z => ContainsInclusive(z, currentSeconds, timeline.TotalDurationSeconds));
            var imageCaps = new List<string>();
            var imageStates = new List<string>();
            for (var index = 0; index < 3; index++)
            {
                var track = plan.GetTrack(index);
                var window = ResolveWindow(track, currentSeconds);
                var label = $"Image {((char)('A' + index))}";
                // The terse "n/a" forms keep the joined line short. The join produces "Image A
                // Hidden • Image B Partial • Image C n/a".
                var stateLabel = window == null ? "n/a" : StateLabel(window.State);
                var capLabel = window == null ? "n/a" : $"{Math.Round(window.MaxVisibilityPercent * 100, 0):0}%";
                imageStates.Add($"{label} {stateLabel}");
                imageCaps.Add($"{label} {capLabel}");
            }

            // The most severe warning wins, and ties go to the one nearest the playhead. An
            // untimed warning counts as distance 0, so it wins ties. Example: two 0.8 warnings at
            // 2 s and 9 s with the playhead at 8 s select the 9 s one.
            var warning = report.Warnings
                .OrderByDescending(w => w.SeverityScore)
                .ThenBy(w => Math.Abs((w.AtSeconds ?? currentSeconds) - currentSeconds))
                .FirstOrDefault();

            return new StoryPreviewScrubInfo
            {
                TimeText = FormatSeconds(currentSeconds),
                ZoneText = currentZone == null ? "Zone unavailable" : $"{ZoneTitle(currentZone.ZoneType)} • {currentZone.Summary}",
                ImageStateText = string.Join(" • ", imageStates),
                CapText = string.Join(" • ", imageCaps),
                GuidanceText = warning == null
                    ? "No active timing correction needed at this position."
                    : warning.SuggestedFix
            };
        }

        /// <summary>
        /// Severity thresholds: 0.95 and above is Blocking and the only critical band, 0.80 is
        /// High, 0.55 is Medium, and below that is Low. Example: 0.9 maps to High and is not
        /// critical. A blank title falls back to the warning code.
        /// </summary>
        private static StoryPreviewWarningItem MapWarning(StoryTimingWarning warning)
        {
            var severity = warning.SeverityScore >= 0.95
                ? "Blocking"
                : warning.SeverityScore >= 0.80
                    ? "High"
                    : warning.SeverityScore >= 0.55
                        ? "Medium"
                        : "Low";

            var accent = warning.SeverityScore >= 0.95
                ? "#FFFF8A8A"
                : warning.SeverityScore >= 0.80
                    ? "#FFFFD27A"
                    : warning.SeverityScore >= 0.55
                        ? "#FF7FD7FF"
                        : "#FF7FE0B4";

            return new StoryPreviewWarningItem
            {
                Title = string.IsNullOrWhiteSpace(warning.Title) ? warning.Code : warning.Title,
                Message = warning.Message,
                SuggestedFix = warning.SuggestedFix,
                TimeText = warning.AtSeconds == null ? "General" : FormatSeconds(warning.AtSeconds.Value),
                SeverityText = severity,
                AccentBrush = accent,
                IsCritical = warning.SeverityScore >= 0.95
            };
        }

        /// <summary>
        /// The four boundaries are derived from the timeline with proportional defaults. If the
        /// timeline returns those defaults for 12 s, this gives hook end 2.88, build end 6.96,
        /// payoff 9.36 and CTA 10.8. The Build zone ends where the timeline's Reveal zone starts.
        /// </summary>
        private static List<NarrationZone> NormalizeZones(StoryNarrationTimeline timeline)
        {
            var total = Math.Max(0.001, timeline.TotalDurationSeconds);
            var hookEnd = timeline.ResolveZoneEnd(StoryZoneType.Hook, Math.Min(total, Math.Max(2.5, total * 0.24)));
            var buildEnd = timeline.ResolveZoneStart(StoryZoneType.Reveal, Math.Max(hookEnd + 0.8, total * 0.58));
            var payoffStart = timeline.PayoffStartSeconds ?? Math.Max(buildEnd + 0.6, total * 0.78);
            var ctaStart = timeline.CtaStartSeconds ?? Math.Max(payoffStart, total * 0.9);

            // The clamps must run in this order. Each one uses the previous boundary as its lower
            // bound, so the boundaries stay non-decreasing within [0, total]. Every minimum is at
            // most total, so Math.Clamp never gets min above max. The hook keeps at least 0.3 s
            // unless total is shorter.
            hookEnd = Math.Clamp(hookEnd, Math.Min(0.3, total), total);
            buildEnd = Math.Clamp(buildEnd, hookEnd, total);
            payoffStart = Math.Clamp(payoffStart, buildEnd, total);
            ctaStart = Math.Clamp(ctaStart, payoffStart, total);

            // The five zones share their edges and the last one ends exactly at total. After
            // clamping, a zone can have zero length.
            return new List<NarrationZone>
            {
                new()
                {
                    ZoneType = StoryZoneType.Hook,
                    StartSeconds = 0,
                    EndSeconds = hookEnd,
                    Summary = "Opening promise and immediate curiosity hook."
                },
                new()
                {
                    ZoneType = StoryZoneType.Build,
                    StartSeconds = hookEnd,
                    EndSeconds = buildEnd,
                    Summary = "Escalation and context build before the reveal opens."
                },
                new()
                {
                    ZoneType = StoryZoneType.Reveal,
                    StartSeconds = buildEnd,
                    EndSeconds = payoffStart,
                    Summary = "Controlled reveal growth without payoff leakage."
                },
                new()
                {
                    ZoneType = StoryZoneType.Payoff,
                    StartSeconds = payoffStart,
                    EndSeconds = ctaStart,
                    Summary = "Payoff evidence becomes fully readable."
                },
                new()
                {
                    ZoneType = StoryZoneType.Cta,
                    StartSeconds = ctaStart,
                    EndSeconds = total,
                    Summary = "CTA should ride passively on the resolved payoff."
                }
            };
        }

        /// <summary>
        /// An exact window from GetWindowAt is preferred. Otherwise the latest window that has
        /// already started is used, so a state persists after its window ends. Example: with
        /// windows starting at 1 s and 4 s and the playhead at 6 s, the 4 s window is returned.
        /// Before the first window this returns null.
        /// </summary>
        private static RevealWindow ResolveWindow(ImageRevealTrack track, double currentSeconds)
        {
            if (track == null)
            {
                return null;
            }

            return track.GetWindowAt(currentSeconds) ?? track.Windows.OrderBy(w => w.StartSeconds).LastOrDefault(w => currentSeconds >= w.StartSeconds);
        }

        /// <summary>
        /// The first source above 0.25 s wins, in this order: session timeline, narration, story
        /// end, estimated voice, UI timeline. Values at or below 0.25 count as missing, and 6 s is
        /// the last resort.
        /// </summary>
        private static double ResolveTotalDuration(VideoStoryCardData story, StoryRevealSessionState? session)
        {
            if (session?.Timeline?.TotalDurationSeconds > 0.25)
            {
                return session.Timeline.TotalDurationSeconds;
            }

            if (story.NarrationDurationSeconds > 0.25)
            {
                return story.NarrationDurationSeconds;
            }

            if (story.StoryEndSeconds > 0.25)
            {
                return story.StoryEndSeconds;
            }

            var estimated = story.GetEstimatedVoiceDurationSeconds();
            if (estimated > 0.25)
            {
                return estimated;
            }

            var timeline = story.UiVideoTimelineSeconds;
            return timeline > 0.25 ? timeline : 6.0;
        }

        /// <summary>
        /// Track index 2 is Image C. The earliest Full window's start is used, then the timeline
        /// payoff start, then an unavailable message.
        /// </summary>
        private static string BuildPayoffUnlockText(StoryNarrationTimeline timeline, RevealPlan plan)
        {
            var trackC = plan.GetTrack(2);
            // The cast to double? makes FirstOrDefault return null when there is no Full window,
            // rather than 0 s, so the payoff fallback still applies.
            var resolvedC = trackC?.Windows
                .Where(w => w.State == RevealState.Full)
                .OrderBy(w => w.StartSeconds)
                .Select(w => (double?)w.StartSeconds)
                .FirstOrDefault();

            resolvedC ??= timeline.PayoffStartSeconds;
            return resolvedC == null
                ? "Image C full unlock unavailable"
                : $"Image C full unlock at {FormatSeconds(resolvedC.Value)}";
        }

        /// <summary>
        /// NarrationZone.Contains is tried first. The tolerance then lets a playhead clamped to the
        /// very end light the zone that ends at total. Example: with total 12 and the playhead at
        /// 12, the CTA zone ending at 12 matches.
        /// </summary>
        private static bool ContainsInclusive(NarrationZone zone, double currentSeconds, double total)
        {
            if (zone.Contains(currentSeconds))
            {
                return true;
            }

            return currentSeconds >= total - 0.01 && Math.Abs(zone.EndSeconds - total) <= 0.01;
        }

        private static string ZoneTitle(StoryZoneType type) => type switch
        {
            StoryZoneType.Hook => "Hook",
            StoryZoneType.Build => "Build",
            StoryZoneType.Reveal => "Reveal",
            StoryZoneType.Payoff => "Payoff",
            StoryZoneType.Cta => "CTA",
            _ => "Unknown"
        };

        /// <summary>
        /// These summaries are used by BuildZones only when a zone's own summary is blank.
        /// </summary>
        private static string DefaultZoneSummary(StoryZoneType type) => type switch
        {
            StoryZoneType.Hook => "Opening curiosity and promise.",
            StoryZoneType.Build => "Escalation before the reveal unlocks.",
            StoryZoneType.Reveal => "Reveal grows, but payoff remains protected.",
            StoryZoneType.Payoff => "Visual evidence must finally match the narration.",
            StoryZoneType.Cta => "CTA should stay passive on the payoff.",
            _ => "Narration zone."
        };

        private static string ZoneFill(StoryZoneType type) => type switch
        {
            StoryZoneType.Hook => "#5538C0FF",
            StoryZoneType.Build => "#5530E0B0",
            StoryZoneType.Reveal => "#55D6A14D",
            StoryZoneType.Payoff => "#55FF7A8A",
            StoryZoneType.Cta => "#558A93A6",
            _ => "#553B4557"
        };

        private static string ZoneAccent(StoryZoneType type) => type switch
        {
            StoryZoneType.Hook => "#FF38C0FF",
            StoryZoneType.Build => "#FF30E0B0",
            StoryZoneType.Reveal => "#FFD6A14D",
            StoryZoneType.Payoff => "#FFFF7A8A",
            StoryZoneType.Cta => "#FFB0B8C8",
            _ => "#FF4B7896"
        };

        /// <summary>
        /// The payoff-carrier flag outranks the role, so an Escalation track flagged as the carrier
        /// is labelled "Payoff carrier".
        /// </summary>
        private static string TrackRoleLabel(ImageRevealTrack track)
        {
            if (track.IsPayoffCarrier)
            {
                return "Payoff carrier";
            }

            return track.Role switch
            {
                StoryImageRole.HookSetup => "Hook carrier",
                StoryImageRole.Escalation => "Build carrier",
                StoryImageRole.Payoff => "Payoff carrier",
                _ => "Narrative support"
            };
        }

        private static string StateLabel(RevealState state) => state switch
        {
            RevealState.Hidden => "Hidden",
            RevealState.Hinted => "Hinted",
            RevealState.Partial => "Partial",
            RevealState.Dominant => "Dominant",
            RevealState.Full => "Full",
            RevealState.Locked => "Locked",
            _ => "Unknown"
        };

        /// <summary>
        /// The payoff-carrier colour overrides every state colour. A null window switches on null
        /// and takes the default arm.
        /// </summary>
        private static string ImageAccent(ImageRevealTrack track, RevealWindow window)
        {
            if (track?.IsPayoffCarrier == true)
            {
                return "#FFFF7A8A";
            }

            return window?.State switch
            {
                RevealState.Full => "#FF7FE0B4",
                RevealState.Dominant => "#FF7FD7FF",
                RevealState.Partial => "#FFD6A14D",
                RevealState.Hinted => "#FFB0B8C8",
                RevealState.Locked => "#FFFFD27A",
                _ => "#FF4B7896"
            };
        }

        /// <summary>
        /// Non-finite input becomes 0, so even positive infinity maps to the start rather than the
        /// end. Flooring the upper bound at 0 keeps Math.Clamp from throwing when total is
        /// negative.
        /// </summary>
        private static double ClampSeconds(double seconds, double total)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return 0;
            }

            return Math.Clamp(seconds, 0, Math.Max(0, total));
        }

        /// <summary>
        /// Invariant culture keeps the decimal point as '.' whatever the UI culture is. Example:
        /// 7.04 becomes "7.0s".
        /// </summary>
        private static string FormatSeconds(double seconds)
            => $"{seconds.ToString("0.0", CultureInfo.InvariantCulture)}s";
    }
}
