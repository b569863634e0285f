using Xunit;
using RalmeDor.Core.Services;

namespace RalmeDor.Tests.CoreServices;

[Collection("SettingsService.Current")]
public class SettingsServiceTests
{
    /// <summary>
    /// Settings live under the test data root, in a RalmeDor folder.
    /// </summary>
    private static string SettingsFile => Path.Combine(TestAppData.Root, "RalmeDor", "settings.json");

    [Fact]
    public async Task SavedSettingsLoadBack()
    {
        var settings = new SettingsService
        {
            ElevenLabsApiKey = "key-123",
            Fps = 60,
            MediaFolder = Path.Combine(TestAppData.Root, "media-a"),
            MediaBrowserExtraFolders = { "/tmp/extra" }
        };
        await settings.SaveAsync();

        await SettingsService.LoadAsync();

        var loaded = SettingsService.Current;
        // LoadAsync replaces Current with a new instance instead of reusing the saved one.
        Assert.NotSame(settings, loaded);
        Assert.Equal("key-123", loaded.ElevenLabsApiKey);
        Assert.Equal(60, loaded.Fps);
        Assert.Equal(new[] { "/tmp/extra" }, loaded.MediaBrowserExtraFolders);
        // The media folder did not exist before and exists after saving and loading.
        Assert.True(Directory.Exists(loaded.MediaFolder));
    }

    [Fact]
    public async Task LoadMakesRelativeToolPathsAbsoluteAndIgnoresCorruptFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        await File.WriteAllTextAsync(SettingsFile, "{\"FfmpegPath\":\"tools/ffmpeg\",\"Fps\":24}");
        await SettingsService.LoadAsync();
        // A relative tool path is resolved against the current directory.
        Assert.Equal(Path.GetFullPath("tools/ffmpeg"), SettingsService.Current.FfmpegPath);
        Assert.Equal(24, SettingsService.Current.Fps);

        // A corrupt file is not an error. Load falls back to defaults: Fps 30 and an empty
        // FfmpegPath.
        await File.WriteAllTextAsync(SettingsFile, "{ not json");
        await SettingsService.LoadAsync();
        Assert.Equal(30, SettingsService.Current.Fps);
        Assert.Equal(string.Empty, SettingsService.Current.FfmpegPath);
    }
}
