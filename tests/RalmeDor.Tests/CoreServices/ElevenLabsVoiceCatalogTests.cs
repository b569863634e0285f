using System.Net;
using System.Net.Sockets;
using System.Text;
using RalmeDor.App.Services.ElevenLabs;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.CoreServices;

/// <summary>
/// These tests change SettingsService.Current, so they share one collection and never run in
/// parallel with each other.
/// </summary>
[Collection("SettingsService.Current")]
public class ElevenLabsVoiceCatalogTests
{
    /// <summary>
    /// The voice search answers with no voices, so the catalog falls back to the plain voice list;
    /// both are served on 127.0.0.1 where the ElevenLabsApiBaseUrl setting points.
    /// </summary>
    [Fact]
    public async Task Voice_list_and_key_test_read_the_configured_address_and_fall_back_to_the_plain_list()
    {
        // Binds port 0 to get a free port from the system, then releases it for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var requests = new List<(string PathAndQuery, string? Key)>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener stops, which ends the loop.
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                lock (requests) requests.Add((ctx.Request.Url!.PathAndQuery, ctx.Request.Headers["xi-api-key"]));
                // The search returns no voices, forcing the fallback. The plain list includes an
                // entry without voice_id, which the catalog drops.
                var json = ctx.Request.Url.AbsolutePath == "/v1/voices/search"
                    ? "{\"voices\":[]}"
                    : "{\"voices\":[{\"voice_id\":\"v1\",\"name\":\"Rachel\",\"labels\":{\"accent\":\"american\",\"use_case\":\"narration\"}}," +
                      "{\"name\":\"no id\"},{\"voice_id\":\"v2\",\"name\":\"Adam\"}]}";
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                ctx.Response.Close();
            }
        });
        SettingsService.Current.ElevenLabsApiBaseUrl = $"http://127.0.0.1:{port}";

        // The key is trimmed before being sent as the xi-api-key header.
        var voices = await new ElevenLabsVoiceCatalogService().LoadTopVoicesAsync(" key-9 ");
        // A limit of 1 returns only the first voice, as a key check would need.
        var keyTest = await new ElevenLabsVoiceCatalogService().LoadTopVoicesAsync("key-9", 1);

        Assert.Equal(new[] { "v1", "v2" }, voices.Select(v => v.VoiceId));
        Assert.Equal("american", voices[0].LanguageSummary);
        Assert.Equal("v1", Assert.Single(keyTest).VoiceId);
        lock (requests)
        {
            // The search runs first with page_size=10, then the plain list; only the first two
            // requests are checked.
            Assert.Equal(new[] { "/v1/voices/search?page_size=10", "/v1/voices" }, requests.Take(2).Select(r => r.PathAndQuery));
            Assert.All(requests, r => Assert.Equal("key-9", r.Key));
        }
    }
}
