using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using RalmeDor.App.Publishing.Storage;
using Xunit;

namespace RalmeDor.Tests.Publishing;

/// <summary>
/// Each test points LocalApplicationData (XDG_DATA_HOME on Linux) at a temporary folder, where
/// the channel profiles, the token store and the imported Google client file live.
/// </summary>
[Collection("LocalAppData")]
public class YouTubeConnectionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ytconn-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _previousPath = Environment.GetEnvironmentVariable("PATH");

    public YouTubeConnectionTests()
    {
        Directory.CreateDirectory(_root);
        // This runs per test. Together with the shared collection, tests that move the data folder
        // never run at once.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
    }

    public void Dispose()
    {
        // The locator fixes its folder on first use, which may be an earlier test's folder.
        var locatorRoot = Path.GetFullPath(Path.Combine(new YouTubeOAuthConfigLocator().PreferredConfigPath, "..", "..", ".."));
        if (Path.GetFileName(locatorRoot).StartsWith("ytconn-", StringComparison.Ordinal))
            try { Directory.Delete(locatorRoot, true); } catch { }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousData);
        Environment.SetEnvironmentVariable("PATH", _previousPath);
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// The sign-in opens the system browser (xdg-open on Linux). A stand-in browser on PATH only
    /// writes down the address it was given, so the sign-in waits until the test cancels it.
    /// </summary>
    [Fact]
    public async Task Connect_opens_the_Google_consent_page_and_saves_nothing_when_cancelled()
    {
        var clientFile = Path.Combine(_root, "client.json");
        // A minimal installed-app client file with just an id and a secret.
        File.WriteAllText(clientFile, "{\"installed\":{\"client_id\":\"test-client.apps.example\",\"client_secret\":\"s3cret\"}}");
        var urlFile = Path.Combine(_root, "browser-url.txt");
        var bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        var browser = Path.Combine(bin, "xdg-open");
        // The script writes its first argument to urlFile and exits. Nothing ever calls the
        // redirect, so ConnectAsync keeps waiting.
        File.WriteAllText(browser, "#!/bin/sh\nprintf '%s' \"$1\" > '" + urlFile + "'\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + _previousPath);

        var service = new YouTubeConnectionService();
        await service.ImportGoogleClientConfigAsync(clientFile, CancellationToken.None);
        Assert.True(service.HasGoogleClientConfig());

        using var cts = new CancellationTokenSource();
        var connect = service.ConnectAsync(cts.Token);
        // Polls up to 100 × 100 ms = 10 s for the browser to be called.
        for (var i = 0; i < 100 && !File.Exists(urlFile); i++)
            await Task.Delay(100);
        cts.Cancel();
        // WaitAsync bounds the wait. A connect that ignores cancellation surfaces as a
        // TimeoutException, which fails this assertion instead of hanging.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connect.WaitAsync(TimeSpan.FromSeconds(10)));

        // The address arrives URL-encoded, so it is unescaped before the plain-text checks below.
        var url = Uri.UnescapeDataString(File.ReadAllText(urlFile));
        Assert.StartsWith("https://accounts.google.com/o/oauth2/", url);
        Assert.Contains("client_id=test-client.apps.example", url);
        Assert.Contains("response_type=code", url);
        // A loopback redirect whose port is chosen at run time, so only the prefix is checked.
        Assert.Contains("redirect_uri=http://127.0.0.1:", url);
        Assert.Contains("https://www.googleapis.com/auth/youtube.upload", url);
        Assert.Contains("https://www.googleapis.com/auth/youtube.force-ssl", url);
        // A cancelled sign-in must leave no stored channel.
        Assert.Empty(await service.GetStoredChannelsAsync());
    }

    [Fact]
    public async Task Health_check_marks_a_profile_past_its_30_days_expired_without_going_online()
    {
        await new ConnectedChannelStore().SaveAsync(new ConnectedChannel
        {
            ProfileId = "p1",
            ChannelId = "UC1",
            ChannelTitle = "Cat Facts",
            IsActive = true,
            ConnectedAtUtc = DateTime.UtcNow.AddDays(-31),
            LocalSessionExpiresUtc = DateTime.UtcNow.AddDays(-1),
            ConnectionHealthState = ConnectionHealthState.Connected,
        });

        var checkedChannel = await new YouTubeConnectionService().CheckConnectionHealthAsync(CancellationToken.None);

        Assert.Equal(ConnectionHealthState.Expired, checkedChannel!.ConnectionHealthState);
        Assert.Equal("Please reconnect YouTube. Local access is refreshed every 30 days.", checkedChannel.LastHealthMessage);
        // The expired state is persisted, and the other fields survive the save.
        var saved = await new ConnectedChannelStore().LoadAsync();
        Assert.Equal(ConnectionHealthState.Expired, saved!.ConnectionHealthState);
        Assert.Equal("Cat Facts", saved.ChannelTitle);
    }
}
