/*
 * Renders one VideoStory card to an MP4 by running FFmpeg on its first valid clip plus a narration
 * track, and holds static helpers that choose effect ids and parameters for scene-director
 * structure carriers. The render checks its inputs, builds the output path, resolves the clip and
 * then narration (a probed custom audio file, otherwise generated TTS), and sizes the output to
 * the longer of the two. It then builds one of two FFmpeg argument sets (with or without an
 * ambient bed), runs the process with stderr capture and cancellation, and raises bus events.
 * Pending is raised first, then either complete plus final-output-ready, or failed. The helpers
 * run independently of the render: the fallback builder sanitizes a carrier, fills its parameter
 * dictionary, and picks its owner id through the stack-owner and neutral-fallback resolvers.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Serilog;
using RalmeDor.App.Features.Captions;
using RalmeDor.Core.Helpers;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Media.Sources;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.Services;
using RalmeDor.Core.Services.TTS;

using MediaType = RalmeDor.Core.RenderEngineV2.Media.MediaType;

namespace RalmeDor.App.RenderEngineV2

{
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// The render runs inline, so awaiting this method awaits the whole FFmpeg run. It returns
        /// true only after FFmpeg exits with code 0. Guard failures and FFmpeg failures are caught
        /// below and return false. Cancellation noticed after FFmpeg exits also returns false,
        /// while an OperationCanceledException thrown inside the try is rethrown.
        /// </summary>
        private async Task<bool> EnqueueVideoStoryRenderAsync(ObdemexCardData card, bool waitForCompletion, CancellationToken ct)
        {
            // A null card returns before any bus event, so no pending, complete or failed event is
            // raised for it.
            if (card == null) return false;

            // Pending is raised outside the main try, so a bus failure here is only logged and the
            // render still goes ahead.
            try
            {
                EngineEventBus.RaiseCardRenderPending(card.Id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[EVENTBUS_RAISE_FAIL] Event=CardRenderPending Card={CardId}", card.Id);
            }

            try
            {
                // -------------------------
                // 0) Hard guards
                // -------------------------
                var vs = card.VideoStory;
                // Guard exceptions here and below are caught by the general catch at the end,
                // which logs them, raises the failed event and returns false.
                if (vs == null || vs.Clips == null || vs.Clips.Count == 0)
                    throw new InvalidOperationException("[VS_GUARD_NO_CLIPS] VideoStory card has no clips. Fix=Add at least one video clip.");

                // Only the first valid clip feeds this render; later clips in the list are never
                // read by this method.
                var firstClip = vs.EnumerateValidClips().FirstOrDefault();
                if (firstClip == null)
                    throw new InvalidOperationException("[VS_GUARD_NO_VALID_CLIP] No valid clip path found. Fix=Set VideoPath on the first clip.");

                // The trimmed path is both the one checked for existence and the one handed to the
                // source resolver.
                string inputPath = firstClip.VideoPath.Trim();
                if (!File.Exists(inputPath))
                    throw new FileNotFoundException("[VS_GUARD_CLIP_MISSING] Clip file not found. Fix=Ensure the file exists and the path is correct.", inputPath);

                var s = SettingsService.Current;

                // -------------------------
                // 1) Output path
                // -------------------------
                string outDir = string.IsNullOrWhiteSpace(s.OutputFolder)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output")
                    : s.OutputFolder;

                // CreateDirectory does nothing when the folder already exists, so running this on
                // every render is harmless.
                Directory.CreateDirectory(outDir);

                string safeTitle = SanitizeFileName(!string.IsNullOrWhiteSpace(card.Title) ? card.Title : "videostory");
                // The "N" format gives 32 hex digits with no dashes, and the first 8 are kept. An
                // id beginning 3f2a9c1e gives "{safeTitle}_3f2a9c1e.mp4". The same card therefore
                // always maps to the same file, and FFmpeg's -y overwrites it on re-render.
                string shortId = card.Id.ToString("N").Substring(0, 8);
                string outputPath = Path.Combine(outDir, $"{safeTitle}_{shortId}.mp4");
                // OutputPath is set before rendering, so it stays on the card even when the render
                // later fails.
                card.OutputPath = outputPath;

                // A zero or negative setting falls back to 30 fps, which also feeds the GOP size
                // below.
                int fps = s.Fps > 0 ? s.Fps : 30;

                // The helper's resolved path is preferred; the settings path is used only when the
                // helper returns null.
                string resolvedFfmpeg = FfmpegHelper.GetResolvedFfmpegPath() ?? s.FfmpegPath;
                if (string.IsNullOrWhiteSpace(resolvedFfmpeg) || !File.Exists(resolvedFfmpeg))
                    throw new FileNotFoundException("[VS_GUARD_FFMPEG_MISSING] FFmpeg not found. Fix=Configure FFmpeg path in Settings.", resolvedFfmpeg);

                Log.Information(
                    "[VS_PIPELINE_START] Card={CardId} Clips={ClipCount} Mode=TTSLoop",
                    card.Id,
                    vs.Clips.Count);

                // -------------------------
                // 2A) Resolve clip source through SourceResolver
                // -------------------------
                var sourceProvider = new BasicSourceProvider();
                var resolved = await sourceProvider.ResolveAsync(
                    SourceRef.FromLocalFile(inputPath),
                    ct).ConfigureAwait(false);

                // The resolved local path can differ from the input path; both are logged, and
                // only the resolved one is passed to FFmpeg.
                string videoPath = resolved.LocalPath;

                // Missing media info or a zero duration is clamped to 1 ms, so the Math.Max below
                // always has a positive clip side.
                double clipDuration = resolved.MediaInfo?.DurationSeconds ?? 0;
                if (clipDuration <= 0.001) clipDuration = 0.001;

                Log.Information(
                    "[VS_CLIP_RESOLVED] Card={CardId} Clip=0 In={In} Resolved={Resolved} Duration={Dur:0.###}s",
                    card.Id, inputPath, videoPath, clipDuration);

                // -------------------------
                // 2A) Resolve narration audio (PRIORITY: Custom Narration Audio > TTS generate)
                // -------------------------
                string voiceText = string.Join(
                    "\n",
                    vs.EnumerateValidLines()
                        .Select(l => (l.Text ?? string.Empty).Trim())
                        .Where(t => !string.IsNullOrWhiteSpace(t)));

                // This result is used only for the empty-text guard and the log line. The TTS path
                // further down preprocesses the raw voiceText again with a different preprocessor.
                var pauseResult = PauseTokenPreprocessor.Preprocess(voiceText);
                Log.Information("[VS_TTS_PAUSE] Card={CardId} Tokens={Count} MaxPauseMs={MaxMs} Clamped={Clamped} Mode=SSML DisplayLen={DispLen} TtsLen={TtsLen} Sanitized={Sanitized}",
                    card.Id, pauseResult.TokenCount, pauseResult.MaxPauseMsFound, pauseResult.ClampedCount, pauseResult.DisplayLength, pauseResult.TtsLength, pauseResult.TokenCount > 0);

                // Story text is required even when custom narration audio will be used, because
                // this check runs before the audio choice.
                if (string.IsNullOrWhiteSpace(pauseResult.DisplayText))
                    throw new InvalidOperationException("[VS_GUARD_NO_STORYTEXT] No story text found. Fix=Fill Hook/Lines before Generate.");

                string narrationAudioPath = string.Empty;
                double ttsDur = 0;

                // Custom audio takes priority over TTS. If the configured file does not exist,
                // only a warning is logged and the TTS branch below runs instead.
                if (vs?.Audio != null && vs.Audio.UseCustomNarrationAudio && !string.IsNullOrWhiteSpace(vs.Audio.CustomNarrationAudioPath))
                {
                    string customAudioPath = vs.Audio.CustomNarrationAudioPath.Trim();
                    if (File.Exists(customAudioPath))
                    {
                        try
                        {
                            // Progress updates are wrapped so a failing UI callback can never stop
                            // the render.
                            card.UpdateRenderProgress(0.25, "Voiceover (custom)");
                        }
                        catch { }

                        narrationAudioPath = customAudioPath;

                        try
                        {
                            // Probe custom audio via shared MediaLoader (ffprobe-backed)
                            var narLoader = new RalmeDor.Core.RenderEngineV2.Media.MediaLoader();
                            // The source id is built from the card id, so each card gets its own
                            // probe id.
                            var narSrc = new RalmeDor.Core.Media.Sources.FileMediaSource(
                                $"VS_NARR_{card.Id}",
                                MediaType.Audio,
                                narrationAudioPath);
                            var narMeta = await narLoader
                                .ProbeAudioAsync(narSrc, ct)
                                .ConfigureAwait(false);
                            // The probed length becomes the voice duration that sizes the output.
                            // It is clamped to 1 ms for the same reason as the clip duration.
                            ttsDur = narMeta.Duration.TotalSeconds;
                            if (ttsDur <= 0.001) ttsDur = 0.001;
                            Log.Information("[VS_VOICE_CUSTOM] Card={CardId} Path={Path} Dur={Dur:0.###}s (ffprobe)", card.Id, narrationAudioPath, ttsDur);
                        }
                        catch (Exception ex)
                        {
                            // A probe failure aborts the render rather than falling back to TTS,
                            // since narrationAudioPath is already set to the custom file.
                            throw new InvalidOperationException(
                                $"[VS_CUSTOM_AUDIO_PROBE_FAIL] Could not probe custom narration audio. Fix=Choose a valid audio file. Path={narrationAudioPath}",
                                ex);
                        }
                    }
                    else
                    {
                        Log.Warning("[VS_VOICE_CUSTOM_MISSING] Card={CardId} Path={Path} -> falling back to TTS.", card.Id, customAudioPath);
                    }
                }

                // This runs when custom audio is off, unset or missing on disk.
                if (string.IsNullOrWhiteSpace(narrationAudioPath))
                {
                    try
                    {
                        card.UpdateRenderProgress(0.25, "TTS generate");
                    }
                    catch { }

                    // The directive preprocessor separates display text (first argument) from the
                    // text actually spoken (TtsText) and may supply a voice-settings override.
                    var ttsProc = StoryTtsDirectivePreprocessor.Preprocess(voiceText);
                    var tts = await TTSService.GenerateForSingleCardAsync(
                        ttsProc.DisplayText,
                        null,
                        onProgress: new Progress<double>(p =>
                        {
                            try
                            {
                                // Map [0..1] into VideoStory's 0.25..0.55 bucket.
                                double mapped01 = 0.25 + (p * 0.30);
                                card.UpdateRenderProgress(mapped01, "TTS generate");
                            }
                            catch { }
                        }),
                        ttsProc.TtsText,
                        ttsProc.VoiceSettingsOverride,
                        ct).ConfigureAwait(false);

                    // A null AudioPath becomes empty, which the check below turns into the
                    // voiceover-missing failure.
                    narrationAudioPath = tts.AudioPath ?? string.Empty;
                    ttsDur = tts.DurationSeconds;
                    Log.Information("[VS_VOICE_TTS] Card={CardId} Path={Path} Dur={Dur:0.###}s", card.Id, narrationAudioPath, ttsDur);
                }

                // This single check covers both sources: TTS that produced no file, or a path that
                // no longer exists.
                if (string.IsNullOrWhiteSpace(narrationAudioPath) || !File.Exists(narrationAudioPath))
                {
                    throw new InvalidOperationException(
                        "[VS_VOICEOVER_FAIL] Voiceover missing. Fix=Either provide a valid Custom Narration Audio file or configure ElevenLabs (API key + DefaultVoiceId).");
                }

                string ttsAudioPath = narrationAudioPath;

                // Output lasts as long as the longer of clip and narration.
                double voiceDur = ttsDur;
                // The TTS duration is not clamped where it is read, so it is clamped here before
                // it sizes the output.
                if (voiceDur <= 0.001) voiceDur = 0.001;
                // Example: an 8 s clip with 20 s of voice gives 20 s, with the clip looped 2.5
                // times. A 12 s clip with 5 s of voice gives 12 s, with the voice padded by
                // silence.
                double totalDur = Math.Max(clipDuration, voiceDur);

                var inv = CultureInfo.InvariantCulture;
                // Invariant culture keeps a dot as the decimal separator, so FFmpeg parses the
                // duration in any locale. 20.5 becomes "20.5" and 7.12345 becomes "7.123".
                string durStr = totalDur.ToString("0.###", inv);

                // GOP/keyframe alignment
                int gop = Math.Max(1, fps * 2);

                Log.Information(
                    "[VS_TTS_READY] Card={CardId} Voice={VoicePath} VoiceDur={VoiceDur:0.###}s TotalDur={TotalDur:0.###}s",
                    card.Id, ttsAudioPath, voiceDur, totalDur);

                // -------------------------
                // 2B) FFmpeg graph:
                //  - video: single clip loop → trim to totalDur
                //  - audio:
                //      - Ambient OFF: voice padded to totalDur
                //      - Ambient ON: voice padded + ambient loop ducked under voice (amix)
                //      - both end in [aout], resampled there to start at zero; FFmpeg takes no
                //        -af for a stream that comes out of -filter_complex
                // -------------------------
                // Fit + center on a 1080x1920 canvas.
                string common = $"scale=1080:1920:force_original_aspect_ratio=decrease,pad=1080:1920:(ow-iw)/2:(oh-ih)/2";

                // Ambient is used only when it is enabled, a path is set and the file exists.
                // Otherwise the voice-only graph runs without any warning.
                bool hasAmb = (vs?.Audio != null) &&
                              vs.Audio.EnableAmbient &&
                              !string.IsNullOrWhiteSpace(vs.Audio.AmbientAudioPath) &&
                              File.Exists(vs.Audio.AmbientAudioPath);

                // The default is -6 dB when no value is set. It is written as "volume=-6dB", a
                // fixed attenuation to about half amplitude over the whole ambient track,
                // independent of where the voice is.
                double dbAmt = (vs?.Audio?.DuckingAmount ?? -6.0);
                string ambDbStr = dbAmt.ToString("0.###", inv);

                string filter;
                string args;

                if (hasAmb)
                {
                    // The input indices in the filter depend on the argument order below: 0 is the
                    // looped video, 1 is the narration, and 2 is the looped ambient.
                    string ambPath = vs.Audio.AmbientAudioPath.Trim();
                    // Pad narration to totalDur and attenuate ambient by ducking amount (dB).
                    // NOTE: amix cannot output more total duration than its inputs, so the ambient stream
                    // MUST also be looped indefinitely (-stream_loop -1) and then final output is trimmed with -t totalDur.
                    filter =
                        $"[1:a]aresample=48000,apad=pad_dur={durStr}[vox];" +
                        $"[2:a]aresample=48000,volume={ambDbStr}dB[amb];" +
                        $"[amb][vox]amix=inputs=2:duration=longest:dropout_transition=0,aresample=async=1:first_pts=0[aout]";

                    // -t sits after all inputs, so it caps the output length. That cap is what
                    // ends the endlessly looped video and ambient inputs at totalDur.
                    args =
                        $"-y -hide_banner -loglevel error -stats " +
                        $"-stream_loop -1 -i \"{videoPath}\" " +
                        $"-i \"{ttsAudioPath}\" " +
                        $"-stream_loop -1 -i \"{ambPath}\" " +
                        $"-t {durStr} " +
                        $"-vf \"{common}\" " +
                        $"-r {fps} " +
                        $"-filter_complex \"{filter}\" " +
                        $"-map 0:v:0 -map \"[aout]\" " +
                        // ---- Strict metadata & stream cleanup ----
                        $"-map_metadata -1 -map_chapters -1 " +
                        $"-fflags +bitexact " +
                        $"-c:v libx264 -profile:v high -level:v 4.1 -pix_fmt yuv420p -bf 0 " +
                        // GOP / keyframe alignment with audio boundaries
                        $"-g {gop} -keyint_min {gop} -sc_threshold 0 " +
                        $"-x264-params keyint={gop}:min-keyint={gop}:scenecut=0:open-gop=0:bframes=0:force-cfr=1 " +
                        $"-c:a aac -profile:a aac_low -b:a 192k -ar 48000 -ac 2 " +
                        // MP4 metadata cleanup for deterministic outputs
                        $"-movflags +faststart -use_editlist 0 " +
                        $"\"{outputPath}\"";

                    // Only the decibel string is logged; the attenuation itself was applied inside
                    // the filter graph.
                    Log.Information("[VS_AUDIO_MIX] Card={CardId} Ambient=On DuckDb={DuckDb}", card.Id, ambDbStr);
                }
                else
                {
                    // Without ambient, only the narration is padded to totalDur and re-timed to
                    // start at zero before being mapped as [aout].
                    filter =
                        $"[1:a]aresample=48000,apad=pad_dur={durStr},aresample=async=1:first_pts=0[aout]";

                    // These arguments match the ambient branch except for the third input, so an
                    // encoder or container change must be made in both strings.
                    args =
                        $"-y -hide_banner -loglevel error -stats " +
                        $"-stream_loop -1 -i \"{videoPath}\" " +
                        $"-i \"{ttsAudioPath}\" " +
                        $"-t {durStr} " +
                        $"-vf \"{common}\" " +
                        $"-r {fps} " +
                        $"-filter_complex \"{filter}\" " +
                        $"-map 0:v:0 -map \"[aout]\" " +
                        // ---- Strict metadata & stream cleanup ----
                        $"-map_metadata -1 -map_chapters -1 " +
                        $"-fflags +bitexact " +
                        $"-c:v libx264 -profile:v high -level:v 4.1 -pix_fmt yuv420p -bf 0 " +
                        // GOP / keyframe alignment with audio boundaries
                        $"-g {gop} -keyint_min {gop} -sc_threshold 0 " +
                        $"-x264-params keyint={gop}:min-keyint={gop}:scenecut=0:open-gop=0:bframes=0:force-cfr=1 " +
                        $"-c:a aac -profile:a aac_low -b:a 192k -ar 48000 -ac 2 " +
                        // MP4 metadata cleanup for deterministic outputs
                        $"-movflags +faststart -use_editlist 0 " +
                        $"\"{outputPath}\"";

                    // The ambient-off path still maps the filter output [aout], never the raw
                    // narration stream.
                    Log.Information("[VS_AUDIO_MIX] Card={CardId} Ambient=Off", card.Id);
                }

                // The plan line records the three durations that produced the -t value.
                Log.Information("[VS_FFMPEG_PLAN] Card={CardId} VideoDur={VideoDur:0.###}s VoiceDur={VoiceDur:0.###}s OutDur={OutDur:0.###}s",
                    card.Id, clipDuration, voiceDur, totalDur);

                Log.Information("[VS_FFMPEG_LAUNCH] Exe={Exe} ArgsLen={Len}",
                    resolvedFfmpeg, args.Length);

                // Only stderr is redirected, because FFmpeg writes its errors and -stats output
                // there. Stdout is left unread.
                using var process = new Process
                {
                    EnableRaisingEvents = true,
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = resolvedFfmpeg,
                        Arguments = args,
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = false,
                        CreateNoWindow = true
                    }
                };

                try
                {
                    card.UpdateRenderProgress(0.20, "FFmpeg start");
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[VS_PROGRESS_FAIL] Stage=FFmpegStart Card={CardId}", card.Id);
                }

                // A false return is turned into an exception, so it goes through the general
                // failure path and raises the failed event.
                if (!process.Start())
                    throw new InvalidOperationException("[VS_FFMPEG_START_FAIL] Failed to start ffmpeg. Fix=Check FFmpeg path and permissions.");

                // On cancellation the whole process tree is killed, which makes the wait below
                // return. The registration is disposed when the method exits.
                using var cancelReg = ct.Register(() =>
                {
                    try { if (!process.HasExited) process.Kill(true); } catch (Exception ex) { Log.Warning(ex, "[VS_PROCESS_KILL_FAIL] Card={CardId}", card.Id); }
                });

                // Capture stderr for diagnostics
                var stderr = new StringBuilder();
                // Stderr is drained concurrently so FFmpeg never blocks on a full pipe buffer.
                // Lines are collected for the failure log, and empty lines are skipped.
                var readTask = Task.Run(async () =>
                {
                    try
                    {
                        while (!process.HasExited)
                        {
                            string? line = await process.StandardError.ReadLineAsync().ConfigureAwait(false);
                            if (line == null) break;
                            if (line.Length > 0) stderr.AppendLine(line);
                        }
                    }
                    catch { /* ignore */ }
                });

                // The token passed to Task.Run only stops the wait from starting if cancellation
                // is already requested. Once started, the wait ends when the process exits, for
                // example after the kill above.
                await Task.Run(() => process.WaitForExit(), ct).ConfigureAwait(false);

                // The reader is awaited before ExitCode is read, so the stderr text logged on
                // failure is as complete as the reader got it.
                try { await readTask.ConfigureAwait(false); } catch { }

                // Cancellation seen after exit returns false without raising the failed event.
                if (ct.IsCancellationRequested)
                {
                    Log.Warning("[VS_RENDER_CANCELLED] Card={CardId} AtClip=0", card.Id);
                    return false;
                }

                // The full stderr goes only to the log; the thrown message stays generic and is
                // handled by the general catch.
                if (process.ExitCode != 0)
                {
                    string err = stderr.ToString();
                    Log.Error("[VS_FFMPEG_FAIL] Card={CardId} ExitCode={Code} Err={Err}", card.Id, process.ExitCode, err);
                    throw new InvalidOperationException("[VS_FFMPEG_FAIL] FFmpeg failed. Fix=Check the input video file and FFmpeg installation.");
                }

                // Mark 100%
                try
                {
                    // Progress is marked done only after a zero exit code.
                    card.UpdateRenderProgress(1.0, "Done");
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[VS_PROGRESS_FAIL] Stage=Done Card={CardId}", card.Id);
                }

                Log.Information(
                    "[VS_PIPELINE_OK] Card={CardId} Output={Output}",
                    card.Id,
                    outputPath);

                try
                {
                    // Complete is raised before final-output-ready, matching the order used on the
                    // engine routes.
                    EngineEventBus.RaiseCardRenderComplete(card.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[EVENTBUS_RAISE_FAIL] Event=CardRenderSucceeded Card={CardId}", card.Id);
                }
                // As on the engine routes, the final output follows completion; this inline
                // render has no engine job, so it goes out under an id of its own.
                TryRaiseFinalOutputReady(card, Guid.NewGuid());
                // True is returned only on this path, after FFmpeg succeeded and both events were
                // attempted.
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown to the caller. No failed event is raised on
                // this path.
                Log.Warning("[VS_RENDER_CANCELLED] Card={CardId} AtClip=0", card?.Id);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[VS_RENDER_FAIL] Card={CardId}", card?.Id);
                try
                {
                    // The card is non-null here, because the null case returned before this try.
                    EngineEventBus.RaiseCardRenderFailed(card.Id);
                }
                catch (Exception busEx)
                {
                    Log.Warning(busEx, "[EVENTBUS_RAISE_FAIL] Event=CardRenderFailed Card={CardId}", card.Id);
                }
                return false;
            }
        }

        /// <summary>
        /// Builds the effect resolution used when a structure carrier stands in for a resolved
        /// segment. The carrier is sanitized against the transition clean corridor for this
        /// instance window, and its local parameters are built and stamped with carrier flags.
        /// Corridor metrics are added when the sanitizer changed something. The owner effect id
        /// comes from the carrier's layers, or from a neutral motion fallback when no visual layers
        /// remain. A layer-stack payload is encoded only when the payload predicate asks for one.
        /// </summary>
        private static ResolvedVideoStoryEffect BuildStructureCarrierFallbackResolution(
            VideoStoryEffectPlan? plan,
            VideoStoryEffectSegment structureCarrier,
            double instanceStartSeconds,
            double instanceDurationSeconds)
        {
            // When the sanitizer returns null the original carrier is used, but the corridor
            // report it filled is still read below.
            var sanitizedStructure = SceneDirectorTransitionCleanCorridorRuntime.SanitizeForInstance(
                plan,
                structureCarrier,
                instanceStartSeconds,
                instanceDurationSeconds,
                out var corridorReport) ?? structureCarrier;

            // A null result becomes a new case-insensitive dictionary, so the stamping below
            // always has somewhere to write.
            var effectParams = VideoStoryEffectPlanResolver.BuildLocalEffectParams(sanitizedStructure, instanceStartSeconds, instanceDurationSeconds)
                               ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            StampStructureCarrierParams(effectParams, structureCarrier);
            // These keys are written after the stamping call, so they overwrite any same-named
            // keys it set. The fallback flag is reset to 0 further down when visual layers exist.
            effectParams["sceneDirectorStructureFallback"] = 1.0;
            // Corridor metrics go into the parameters only when the sanitizer actually removed or
            // trimmed layers.
            if (corridorReport.Changed)
            {
                effectParams["sceneDirectorTransitionCleanCorridorRuntime"] = 1.0;
                effectParams["sceneDirectorTransitionCleanCorridorRemovedLayers"] = corridorReport.RemovedLayers;
                effectParams["sceneDirectorTransitionCleanCorridorTrimmedLayers"] = corridorReport.TrimmedLayers;
                effectParams["sceneDirectorTransitionCleanCorridorViolations"] = corridorReport.ViolationsAfterTrim;
                Log.Information(
                    "[SD_TRANSITION_CLEAN_CORRIDOR_PAYLOAD_TRIMMED] Carrier={CarrierId} Effect={EffectId} Start={Start:F3} End={End:F3} Zones={Zones} OriginalLayers={OriginalLayers} OutputLayers={OutputLayers} Trimmed={Trimmed} Removed={Removed} ViolationsAfterTrim={Violations} Reason=PreventPostTransitionSourceFlash",
                    structureCarrier.Id ?? "<none>",
                    structureCarrier.EffectId ?? "<none>",
                    instanceStartSeconds,
                    instanceStartSeconds + Math.Max(0.001, instanceDurationSeconds),
                    corridorReport.Zones,
                    corridorReport.OriginalLayers,
                    corridorReport.OutputLayers,
                    corridorReport.TrimmedLayers,
                    corridorReport.RemovedLayers,
                    corridorReport.ViolationsAfterTrim);
            }

            bool structureHasVisualLayers = HasSceneDirectorVisualLayers(sanitizedStructure);
            // With visual layers the owner comes from the layers themselves; without them it falls
            // back to a neutral motion id taken from the plan's default.
            string fallbackEffectId = structureHasVisualLayers
                ? ResolveBeatLabCarrierStackOwnerEffectId(sanitizedStructure, plan?.DefaultMotionEffectId)
                : NormalizeSceneDirectorNeutralFallback(plan?.DefaultMotionEffectId);

            // A carrier with visual layers arms the layer-stack executor and is not marked as a
            // plain structure fallback.
            if (structureHasVisualLayers)
            {
                effectParams["BeatLabFxLayerStackExecutorArmed"] = 1.0;
                effectParams["sceneDirectorStructureCarrierHasVisualLayers"] = 1.0;
                effectParams["sceneDirectorStructureFallback"] = 0.0;
                Log.Information(
                    "[BEAT_LAB_FX_LAYERSTACK_EXECUTOR_ARMED] Carrier={CarrierId} Effect={EffectId} Layers={Layers} Start={Start:F3} Duration={Duration:F3} Reason=StructureCarrierHasSceneDirectorVisualLayers",
                    sanitizedStructure.Id ?? "<none>",
                    fallbackEffectId,
                    sanitizedStructure.EffectLayers?.Count ?? 0,
                    instanceStartSeconds,
                    instanceDurationSeconds);
            }
            else if (corridorReport.OriginalLayers > 0 && corridorReport.OutputLayers == 0 && corridorReport.Zones > 0)
            {
                Log.Information(
                    "[SD_TRANSITION_TARGET_LOCK_HOLD] Carrier={CarrierId} Start={Start:F3} Duration={Duration:F3} Action=NeutralBaseOnly Reason=AllLocalLayersInsideTransitionCleanCorridor",
                    structureCarrier.Id ?? "<none>",
                    instanceStartSeconds,
                    instanceDurationSeconds);
            }

            // When the predicate is false the payload is null and only EffectId and EffectParams
            // describe the effect.
            string? stackPayloadJson = ShouldEncodeSceneDirectorStackPayload(sanitizedStructure)
                ? VideoStoryEffectStackPayloadCodec.EncodeLocalSegment(
                    sanitizedStructure,
                    instanceStartSeconds,
                    instanceDurationSeconds,
                    fallbackEffectId)
                : null;

            // UsedStructureFallback is always true here, even when the
            // sceneDirectorStructureFallback parameter was reset to 0 for a carrier with visual
            // layers.
            return new ResolvedVideoStoryEffect
            {
                EffectId = fallbackEffectId,
                EffectParams = effectParams,
                EffectStackPayloadJson = stackPayloadJson,
                ResolvedSegment = null,
                StructureCarrier = sanitizedStructure,
                UsedStructureFallback = true,
                UsedUnexpectedDefaultFallback = false,
                SelectedOwnerClass = "SceneDirectorStructureFallback"
            };
        }

        /// <summary>
        /// Picks the owner effect id in this order: a neutral stack owner for a multi-family stack;
        /// else the first scene-director layer; else the carrier's own non-pass-through id; else
        /// the neutral fallback. Example: visual layers with ids A, A, B, C give 4 layers and 3
        /// distinct owners, so the stack-owner path runs. Three layers A, B, C skip it and go to
        /// the loop.
        /// </summary>
        private static string? ResolveBeatLabCarrierStackOwnerEffectId(VideoStoryEffectSegment? structureCarrier, string? fallbackEffectId)
        {
            if (structureCarrier?.EffectLayers != null)
            {
                var layers = structureCarrier.OrderedLayers
                    .Where(BeatVariantVisualContract.IsDirectorVisualLayer)
                    .Where(layer => layer != null && !string.IsNullOrWhiteSpace(layer.EffectId) && !VideoStoryEffectCatalog.IsPassThrough(layer.EffectId))
                    .ToList();

                // Distinct owners are counted case-insensitively, so "VS|A" and "vs|a" count as
                // one family.
                int uniqueLayerOwners = layers
                    .Select(layer => layer.EffectId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                if (layers.Count >= 4 && uniqueLayerOwners >= 2)
                {
                    string? restoredStackOwner = BeatVariantVisualContract.ResolveNeutralStackOwner(
                        layers,
                        "VS|SD.Beat.Punch");
                    Log.Information(
                        "[BEAT_VARIANT_STACK_OWNER_SPLIT] Carrier={CarrierId} Layers={Layers} UniqueOwners={UniqueOwners} OldFirst={OldFirst} NewOwner={NewOwner} Reason=DirectorAutoFxMultiFamilyStackMustNotCollapseToFirstLayer",
                        structureCarrier.Id ?? "<none>",
                        layers.Count,
                        uniqueLayerOwners,
                        layers.FirstOrDefault()?.EffectId ?? "<none>",
                        restoredStackOwner);
                    return restoredStackOwner;
                }

                // This loop walks all ordered layers, not only the filtered visual ones above, and
                // returns the first that qualifies.
                foreach (var layer in structureCarrier.OrderedLayers)
                {
                    if (layer == null || string.IsNullOrWhiteSpace(layer.EffectId)) continue;
                    if (VideoStoryEffectCatalog.IsPassThrough(layer.EffectId)) continue;

                    // A layer qualifies by an "VS|SD." id prefix or by either flag parameter being
                    // at least 0.5, since these flags are stored as doubles.
                    bool isSceneDirectorOwner =
                        layer.EffectId.StartsWith("VS|SD.", StringComparison.OrdinalIgnoreCase) ||
                        (layer.EffectParams != null && layer.EffectParams.TryGetValue("sceneDirectorVisualOwner", out var visualOwnerFlag) && visualOwnerFlag >= 0.5) ||
                        (layer.EffectParams != null && layer.EffectParams.TryGetValue("sceneDirectorLayerCarrierBridge", out var bridgeFlag) && bridgeFlag >= 0.5);

                    if (isSceneDirectorOwner)
                    {
                        return layer.EffectId;
                    }
                }
            }

            // The carrier's own id is used only when it is set and is not pass-through.
            if (!string.IsNullOrWhiteSpace(structureCarrier?.EffectId) && !VideoStoryEffectCatalog.IsPassThrough(structureCarrier!.EffectId))
            {
                return structureCarrier.EffectId;
            }

            return NormalizeSceneDirectorNeutralFallback(fallbackEffectId);
        }

        private static bool IsHookExecutionSource(VideoStoryEffectPlan? plan)
        {
            // Matches only a case-insensitive prefix, so "hook_execution_v2" counts and
            // "X_HOOK_EXECUTION" does not.
            return !string.IsNullOrWhiteSpace(plan?.PlanSource) &&
                   plan!.PlanSource!.StartsWith("HOOK_EXECUTION", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSceneDirectorRenderSource(VideoStoryCardData story, VideoStoryEffectPlan? plan)
        {
            // Both conditions must hold: the card's override flag must be set, and
            // "SCENE_DIRECTOR" must appear anywhere in the plan source, in any case.
            return story?.SceneDirectorRenderOverrideEnabled == true &&
                   !string.IsNullOrWhiteSpace(plan?.PlanSource) &&
                   plan!.PlanSource!.IndexOf("SCENE_DIRECTOR", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ResolveFallbackForSegment(VideoStoryEffectPlan? plan, VideoStoryEffectSegment? segment, bool sceneDirectorOverride)
        {
            // Without the scene-director override, every transition segment gets the three-stage
            // gate transition, whatever its phase, RevealToC included. All other segments get the
            // neutral fallback.
            if (!sceneDirectorOverride && segment != null && segment.Role == VideoStoryEffectRole.Transition)
            {
                return segment.Phase switch
                {
                    VideoStoryScenePhase.RevealToC => "VS|Transition.CineThreeStageGate",
                    _ => "VS|Transition.CineThreeStageGate"
                };
            }

            return NormalizeSceneDirectorNeutralFallback(plan?.DefaultMotionEffectId);
        }

        private static string NormalizeSceneDirectorNeutralFallback(string? effectId)
        {
            // Pass-through ids collapse to "VS|PassThrough". Motion ids are kept unless they
            // contain "Payoff". Anything else becomes CineAnchorFlow. Example:
            // "VS|Motion.PayoffSlam" gives CineAnchorFlow.
            if (VideoStoryEffectCatalog.IsPassThrough(effectId)) return "VS|PassThrough";
            if (!string.IsNullOrWhiteSpace(effectId) &&
                effectId!.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase) &&
                effectId.IndexOf("Payoff", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return effectId!;
            }
            return "VS|Motion.CineAnchorFlow";
        }

        private static string NormalizeVideoStoryImageSafeEffectId(string? effectId, string? fallback)
        {
            // A blank fallback becomes CineAnchorFlow, so every branch below returns a non-empty
            // id.
            var safeFallback = string.IsNullOrWhiteSpace(fallback) ? "VS|Motion.CineAnchorFlow" : fallback!;
            if (string.IsNullOrWhiteSpace(effectId)) return safeFallback;
            if (VideoStoryEffectCatalog.IsPassThrough(effectId)) return safeFallback;

            // A transition id, or a gate-transition fallback, is handed to the plan builder's
            // promotion step instead of being returned as is.
            if (VideoStoryEffectCatalog.IsTransition(effectId) ||
                string.Equals(safeFallback, "VS|Transition.CineThreeStageGate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(safeFallback, "VS|Transition.CineThreeStageGate", StringComparison.OrdinalIgnoreCase))
            {
                return VideoStoryEffectPlanBuilder.PromoteStandardTransitionEffect(effectId, safeFallback);
            }

            // ShadowDelay is replaced by the fallback. When the fallback is ShadowDelay too,
            // CineAnchorFlow is used so that ShadowDelay is never returned.
            if (string.Equals(effectId, "VS|ShadowDelay", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(safeFallback, "VS|ShadowDelay", StringComparison.OrdinalIgnoreCase)
                    ? "VS|Motion.CineAnchorFlow"
                    : safeFallback;
            }

            return effectId;
        }
    }
}
