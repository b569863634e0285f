using RalmeDor.App.Features.DemoProjects;
using RalmeDor.Core.Obdemex.Models;
using Xunit;

namespace RalmeDor.Tests.Story;

/// <summary>
/// A demo copy reads the bundled demo folder (made here next to the test binaries, where the
/// factory looks first) and writes an editable copy under the local app data folder.
/// </summary>
public class DemoProjectCopyTests
{
    private static void BundleDemo(string key, params string[] images)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "DemoProjects", key);
        Directory.CreateDirectory(folder);
        foreach (var image in images)
        {
            File.WriteAllBytes(Path.Combine(folder, image), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        }
    }

    [Fact]
    public void Demo_copy_is_an_editable_story_card_with_its_own_files()
    {
        BundleDemo("top5_countdown", "demo_01.png", "demo_02.png", "demo_03.png");

        var card = new DemoProjectFactory().CreateEditableCopy("top5_countdown");

        Assert.Equal(ObdemexCardKind.VideoStory, card.Kind);
        Assert.StartsWith("Demo Copy", card.Title);
        Assert.Equal(3, card.ImagePaths.Count);
        Assert.All(card.ImagePaths, path =>
        {
            Assert.True(File.Exists(path));
            Assert.StartsWith(card.SourceFolder, path);
        });
        Assert.Equal(card.ImagePaths, card.VideoStory.GetOrderedStillImagePaths());
        // No bundled track exists, so 18 s of silent 16 kHz mono PCM are written: 44 + 576000 bytes.
        var wav = Path.Combine(card.SourceFolder, "audio", "demo_silent_18s.wav");
        Assert.Equal(576044, new FileInfo(wav).Length);
        Assert.Equal(File.ReadAllLines(card.SourceScriptPath), card.ScriptLines);
        Assert.Equal("top5_countdown", card.Metadata["creatorRecipeKey"]);
    }

    [Fact]
    public void Unknown_demo_key_falls_back_to_the_first_demo_and_a_missing_image_stops_the_copy()
    {
        BundleDemo("dark_mystery_fact", "demo_01.png", "demo_02.png", "demo_03.png");
        BundleDemo("history_reveal", "demo_01.png", "demo_02.png");
        var factory = new DemoProjectFactory();

        var fallback = factory.CreateEditableCopy("no_such_demo");
        var missing = Assert.Throws<FileNotFoundException>(() => factory.CreateEditableCopy("history_reveal"));

        Assert.Equal("dark_mystery_fact", fallback.Metadata["obvovoDemoKey"]);
        Assert.EndsWith("demo_03.png", missing.FileName);
    }
}
