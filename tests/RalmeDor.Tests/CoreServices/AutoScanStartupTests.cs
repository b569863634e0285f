using RalmeDor.App.Features.AutoScan;
using RalmeDor.Core.AutoScan;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.CoreServices;

/// <summary>
/// The licence files live under a temporary data folder per test, so each test starts as a new
/// install (a fresh local trial) or from a trial it seeds.
/// </summary>
[Collection("LocalAppData")]
public class AutoScanStartupTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, used both as the data home for licence files and as the scan
    /// root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "autoscan-start-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The prior value is kept so Dispose can restore it. The environment variable is process-wide,
    /// which is why these tests share the LocalAppData collection.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _scanRoot;
    private readonly string _storyFolder;

    public AutoScanStartupTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);

        _scanRoot = Path.Combine(_root, "shorts");
        // Folder 1 is a VideoStory short with a clip; folder 2 is a facts short with a script and
        // an image. Both scan as valid.
        _storyFolder = Folder("1", ("short.json", "{\"CardKind\":\"VideoStory\",\"VideoStory\":{\"Clips\":[{\"VideoPath\":\"a.mp4\"}]}}"), ("a.mp4", "x"));
        Folder("2", ("script.txt", "HOOK: Did you know?\nThe moon drifts away."), ("a.png", "x"));
    }

    public void Dispose()
    {
        // Card storage outlives the test, so cards registered from this root are removed to keep
        // them from leaking into other tests.
        foreach (var card in GlobalCardStorage.GetAll().Where(c => (c.SourceFolder ?? "").StartsWith(_root)).ToList())
            GlobalCardStorage.Unregister(card.Id);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // Cleanup failures are swallowed so a file still held open cannot fail the test.
        try { Directory.Delete(_root, true); } catch { }
    }

    private string Folder(string name, params (string File, string Content)[] files)
    {
        var dir = Path.Combine(_scanRoot, name);
        Directory.CreateDirectory(dir);
        foreach (var (file, content) in files)
            File.WriteAllText(Path.Combine(dir, file), content);
        return dir;
    }

    private static LicenseService StartLicence()
    {
        // The constructor is non-public. Each test creates a new instance so its licence state is
        // read from this test's data folder.
        var service = (LicenseService)Activator.CreateInstance(typeof(LicenseService), nonPublic: true)!;
        service.Initialize();
        return service;
    }

    private List<ObdemexCardData> Registered()
        => GlobalCardStorage.GetAll().Where(c => (c.SourceFolder ?? "").StartsWith(_scanRoot)).ToList();

    [Fact]
    public async Task Start_registers_the_open_kinds_of_an_enabled_root_once_per_folder()
    {
        var licence = StartLicence();

        // With auto scan disabled, StartAsync registers nothing even though the root holds valid
        // shorts.
        using (var disabled = new AutoScanStartup(licence))
            await disabled.StartAsync(new SettingsService { AutoScanEnabled = false, AutoScanRootFolder = _scanRoot });
        Assert.Empty(Registered());

        using var startup = new AutoScanStartup(licence);
        await startup.StartAsync(new SettingsService { AutoScanEnabled = true, AutoScanRootFolder = _scanRoot, AutoScanPreferJson = true });

        // The facts short becomes a Standard card, a kind this build does not create.
        var card = Assert.Single(Registered());
        Assert.Equal(_storyFolder, card.SourceFolder);
        Assert.Equal(ObdemexCardKind.VideoStory, card.Kind);
        Assert.NotNull(card.VideoStory);

        // Registering the same batch again, through the same startup or a new one, adds nothing;
        // each folder yields at most one card.
        var batch = new AutoScanEngine().Scan(_scanRoot);
        Assert.Equal(2, batch.ValidCount);
        Assert.Empty(startup.Register(batch));
        Assert.Empty(new AutoScanStartup(licence).Register(batch));
        Assert.Single(Registered());
    }

    [Fact]
    public void A_licence_that_refuses_new_cards_registers_none()
    {
        // The trial ended a minute ago and its grace runs five minutes past that, so the status is
        // Grace. In Grace, no new cards are registered.
        var ended = DateTime.UtcNow.AddMinutes(-1);
        Assert.True(new LicenseStore().TrySaveLocalTrial(new LicenseLocalTrialState
        {
            StartedAtUtc = ended.AddHours(-24),
            EndsAtUtc = ended,
            GraceEndsAtUtc = ended.AddMinutes(5)
        }));
        var licence = StartLicence();
        Assert.Equal(LicenseStatus.Grace, licence.CurrentStatus);

        Assert.Empty(new AutoScanStartup(licence).Register(new AutoScanEngine().Scan(_scanRoot)));
        Assert.Empty(Registered());
    }
}
