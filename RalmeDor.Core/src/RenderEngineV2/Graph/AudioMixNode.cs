using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Graph;

/// <summary>
/// Mixes the job's soundtrack with FFmpeg: each slide's voice track (or its video's own audio when
/// kept) at the slide's start, Scene Director clips at their times and gains, the ambient bed
/// when enabled, and the music bed ducked by DuckingAmountDb while any voice plays. The mix
/// replaces job.AudioPath. A job with only a music bed (or nothing) is left as it is.
/// </summary>
public sealed class AudioMixNode : IRenderNode
{
    public string Id => "audio-mix";
    public string Name => "Audio mix";

    public async Task ExecuteAsync(RenderNodeContext context, CancellationToken cancellationToken)
    {
        var job = context?.Job ?? throw new ArgumentNullException(nameof(context));
        // Length null means play to the end of the source. Voice marks the windows that duck the
        // music bed.
        var inputs = new List<(string Path, double StartSeconds, double SourceIn, double? Length, double GainDb, bool Voice)>();

        // The cursor advances for every valid slide, even one without audio, so later slides keep
        // their place. For slides of 3 s and 5 s, the second starts at 3 s.
        double cursor = 0;
        foreach (var slide in job.EnumerateValidSlides())
        {
            // TTS audio wins over the slide video's own audio.
            if (!string.IsNullOrWhiteSpace(slide.TtsAudioPath) && File.Exists(slide.TtsAudioPath))
                inputs.Add((slide.TtsAudioPath, cursor, 0, slide.DurationSeconds, 0, true));
            else if (slide.CanUseOriginalAudioSafely() && slide.PrimarySource is VideoMediaSource video && File.Exists(video.VideoPath))
                inputs.Add((video.VideoPath, cursor, video.StartOffsetSeconds, slide.DurationSeconds, 0, true));
            cursor += slide.DurationSeconds;
        }

        foreach (var clip in job.SceneDirectorAudioClips ?? Array.Empty<SceneDirectorAudioClip>())
        {
            if (clip == null || clip.Mute || string.IsNullOrWhiteSpace(clip.SourcePath) || !File.Exists(clip.SourcePath)) continue;
            // An end before the start clamps to 0 and is skipped. A negative source offset clamps
            // to 0.
            double length = Math.Max(0, clip.EndTimeSeconds - clip.StartTimeSeconds);
            if (length <= 0) continue;
            inputs.Add((clip.SourcePath, clip.StartTimeSeconds, Math.Max(0, clip.SourceInSeconds), length, clip.GainDb, false));
        }

        if (job.EnableAmbient && !string.IsNullOrWhiteSpace(job.AmbientAudioPath) && File.Exists(job.AmbientAudioPath))
            inputs.Add((job.AmbientAudioPath, 0, 0, null, -12, false));

        // With no inputs besides music, no mix is made and job.AudioPath stays as it was.
        if (inputs.Count == 0)
        {
            context.Report(0.05, "Audio · music bed only");
            return;
        }

        string? ffmpeg = FfmpegHelper.GetResolvedFfmpegPath();
        if (string.IsNullOrWhiteSpace(ffmpeg))
            throw new InvalidOperationException("[AUDIO_MIX] FFmpeg is unavailable.");

        bool hasMusic = !string.IsNullOrWhiteSpace(job.AudioPath) && File.Exists(job.AudioPath);
        // Ambient has no length and adds nothing here, so it is cut to the timeline. For slides
        // ending at 10 s and a clip from 8 to 14 s, the total is 14 s.
        double total = Math.Max(cursor, inputs.Max(x => x.StartSeconds + (x.Length ?? 0)));
        string folder = RenderDiagnosticsPathResolver.ResolveTransientRenderFolder("AudioMix");
        string mixPath = Path.Combine(folder, $"mix_{job.JobId:N}.wav");

        var args = new StringBuilder("-y");
        var filter = new StringBuilder();
        var labels = new List<string>();
        int index = 0;
        // Music must be FFmpeg input 0 because the bed filter reads [0:a]. The other inputs are
        // then numbered from 1.
        if (hasMusic)
        {
            args.Append(" -i \"").Append(job.AudioPath).Append('"');
            index++;
        }

        foreach (var input in inputs)
        {
            args.Append(" -i \"").Append(input.Path).Append('"');
            string trim = input.Length.HasValue
                ? $"atrim=start={F(input.SourceIn)}:duration={F(input.Length.Value)},"
                : $"atrim=start={F(input.SourceIn)},";
            // The delay is in milliseconds and is given for two channels. A start of 2.5 s gives
            // adelay=2500|2500.
            long delayMs = (long)Math.Round(input.StartSeconds * 1000);
            // asetpts resets the timestamps after atrim, so adelay counts from zero.
            filter.Append($"[{index}:a]{trim}asetpts=PTS-STARTPTS,volume={F(input.GainDb)}dB,adelay={delayMs}|{delayMs}[a{index}];");
            labels.Add($"[a{index}]");
            index++;
        }

        var voices = inputs.Select((x, i) => (x, i)).Where(t => t.x.Voice).ToList();
        if (hasMusic)
        {
            // Ducking: the bed drops by DuckingAmountDb inside every voice window.
            string duck = voices.Count == 0
                ? "volume=0dB"
                : "volume='if(" + string.Join("+", voices.Select(v => $"between(t,{F(v.x.StartSeconds)},{F(v.x.StartSeconds + (v.x.Length ?? 0))})")) + $",{F(Math.Pow(10, job.DuckingAmountDb / 20.0))},1)':eval=frame";
            filter.Append($"[0:a]atrim=duration={F(total)},asetpts=PTS-STARTPTS,{duck}[bed];");
            labels.Insert(0, "[bed]");
        }

        // normalize=0 keeps each input at its own gain instead of having amix scale by the input
        // count. The final atrim cuts the mix to the total length.
        filter.Append(string.Concat(labels)).Append($"amix=inputs={labels.Count}:duration=longest:normalize=0,atrim=duration={F(total)}[mix]");
        // The output is a stereo 48 kHz WAV.
        args.Append(" -filter_complex \"").Append(filter).Append("\" -map \"[mix]\" -ac 2 -ar 48000 \"").Append(mixPath).Append('"');

        context.Report(0.02, "Audio · mixing");
        await RunFfmpegAsync(ffmpeg, args.ToString(), cancellationToken).ConfigureAwait(false);
        if (!File.Exists(mixPath))
            throw new InvalidOperationException("[AUDIO_MIX] FFmpeg produced no mix file.");

        Log.Information("[AUDIO_MIX_DONE] Job={JobId} Inputs={Inputs} Music={Music} Output={Output}", job.JobId, inputs.Count, hasMusic, mixPath);
        // From here on the mix replaces the music path, so the final assembler muxes the mix.
        job.AudioPath = mixPath;
        context.Report(0.05, "Audio · mixed");
    }

    /// <summary>
    /// Invariant culture keeps a decimal comma out of the filter syntax. At most 3 decimals:
    /// 1.23456 gives "1.235" and 2.0 gives "2".
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    internal static async Task RunFfmpegAsync(string ffmpeg, string args, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = ffmpeg,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }
        };
        process.Start();
        // Both pipes are drained so FFmpeg cannot stall on a full buffer. stderr is kept for the
        // failure message.
        var stderr = process.StandardError.ReadToEndAsync();
        _ = process.StandardOutput.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelling kills the whole process tree. Kill errors are swallowed so the
            // cancellation still propagates.
            try { if (!process.HasExited) process.Kill(true); } catch { }
            throw;
        }

        if (process.ExitCode != 0)
            throw new InvalidOperationException($"[FFMPEG_FAIL] Exit={process.ExitCode} {await stderr.ConfigureAwait(false)}");
    }
}
