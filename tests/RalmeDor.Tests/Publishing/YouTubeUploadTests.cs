using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Google.Apis.Services;
using Google.Apis.YouTube.v3;
using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using Xunit;

namespace RalmeDor.Tests.Publishing;

/// <summary>
/// A small YouTube Data API server on 127.0.0.1 that speaks the resumable upload protocol: the
/// first POST carries the video metadata and gets a session address, the PUT to that address
/// carries the bytes and gets the stored video back.
/// </summary>
internal sealed class LocalYouTubeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    public LocalYouTubeServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUri);
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public string BaseUri { get; }
    public HttpStatusCode InitiateStatus { get; set; } = HttpStatusCode.OK;
    public string? InitiateQuery { get; private set; }
    public JsonDocument? Metadata { get; private set; }
    public MemoryStream Received { get; } = new();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(ctx); }
            finally { ctx.Response.Close(); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        Stream body = req.InputStream;
        if (string.Equals(req.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            body = new GZipStream(body, CompressionMode.Decompress);

        if (req.HttpMethod == "POST" && req.Url!.AbsolutePath == "/upload/youtube/v3/videos")
        {
            InitiateQuery = req.Url.Query;
            ctx.Response.StatusCode = (int)InitiateStatus;
            if (InitiateStatus != HttpStatusCode.OK)
            {
                Write(ctx, "{\"error\":{\"code\":401,\"message\":\"Invalid Credentials\"}}");
                return;
            }
            Metadata = JsonDocument.Parse(new StreamReader(body).ReadToEnd());
            ctx.Response.Headers["Location"] = BaseUri + "upload/session/1";
            return;
        }

        if (req.HttpMethod == "PUT" && req.Url!.AbsolutePath == "/upload/session/1")
        {
            body.CopyTo(Received);
            var privacy = Metadata!.RootElement.GetProperty("status").GetProperty("privacyStatus").GetString();
            ctx.Response.StatusCode = 200;
            Write(ctx, "{\"id\":\"vid42\",\"status\":{\"privacyStatus\":\"" + privacy + "\",\"uploadStatus\":\"uploaded\"}}");
            return;
        }

        ctx.Response.StatusCode = 404;
    }

    private static void Write(HttpListenerContext ctx, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(2000); } catch { }
    }
}

public class YouTubeUploadTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ytup-" + Guid.NewGuid().ToString("N"));
    private readonly LocalYouTubeServer _server = new();

    public YouTubeUploadTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(_root, true); } catch { }
    }

    private PublishDraft MakeDraft()
    {
        var video = Path.Combine(_root, "final.mp4");
        File.WriteAllBytes(video, Enumerable.Range(0, 50_000).Select(i => (byte)(i * 7)).ToArray());
        return new PublishDraft
        {
            OutputVideoPath = video,
            SelectedTitle = "  Cats purr for a reason ",
            SelectedDescription = "Why cats purr.",
            SuggestedTags = new List<string> { "cats", " Cats ", "purr" },
            SelectedVisibility = "unlisted",
            SelectedLanguage = "de",
            SelectedAudioLanguage = "",
            ContainsSyntheticMedia = true,
        };
    }

    private YouTubeService Service() => new(new BaseClientService.Initializer
    {
        BaseUri = _server.BaseUri,
        ApplicationName = "RalmeDor",
    });

    private static YouTubeUploadService Uploader() => new(new YouTubeConnectionService());

    [Fact]
    public async Task Upload_sends_the_video_and_its_metadata_and_records_the_result()
    {
        var draft = MakeDraft();
        var stages = new List<PublishProgressInfo>();

        using var service = Service();
        var result = await Uploader().UploadDraftAsync(service, draft, stages.Add, CancellationToken.None);

        Assert.Equal(File.ReadAllBytes(draft.OutputVideoPath), _server.Received.ToArray());
        Assert.Contains("uploadType=resumable", _server.InitiateQuery);
        Assert.Contains("part=snippet", _server.InitiateQuery);
        var meta = _server.Metadata!.RootElement;
        var snippet = meta.GetProperty("snippet");
        Assert.Equal("Cats purr for a reason", snippet.GetProperty("title").GetString());
        Assert.Equal(new[] { "cats", "purr" }, snippet.GetProperty("tags").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal("24", snippet.GetProperty("categoryId").GetString());
        Assert.Equal("de", snippet.GetProperty("defaultAudioLanguage").GetString());
        Assert.Equal("unlisted", meta.GetProperty("status").GetProperty("privacyStatus").GetString());
        Assert.True(meta.GetProperty("status").GetProperty("containsSyntheticMedia").GetBoolean());

        Assert.Equal("https://youtube.com/shorts/vid42", result.FinalUrl);
        Assert.Equal("unlisted", result.FinalVisibility);
        Assert.NotNull(draft.LastSuccessfulUploadUtc);
        Assert.Equal(1.0, stages[^1].Progress01);
        Assert.Equal("Upload complete", stages[^1].Stage);
    }

    [Fact]
    public async Task Scheduled_upload_goes_up_private_with_its_publish_time()
    {
        var draft = MakeDraft();
        draft.ScheduledPublishAtUtc = new DateTime(2030, 5, 1, 16, 30, 0, DateTimeKind.Utc);

        using var service = Service();
        var result = await Uploader().UploadDraftAsync(service, draft, null, CancellationToken.None);

        var status = _server.Metadata!.RootElement.GetProperty("status");
        Assert.Equal("private", status.GetProperty("privacyStatus").GetString());
        Assert.Equal("2030-05-01T16:30:00.000Z", status.GetProperty("publishAt").GetString());
        Assert.StartsWith("scheduled for ", result.FinalVisibility);
    }

    [Fact]
    public async Task Refused_upload_throws_and_leaves_the_draft_unrecorded()
    {
        _server.InitiateStatus = HttpStatusCode.Unauthorized;
        var draft = MakeDraft();

        using var service = Service();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Uploader().UploadDraftAsync(service, draft, null, CancellationToken.None));

        Assert.StartsWith("YouTube upload failed:", ex.Message);
        Assert.Equal(0, _server.Received.Length);
        Assert.Null(draft.LastSuccessfulUploadUtc);
    }
}
