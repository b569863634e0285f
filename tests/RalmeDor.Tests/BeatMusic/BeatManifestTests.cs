using System.Text.Json;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Xunit;

namespace RalmeDor.Tests.BeatMusic;

public class BeatManifestTests : IDisposable
{
    private readonly Guid _cardId = Guid.NewGuid();

    public void Dispose()
    {
        // The preview cache is a per-card folder under the app's base folder, named by the card id
        // without dashes. A fresh id per test keeps runs apart.
        var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "BeatMusicPreview", _cardId.ToString("N"));
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void Fix_deck_manifest_records_rerolls_and_favorites_and_is_stored_on_the_card()
    {
        var data = BeatMusicCardData.CreateDefault();
        data.SelectedVariant = "Variant B";
        data.VariationGeneration = 3;
        data.VariationIntent = "NewEffects";
        data.FavoriteVariants.Add(new BeatMusicFavoriteVariant("fav1", "Variant A", "a.mp4", DateTime.UtcNow, 2, 1, 2, 3, "NewScene", "A · 12:00"));

        // Writing also stores the manifest path on the card, so the returned path and the card
        // field must match.
        var path = (string)BeatApp.Call("BeatMusicFixDeckManifestWriter", "Write", _cardId, data, null, "test")!;

        Assert.Equal(path, data.BeatFixDeckManifestPath);
        using var json = JsonDocument.Parse(File.ReadAllText(path));
        var root = json.RootElement;
        Assert.Equal("Variant B", root.GetProperty("SelectedVariant").GetString());
        Assert.Equal(3, root.GetProperty("Rerolls").GetProperty("VariationGeneration").GetInt32());
        Assert.Equal(1, root.GetProperty("Rerolls").GetProperty("FavoriteCount").GetInt32());
        Assert.Equal("fav1", root.GetProperty("Favorites")[0].GetProperty("FavoriteId").GetString());
    }

    [Fact]
    public void Preview_cache_manifest_round_trips_the_four_tiles_and_a_missing_one_does_not_load()
    {
        // Before anything is written, the load reports false.
        Assert.False((bool)BeatApp.Call("BeatMusicVariantPreviewCacheManager", "TryLoadManifest", _cardId, null)!);

        // The third argument is the name's last letter, "A" to "D".
        var tiles = new[] { "Variant A", "Variant B", "Variant C", "Variant D" }
            .Select(n => new BeatMusicVariantPreviewTileViewModel(n, BeatMusicCardData.CreateDefaultVariants().First(v => v.Name == n).Recipe, n[^1..]))
            .ToList();
        BeatApp.Call("BeatMusicVariantPreviewCacheManager", "WriteManifest", _cardId, "fp123", "Variant C", tiles);

        // TryLoadManifest hands the manifest back through its second argument. It is invoked by
        // reflection here so that argument can be read after the call.
        var args = new object?[] { _cardId, null };
        var type = typeof(BeatMusicBeatAnalyzer).Assembly.GetType("RalmeDor.App.Features.BeatMusic.BeatMusicVariantPreviewCacheManager")!;
        Assert.True((bool)type.GetMethod("TryLoadManifest")!.Invoke(null, args)!);
        var manifest = (BeatMusicVariantPreviewManifest)args[1]!;
        Assert.Equal("fp123", manifest.Fingerprint);
        Assert.Equal("Variant C", manifest.SelectedVariant);
        // The recipes are those of default variants A to D, in tile order.
        Assert.Equal(new[] { "Hype", "Glow", "Bounce", "Night" }, manifest.Entries.Select(e => e.Recipe));
    }
}
