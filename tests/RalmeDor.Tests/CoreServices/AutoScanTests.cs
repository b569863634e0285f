using RalmeDor.Core.AutoScan;
using RalmeDor.Core.Obdemex.Models;
using Xunit;

namespace RalmeDor.Tests.CoreServices;

public class AutoScanTests
{
    private static string NewRoot()
    {
        // A unique root per test keeps scans from seeing each other's folders.
        var root = Path.Combine(TestAppData.Root, "autoscan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    private static string Folder(string root, string name, params (string File, string Content)[] files)
    {
        var dir = Path.Combine(root, name);
        Directory.CreateDirectory(dir);
        foreach (var (file, content) in files)
            File.WriteAllText(Path.Combine(dir, file), content);
        return dir;
    }

    [Fact]
    public async Task FolderOfShortsBecomesCards()
    {
        var root = NewRoot();
        // Folder "2" comes back before "10", so folders are ordered numerically. Ordinal order
        // would put "10" first.
        Folder(root, "10",
            ("short.json", "{\"Title\":\"Clip story\",\"CardKind\":\"VideoStory\",\"VideoStory\":{\"Clips\":[{\"VideoPath\":\"a.mp4\"}]}}"),
            ("a.mp4", "x"));
        Folder(root, "2",
            ("script.txt", "HOOK: Did you know?\nThe moon drifts away.\nIt has moonquakes.\nTitel:\nMoon facts\nTags:\nspace, moon"),
            ("b.jpg", "x"), ("a.png", "x"), ("voice.mp3", "x"));

        var batch = await new AutoScanEngine().ScanAsync(root);

        Assert.Equal(2, batch.Shorts.Count);
        var facts = batch.Shorts[0];
        Assert.True(facts.IsValid);
        Assert.Equal("Did you know?", facts.HookText);
        Assert.Equal(new[] { "The moon drifts away.", "It has moonquakes." }, facts.Facts);
        Assert.Equal("Moon facts", facts.Title);
        Assert.Equal(new[] { "space", "moon" }, facts.Tags);
        // Images are sorted by file name, regardless of the order they were written.
        Assert.Equal(new[] { "a.png", "b.jpg" }, facts.ImagePaths.Select(Path.GetFileName));
        Assert.Equal("voice.mp3", Path.GetFileName(facts.AudioPath));

        var story = batch.Shorts[1];
        Assert.True(story.IsValid);
        Assert.Equal("a.mp4", Path.GetFileName(story.VideoPath));
        Assert.Single(story.VideoStory.Clips);

        var cards = AutoScanCardFactory.CreateCards(batch);

        Assert.Equal(2, cards.Count);
        Assert.Equal("Did you know?", cards[0].HookText);
        // Tags are joined with a bare comma, without spaces.
        Assert.Equal("space,moon", cards[0].Tags);
        Assert.Equal(new[] { "The moon drifts away.", "It has moonquakes." }, cards[0].Slides.Select(x => x.Text));
        Assert.Equal(ObdemexCardKind.VideoStory, cards[1].Kind);
        // A VideoStory card keeps its clips in VideoStory and gets no slides.
        Assert.Empty(cards[1].Slides);
    }

    [Fact]
    public void ShortsWithoutMinimumContentAreKeptButInvalid()
    {
        var root = NewRoot();
        // The facts short lacks an image, the story short has no clip, and the media-only folder
        // has no script. All three are kept with issues, but no cards are made from them.
        Folder(root, "facts-no-image", ("script.txt", "Only a fact."));
        Folder(root, "story-no-clip", ("short.json", "{\"CardKind\":\"VideoStory\"}"));
        Folder(root, "media-only", ("a.png", "x"));

        var batch = new AutoScanEngine().Scan(root);

        Assert.Equal(3, batch.Shorts.Count);
        Assert.All(batch.Shorts, s => Assert.False(s.IsValid));
        Assert.All(batch.Shorts, s => Assert.NotEmpty(s.Issues));
        Assert.Equal(0, batch.ValidCount);
        Assert.Empty(AutoScanCardFactory.CreateCards(batch));
    }

    [Fact]
    public void JsonIsPreferredUnlessTurnedOff()
    {
        var root = NewRoot();
        // With both files present, short.json wins by default; setting PreferJson to false reads
        // script.txt instead.
        Folder(root, "both",
            ("short.json", "{\"Title\":\"From json\",\"Facts\":[\"J\"]}"),
            ("script.txt", "From txt"),
            ("a.png", "x"));

        var fromJson = new AutoScanEngine().Scan(root).Shorts.Single();
        var fromTxt = new AutoScanEngine { PreferJson = false }.Scan(root).Shorts.Single();

        Assert.Equal("From json", fromJson.Title);
        Assert.Equal(new[] { "From txt" }, fromTxt.Facts);
    }
}
