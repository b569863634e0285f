using System.Net;
using System.Net.Sockets;
using System.Text;
using RalmeDor.App.Features.Updates;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.Story;

/// <summary>
/// The update check reads its manifest URL from the settings; a listener on 127.0.0.1 serves the
/// manifest.
/// </summary>
[Collection("SettingsService.Current")]
public class UpdateCheckTests
{
    private static async Task<UpdateCheckResult> CheckAgainst(string manifestJson, bool startupCheck, bool force)
    {
        // The port is one the OS just reported free, so parallel runs don't collide on a fixed
        // port.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener serves exactly one request and then the task ends.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(manifestJson);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        // SettingsService.Current is shared by the whole process. The collection attribute keeps
        // tests that touch it from running together, and the finally restores both values.
        var settings = SettingsService.Current;
        var previousUrl = settings.UpdateManifestUrl;
        var previousStartup = settings.CheckForUpdatesOnStartup;
        settings.UpdateManifestUrl = $"http://127.0.0.1:{port}/update.json";
        settings.CheckForUpdatesOnStartup = startupCheck;
        try
        {
            return await new UpdateCheckService().CheckAsync(force);
        }
        finally
        {
            settings.UpdateManifestUrl = previousUrl;
            settings.CheckForUpdatesOnStartup = previousStartup;
            // The check saves without waiting; this save queues behind it, so no write lands later.
            await settings.SaveAsync();
        }
    }

    [Fact]
    public async Task Newer_manifest_version_is_reported_as_an_update()
    {
        // The spaces around the version are trimmed, both in the result and in the stored
        // LastSeenUpdateVersion.
        var result = await CheckAgainst("{\"latestVersion\":\" 99.1.0 \",\"downloadUrl\":\"https://example.invalid/setup.exe\"}", startupCheck: true, force: false);

        Assert.True(result.Succeeded);
        Assert.True(result.UpdateAvailable);
        Assert.Equal("UpdateAvailable", result.Reason);
        Assert.Equal("99.1.0", result.LatestVersion);
        Assert.Equal("99.1.0", SettingsService.Current.LastSeenUpdateVersion);
    }

    [Fact]
    public async Task Older_manifest_is_up_to_date_when_forced_with_startup_checks_off()
    {
        // force: true runs the check even with startup checks turned off.
        var result = await CheckAgainst("{\"latestVersion\":\"0.0.1\"}", startupCheck: false, force: true);

        Assert.True(result.Succeeded);
        Assert.False(result.UpdateAvailable);
        Assert.Equal("UpToDate", result.Reason);
    }

    [Fact]
    public async Task Startup_check_turned_off_is_skipped_without_a_request()
    {
        var settings = SettingsService.Current;
        var previous = settings.CheckForUpdatesOnStartup;
        settings.CheckForUpdatesOnStartup = false;
        try
        {
            // Without force and with startup checks off, no request is sent, so no listener is
            // started.
            var result = await new UpdateCheckService().CheckAsync();

            Assert.True(result.IsSkipped);
            Assert.Equal("DisabledInSettings", result.Reason);
        }
        finally
        {
            settings.CheckForUpdatesOnStartup = previous;
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a port. The probe is stopped so HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
