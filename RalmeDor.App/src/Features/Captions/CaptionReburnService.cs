/*
 * Burns an existing SRT into an already rendered video. It builds a portrait render job whose
 * output path is the video itself, carrying the normalized caption settings, and hands it with the
 * SRT to BurnedInSubtitleAssembler. The result is the assembler's bool.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Features.Captions;

public sealed class CaptionReburnService
{
    public async Task<bool> ReburnAsync(string videoPath, string srtPath, VideoStoryCaptionSettings captions, CancellationToken ct = default)
    {
        // Both files must exist up front. Otherwise a FileNotFoundException is thrown that names
        // the missing path.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            throw new FileNotFoundException("Rendered video file not found.", videoPath);
        }

        if (string.IsNullOrWhiteSpace(srtPath) || !File.Exists(srtPath))
        {
            throw new FileNotFoundException("Caption file not found.", srtPath);
        }

        // Null settings are replaced by defaults. NormalizeInPlace mutates the caller's settings
        // object when one was passed in.
        captions ??= VideoStoryCaptionSettings.CreateDefaults();
        captions.NormalizeInPlace();

        // The frame is fixed at 1080×1920 regardless of the video. KeepCaptionBurnBackup is set
        // because the output overwrites the source path.
        var job = new RenderJob
        {
            JobId = Guid.NewGuid(),
            Name = Path.GetFileNameWithoutExtension(videoPath),
            CreatedUtc = DateTime.UtcNow,
            OutputSettings = new RenderOutputSettings
            {
                Width = 1080,
                Height = 1920,
                OutputPath = videoPath,
                CaptionStyleKey = captions.StyleKey,
                CaptionTimingOffsetMilliseconds = captions.TimingOffsetMilliseconds,
                CaptionMaxLines = captions.MaxLines,
                CaptionWrapCharacters = captions.WrapCharacters,
                CaptionMaxChunkCharacters = captions.MaxChunkCharacters,
                CaptionSafeZoneGuardEnabled = captions.SafeZoneGuardEnabled,
                KeepCaptionBurnBackup = true
            }
        };

        var assembler = new BurnedInSubtitleAssembler();
        return await assembler.BurnAsync(job, srtPath, ct).ConfigureAwait(false);
    }
}
