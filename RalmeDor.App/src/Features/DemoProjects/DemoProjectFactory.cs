/*
 * Turns one catalog demo into a new, editable video-story card. It makes a fresh timestamped
 * folder under local app data, copies the demo's bundled images into it, adds a narration WAV
 * (copied, or written as silence), and writes the script lines to a text file. The copied image
 * paths then drive the card's thumbnails, story-line clip targets and preview slides. Bundled
 * assets are found by probing candidate roots around the app and working folders. A creator recipe
 * is applied at the end, and the demo metadata keys are written after it so they have the final
 * say.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Text;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.DemoProjects;

public sealed class DemoProjectFactory
{
    /// <summary>
    /// Set both in the initial metadata and again after the recipe apply, so the marker is present
    /// on the returned card.
    /// </summary>
    private const string DemoCopyMetadataKey = "obvovoDemoCopy";

    private readonly CreatorRecipeRegistry _recipeRegistry = new();
    private readonly CreatorRecipeApplyService _recipeApplyService = new();

    public IReadOnlyList<DemoProjectDefinition> GetAvailableDemos()
        => DemoProjectCatalog.Items;

    public ObdemexCardData CreateEditableCopy(string demoKey)
    {
        // An unknown or missing key does not fail; it falls back to the first catalog item.
        var definition = DemoProjectCatalog.Resolve(demoKey) ?? DemoProjectCatalog.Items[0];
        // The result may be null; the title lookup near the end uses recipe?.Title and falls back
        // to the demo title.
        var recipe = _recipeRegistry.Resolve(definition.RecipeKey);
        // The folder must exist before the copy steps below, which write into its images and audio
        // subfolders.
        var copyFolder = CreateEditableDemoFolder(definition);
        var images = CopyDemoImages(definition, copyFolder);
        var audio = CopySharedDemoAudio(copyFolder);
        var scriptPath = WriteScriptFile(definition, copyFolder);

        // Text joins the script lines with newlines. ImagePath and MediaPath take the first copied
        // image, or null when the demo lists no images.
        var card = new ObdemexCardData
        {
            Kind = ObdemexCardKind.VideoStory,
            Title = $"Demo Copy • {definition.Title}",
            Text = string.Join(Environment.NewLine, definition.Lines),
            SourceFolder = copyFolder,
            SourceScriptPath = scriptPath,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.UtcNow,
            LastEditedAt = DateTime.UtcNow,
            ImagePath = images.FirstOrDefault(),
            MediaPath = images.FirstOrDefault(),
            ImagePaths = images.ToList(),
            ScriptLines = definition.Lines.ToList(),
            Size = new System.Windows.Size(300, 420),
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [DemoCopyMetadataKey] = "true",
                ["obvovoDemoKey"] = definition.Key,
                ["obvovoDemoTitle"] = definition.Title,
                ["obvovoDemoCreatedUtc"] = DateTime.UtcNow.ToString("O"),
                ["obvovoDemoNote"] = "Safe editable copy. Change story, images, voice, captions or recipe look."
            }
        };

        var videoStory = new VideoStoryCardData
        {
            StoryLines = new ObservableCollection<VideoStoryLineData>(),
            MetamorphosisEnabled = true,
            BeatMarkersEnabled = true,
            BeatRequirementMode = VideoStoryBeatRequirementMode.Auto,
            Beat1StartSeconds = 0,
            Beat2StartSeconds = definition.Beat2Seconds,
            Beat3StartSeconds = definition.Beat3Seconds,
            NarrationDurationSeconds = definition.TotalDurationSeconds,
            StoryEndSeconds = definition.TotalDurationSeconds,
            ThumbnailPath = images.FirstOrDefault(),
            FirstFramePreviewPath = images.FirstOrDefault()
        };

        for (var i = 0; i < definition.Lines.Count; i++)
        {
            videoStory.StoryLines.Add(new VideoStoryLineData
            {
                Role = i == 0 ? VideoStoryLineRole.Hook : VideoStoryLineRole.Setup,
                OrderIndex = i,
                TargetClipIndex = Math.Min(i / 2, Math.Max(0, images.Count - 1)),
                Text = definition.Lines[i],
                DurationSeconds = definition.LineDurationsSeconds.ElementAtOrDefault(i) <= 0 ? 2.6 : definition.LineDurationsSeconds[i]
            });
        }

        videoStory.SetOrderedStillImagePaths(images);
        // Creates audio settings only when the story has none, so the assignments below never hit
        // null.
        videoStory.Audio ??= new VideoStoryAudioSettings();
        videoStory.Audio.UseCustomNarrationAudio = true;
        videoStory.Audio.CustomNarrationAudioPath = audio;
        videoStory.Audio.PreviewWithAudio = false;
        videoStory.Audio.EnableAmbient = false;
        videoStory.Audio.NarrationPresetKey = definition.NarrationPresetKey;

        var captions = videoStory.EnsureCaptions();
        captions.BurnInEnabled = true;
        captions.ExportSidecars = true;
        captions.SafeZoneGuardEnabled = true;
        // NormalizeInPlace runs last so it sees every caption value set above, including the style
        // key normalized from the definition.
        captions.TimingOffsetMilliseconds = -120;
        captions.StyleKey = VideoStoryCaptionSettings.NormalizeStyleKey(definition.CaptionStyleKey);
        captions.ApplyStyleToAll = true;
        captions.NormalizeInPlace();

        card.VideoStory = videoStory;
        card.Slides = BuildPreviewSlides(definition, images, audio);

        // A failed apply is only logged; the card is still returned, with the demo's own settings.
        var applyResult = _recipeApplyService.Apply(card, recipe, null);
        if (!applyResult.Success)
        {
            Serilog.Log.Warning("[DEMO_PROJECT_RECIPE_APPLY_SKIPPED] Demo={DemoKey} Recipe={RecipeKey} Message={Message}", definition.Key, definition.RecipeKey, applyResult.Message);
        }

        // Written after Apply, so these keys end with these values whatever Apply put in Metadata.
        card.Metadata["creatorRecipeKey"] = definition.RecipeKey;
        card.Metadata["creatorRecipeTitle"] = recipe?.Title ?? definition.Title;
        card.Metadata["creatorRecipeAppliedByDemo"] = "true";
        card.Metadata[DemoCopyMetadataKey] = "true";
        card.Metadata["obvovoDemoReadyHint"] = "Open the card, check the story and images, then create voice timing or open Scene Director.";
        return card;
    }

    private static List<ObdemexSlide> BuildPreviewSlides(DemoProjectDefinition definition, IReadOnlyList<string> images, string narrationAudio)
    {
        var slides = new List<ObdemexSlide>();
        var lineIndex = 0;
        for (var i = 0; i < images.Count; i++)
        {
            // If the script has no lines, the text is empty. The cap below then becomes -1, so
            // slides after the first carry SourceLineIndex -1.
            var lineText = definition.Lines.ElementAtOrDefault(lineIndex) ?? definition.Lines.LastOrDefault() ?? string.Empty;
            slides.Add(new ObdemexSlide
            {
                ImagePath = images[i],
                Text = lineText,
                SourceLineIndex = lineIndex,
                DurationSeconds = Math.Max(2.8, definition.TotalDurationSeconds / Math.Max(1, images.Count)),
                AudioPath = narrationAudio,
                IsActive = true,
                OrderIndex = i,
                LastEditedAt = DateTime.UtcNow,
                Confidence = 1d
            });
            lineIndex = Math.Min(definition.Lines.Count - 1, lineIndex + 2);
        }
        return slides;
    }

    private static string CreateEditableDemoFolder(DemoProjectDefinition definition)
    {
        // The path is <LocalAppData>/RalmeDor/DemoProjects/<sanitized title>/Copy_<local timestamp
        // to the second>. Two copies made within the same second share a folder, and the
        // overwrite: true copies let the second run write over the first.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeDor",
            "DemoProjects",
            SanitizeFileName(definition.Title),
            $"Copy_{DateTime.Now:yyyyMMdd_HHmmss}");
        // CreateDirectory also creates any missing parents and does nothing if the folder exists.
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "images"));
        Directory.CreateDirectory(Path.Combine(root, "audio"));
        return root;
    }

    /// <summary>
    /// Copies files in the definition's order and returns the destination paths in that same order.
    /// The first missing source throws, after any earlier files have already been copied.
    /// </summary>
    private static IReadOnlyList<string> CopyDemoImages(DemoProjectDefinition definition, string destinationRoot)
    {
        var sourceRoot = ResolveBundledDemoRoot(definition.Key);
        var imagesTarget = Path.Combine(destinationRoot, "images");
        var copied = new List<string>();
        foreach (var file in definition.ImageFileNames)
        {
            var source = Path.Combine(sourceRoot, file);
            if (!File.Exists(source))
                throw new FileNotFoundException("Demo image missing. Reinstall or copy the demo assets again.", source);
            var destination = Path.Combine(imagesTarget, file);
            File.Copy(source, destination, overwrite: true);
            copied.Add(destination);
        }
        return copied;
    }

    private static string CopySharedDemoAudio(string destinationRoot)
    {
        // Returns an empty string when the asset is not found; File.Exists then fails and a silent
        // file is generated instead.
        var source = ResolveBundledSharedAsset("demo_silent_18s.wav");
        var destination = Path.Combine(destinationRoot, "audio", "demo_silent_18s.wav");
        if (File.Exists(source))
        {
            File.Copy(source, destination, overwrite: true);
        }
        else
        {
            WriteSilentWave(destination, TimeSpan.FromSeconds(18));
        }
        return destination;
    }

    private static string WriteScriptFile(DemoProjectDefinition definition, string destinationRoot)
    {
        // Writes one line of the file per script line; an existing script.txt in the folder is
        // replaced.
        var path = Path.Combine(destinationRoot, "script.txt");
        File.WriteAllLines(path, definition.Lines);
        return path;
    }

    private static string ResolveBundledDemoRoot(string demoKey)
    {
        // The candidate sequence is lazy, so FirstOrDefault stops probing at the first existing
        // folder.
        var candidate = BuildAssetRootCandidates(Path.Combine("Assets", "DemoProjects", demoKey)).FirstOrDefault(Directory.Exists);
        if (!string.IsNullOrWhiteSpace(candidate)) return candidate!;
        throw new DirectoryNotFoundException($"Demo assets not found for '{demoKey}'.");
    }

    private static string ResolveBundledSharedAsset(string fileName)
    {
        foreach (var root in BuildAssetRootCandidates(Path.Combine("Assets", "DemoProjects", "shared")))
        {
            var file = Path.Combine(root, fileName);
            if (File.Exists(file)) return file;
        }
        // Unlike the per-demo folder, a missing shared asset is not an error; the caller falls
        // back to generated audio.
        return string.Empty;
    }

    /// <summary>
    /// Probes the app base folder, then the working folder, then up to 7 parent levels. At each
    /// level it tries both the folder itself and a RalmeDor.App subfolder, so assets are found
    /// from an install as well as from a build output folder inside the source tree.
    /// </summary>
    private static IEnumerable<string> BuildAssetRootCandidates(string relativePath)
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        yield return Path.Combine(baseDir, relativePath);
        yield return Path.Combine(Environment.CurrentDirectory, relativePath);
        var probe = new DirectoryInfo(baseDir);
        // The first pass uses baseDir itself, so its direct path is yielded twice; seven passes
        // cover baseDir plus up to six ancestors, and the loop stops early at a drive root.
        for (var i = 0; i < 7 && probe is not null; i++)
        {
            yield return Path.Combine(probe.FullName, relativePath);
            yield return Path.Combine(probe.FullName, "RalmeDor.App", relativePath);
            probe = probe.Parent;
        }
    }

    /// <summary>
    /// Writes a mono, 16-bit, 16 kHz PCM WAV with a 44-byte header and all-zero samples. Anything
    /// under one second still gets 16000 samples. For 18 s: 288000 samples, a data size of 576000
    /// bytes, and a RIFF size of 576036. BinaryWriter writes little-endian, as WAV requires.
    /// </summary>
    private static void WriteSilentWave(string path, TimeSpan duration)
    {
        // GetDirectoryName can return null for a root or bare path; "." keeps CreateDirectory from
        // receiving null.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        const short channels = 1;
        const short bitsPerSample = 16;
        const int sampleRate = 16000;
        var sampleCount = Math.Max(sampleRate, (int)(duration.TotalSeconds * sampleRate));
        var dataSize = sampleCount * channels * bitsPerSample / 8;
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: the 36 remaining header bytes plus the
        // sample data.
        writer.Write(36 + dataSize);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        // The fmt chunk is 16 bytes long, and format tag 1 is uncompressed PCM.
        writer.Write((short)1);
        writer.Write(channels);
        writer.Write(sampleRate);
        // Byte rate, then block align: 32000 bytes per second and 2 bytes per sample frame for
        // these constants.
        writer.Write(sampleRate * channels * bitsPerSample / 8);
        writer.Write((short)(channels * bitsPerSample / 8));
        writer.Write(bitsPerSample);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);
        for (var i = 0; i < sampleCount; i++)
        {
            writer.Write((short)0);
        }
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims the result. On Windows "A/B: C"
    /// becomes "A_B_ C". A blank or all-space title yields "Demo".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "Demo" : safe;
    }
}
