using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Tests.Story;

/// <summary>
/// Builds story cards in a temporary folder: real (empty) image files, narration lines with
/// measured durations and, on request, a locked hook plan.
/// </summary>
internal sealed class StoryCardFixture : IDisposable
{
    /// <summary>
    /// Each fixture gets its own temp folder, so tests running in parallel never share media files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("ralmedor-story-").FullName;

    public string Image(string name)
    {
        var path = Path.Combine(Folder, name);
        // The file only has to exist on disk. The same helper is used for .mp4, .srt and .jpg
        // paths.
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        return path;
    }

    public VideoStoryCardData Story(int images, bool lockedHook = false, params (string Text, double Seconds)[] lines)
    {
        var story = new VideoStoryCardData();
        // Images are named img0.png, img1.png and so on in order, so index i of
        // GetOrderedStillImagePaths is image i.
        story.SetOrderedStillImagePaths(Enumerable.Range(0, images).Select(i => Image($"img{i}.png")));
        for (var i = 0; i < lines.Length; i++)
        {
            story.StoryLines.Add(new VideoStoryLineData
            {
                Text = lines[i].Text,
                OrderIndex = i,
                DurationSeconds = lines[i].Seconds,
                Role = VideoStoryLineRole.Line
            });
        }

        if (lockedHook)
        {
            // The locked plan has no HookExecutionPlan. HookAuthorityTests shows such a plan being
            // cleared on the first check.
            story.HookEngine.AppliedPlan = new HookPlan { HookAuthorityLocked = true };
        }

        return story;
    }

    public ObdemexCardData Card(int images, bool lockedHook = false, params (string Text, double Seconds)[] lines)
    {
        return new ObdemexCardData { Kind = ObdemexCardKind.VideoStory, VideoStory = Story(images, lockedHook, lines) };
    }

    public void Dispose()
    {
        // An IOException during cleanup is swallowed so it cannot fail the test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
