using System.Net;
using System.Net.Sockets;
using System.Text;
using RalmeDor.Core.Services;
using RalmeDor.Core.Services.TTS;
using Xunit;

namespace RalmeDor.Tests.CoreServices;

[Collection("SettingsService.Current")]
public class TTSServiceTests
{
    /// <summary>
    /// A local HTTP server on 127.0.0.1 standing where the text-to-speech API would be; it answers
    /// every request with the given status and body and records what it received.
    /// </summary>
    private sealed class LocalSpeechServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string BaseUrl { get; }
        public List<(string Path, string? Key, string Body)> Requests { get; } = new();

        /// <summary>
        /// Binds port 0 to get a free port from the system, then releases it for the HttpListener.
        /// </summary>
        public LocalSpeechServer(HttpStatusCode status, byte[] answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    // The body is read before the response goes out, so every request is recorded
                    // in full.
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    // The list is written on the listener task and read by the test, so both sides
                    // lock it.
                    lock (Requests) Requests.Add((ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["xi-api-key"], reader.ReadToEnd()));
                    ctx.Response.StatusCode = (int)status;
                    await ctx.Response.OutputStream.WriteAsync(answer);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing makes GetContextAsync throw, which ends the serving loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    private static void Configure(string key, string voice, string baseUrl)
    {
        SettingsService.Current.ElevenLabsApiKey = key;
        SettingsService.Current.DefaultVoiceId = voice;
        SettingsService.Current.ElevenLabsApiBaseUrl = baseUrl;
    }

    [Fact]
    public async Task NarrationIsRequestedOnceThenServedFromCache()
    {
        // Unique audio and text keep a cache entry from another run from satisfying the first
        // call.
        var audio = Encoding.ASCII.GetBytes("ID3-fake-mp3-" + Guid.NewGuid());
        using var server = new LocalSpeechServer(HttpStatusCode.OK, audio);
        Configure("key-1", "voice 1", server.BaseUrl);
        // The override, not the display text, is what is sent to the API and used as the cache key
        // here.
        var spoken = "Hello <break time=\"300ms\"/> world " + Guid.NewGuid();

        var first = await TTSService.GenerateForSingleCardAsync("Hello world", ttsOverride: spoken);
        var second = await TTSService.GenerateForSingleCardAsync("Hello world", ttsOverride: spoken);

        Assert.True(first.Success);
        Assert.False(first.FromCache);
        Assert.Equal(audio, File.ReadAllBytes(first.AudioPath!));
        Assert.True(second.FromCache);
        Assert.Equal(first.AudioPath, second.AudioPath);
        var request = Assert.Single(server.Requests);
        // The voice id is URL-escaped: "voice 1" becomes "voice%201".
        Assert.Equal("/v1/text-to-speech/voice%201", request.Path);
        Assert.Equal("key-1", request.Key);
        Assert.Contains(spoken.Replace("\"", "\\u0022").Replace("<", "\\u003C").Replace(">", "\\u003E"), request.Body);
    }

    [Fact]
    public async Task MissingSetupAndRefusedRequestFailDifferently()
    {
        using var server = new LocalSpeechServer(HttpStatusCode.Unauthorized, Encoding.ASCII.GetBytes("{\"detail\":\"invalid key\"}"));

        // An empty key yields NeedsSetup without any request. Only the bad key reaches the server,
        // whose 401 fails the call with no audio path.
        Configure("", "voice", server.BaseUrl);
        var setup = await TTSService.GenerateForSingleCardAsync("Text " + Guid.NewGuid());
        Configure("bad-key", "voice", server.BaseUrl);
        var refused = await TTSService.GenerateForSingleCardAsync("Text " + Guid.NewGuid());

        Assert.True(setup.NeedsSetup);
        Assert.False(setup.Success);
        Assert.False(refused.NeedsSetup);
        Assert.False(refused.Success);
        Assert.Null(refused.AudioPath);
        Assert.Single(server.Requests);
    }
}
