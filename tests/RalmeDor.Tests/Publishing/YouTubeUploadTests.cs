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
/// first POST carries the metadata (video, cover or caption track) and gets a session address, the
/// PUT to that address carries the bytes and gets the stored resource back. It also answers the
/// playlist item insert and the playlist and category lists.
/// </summary>
internal sealed class LocalYouTubeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    public LocalYouTubeServer()
    {
        // HttpListener cannot choose a free port itself. A TcpListener on port 0 gets one from the
        // OS and releases it for the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end with '/'. The same string serves as the client's BaseUri.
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
    public string? ThumbnailQuery { get; private set; }
    public MemoryStream Thumbnail { get; } = new();
    public JsonDocument? CaptionMetadata { get; private set; }
    public MemoryStream Caption { get; } = new();
    public JsonDocument? PlaylistItem { get; private set; }
    public List<string> ListRequests { get; } = new();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Requests are handled one at a time. The response is closed in finally, so the client
            // gets an answer even when Handle throws, for example on unparsable JSON.
            try { Handle(ctx); }
            finally { ctx.Response.Close(); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        Stream body = req.InputStream;
        // The Google client can gzip request bodies, so they are unpacked before the JSON is read.
        if (string.Equals(req.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            body = new GZipStream(body, CompressionMode.Decompress);

        if (req.HttpMethod == "POST" && req.Url!.AbsolutePath == "/upload/youtube/v3/videos")
        {
            InitiateQuery = req.Url.Query;
            // A test can refuse the initiation through InitiateStatus. A refusal returns no
            // session address, so no bytes can follow.
            ctx.Response.StatusCode = (int)InitiateStatus;
            if (InitiateStatus != HttpStatusCode.OK)
            {
                Write(ctx, "{\"error\":{\"code\":401,\"message\":\"Invalid Credentials\"}}");
                return;
            }
            Metadata = JsonDocument.Parse(new StreamReader(body).ReadToEnd());
            // The client PUTs the video bytes to this Location. There is one fixed session path,
            // so each server takes one video upload.
            ctx.Response.Headers["Location"] = BaseUri + "upload/session/1";
            return;
        }

        if (req.HttpMethod == "PUT" && req.Url!.AbsolutePath == "/upload/session/1")
        {
            body.CopyTo(Received);
            // The privacy status sent in the metadata is echoed back, so the result reflects what
            // the client asked for.
            var privacy = Metadata!.RootElement.GetProperty("status").GetProperty("privacyStatus").GetString();
            ctx.Response.StatusCode = 200;
            Write(ctx, "{\"id\":\"vid42\",\"status\":{\"privacyStatus\":\"" + privacy + "\",\"uploadStatus\":\"uploaded\"}}");
            return;
        }

        if (req.HttpMethod == "POST" && req.Url!.AbsolutePath == "/upload/youtube/v3/thumbnails/set")
        {
            ThumbnailQuery = req.Url.Query;
            // The thumbnail initiation body is not recorded; only its query, which must name the
            // video, is kept.
            ctx.Response.Headers["Location"] = BaseUri + "upload/session/thumbnail";
            return;
        }

        if (req.HttpMethod == "PUT" && req.Url!.AbsolutePath == "/upload/session/thumbnail")
        {
            body.CopyTo(Thumbnail);
            Write(ctx, "{\"items\":[{\"default\":{\"url\":\"https://i.example/vid42.jpg\"}}]}");
            return;
        }

        if (req.HttpMethod == "POST" && req.Url!.AbsolutePath == "/upload/youtube/v3/captions")
        {
            CaptionMetadata = JsonDocument.Parse(new StreamReader(body).ReadToEnd());
            ctx.Response.Headers["Location"] = BaseUri + "upload/session/caption";
            return;
        }

        if (req.HttpMethod == "PUT" && req.Url!.AbsolutePath == "/upload/session/caption")
        {
            body.CopyTo(Caption);
            Write(ctx, "{\"id\":\"cap1\"}");
            return;
        }

        if (req.HttpMethod == "POST" && req.Url!.AbsolutePath == "/youtube/v3/playlistItems")
        {
            PlaylistItem = JsonDocument.Parse(new StreamReader(body).ReadToEnd());
            Write(ctx, "{\"id\":\"item1\"}");
            return;
        }

        if (req.HttpMethod == "GET" && req.Url!.AbsolutePath == "/youtube/v3/playlists")
        {
            // Path and query are recorded so a test can check list parameters such as mine=true.
            ListRequests.Add(req.Url.PathAndQuery);
            Write(ctx, "{\"items\":[{\"id\":\"PL1\",\"snippet\":{\"title\":\"Cat facts\"}}]}");
            return;
        }

        if (req.HttpMethod == "GET" && req.Url!.AbsolutePath == "/youtube/v3/videoCategories")
        {
            ListRequests.Add(req.Url.PathAndQuery);
            // One assignable and one non-assignable category, so filtering can be observed.
            Write(ctx, "{\"items\":[{\"id\":\"15\",\"snippet\":{\"title\":\"Pets & Animals\",\"assignable\":true}}," +
                "{\"id\":\"18\",\"snippet\":{\"title\":\"Short Movies\",\"assignable\":false}}]}");
            return;
        }

        // Any unexpected call gets 404 and so fails the upload, rather than quietly passing.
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
        // Waits up to 2 s for the loop to see the stop. Errors from the ended loop are ignored.
        try { _loop.Wait(2000); } catch { }
    }
}

public class YouTubeUploadTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ytup-" + Guid.NewGuid().ToString("N"));
    private readonly LocalYouTubeServer _server = new();
    /// <summary>
    /// The prepared cover lies in the shared temp folder outside _root, so Dispose deletes it
    /// separately.
    /// </summary>
    private string? _preparedCover;

    public YouTubeUploadTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // The server is stopped before the folder goes, so no request is still being served from
        // it.
        _server.Dispose();
        try { Directory.Delete(_root, true); } catch { }
        if (_preparedCover != null) try { File.Delete(_preparedCover); } catch { }
    }

    private PublishDraft MakeDraft()
    {
        var video = Path.Combine(_root, "final.mp4");
        // 50,000 bytes of the pattern (i * 7) mod 256. An upload that drops, repeats or reorders
        // bytes fails the byte comparison.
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

    /// <summary>
    /// The client is pointed at the local server, so every API and upload call stays on 127.0.0.1.
    /// </summary>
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
        // The draft sets no category, so the uploader's default of 24 is expected.
        Assert.Equal("24", snippet.GetProperty("categoryId").GetString());
        Assert.Equal("de", snippet.GetProperty("defaultAudioLanguage").GetString());
        Assert.Equal("unlisted", meta.GetProperty("status").GetProperty("privacyStatus").GetString());
        Assert.True(meta.GetProperty("status").GetProperty("containsSyntheticMedia").GetBoolean());

        // The short-form address is built from the id "vid42" that the server returned.
        Assert.Equal("https://youtube.com/shorts/vid42", result.FinalUrl);
        Assert.Equal("unlisted", result.FinalVisibility);
        Assert.NotNull(draft.LastSuccessfulUploadUtc);
        // The last progress report must be the completed stage at 1.0.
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
        // A scheduled upload goes up private even though the draft asks for unlisted; YouTube
        // makes it public at publishAt.
        Assert.Equal("private", status.GetProperty("privacyStatus").GetString());
        // publishAt is sent in UTC with milliseconds and a Z suffix.
        Assert.Equal("2030-05-01T16:30:00.000Z", status.GetProperty("publishAt").GetString());
        Assert.StartsWith("scheduled for ", result.FinalVisibility);
    }

    [Fact]
    public async Task Refused_upload_throws_and_leaves_the_draft_unrecorded()
    {
        // The 401 comes at initiation. The uploader must wrap it in InvalidOperationException,
        // send no bytes and record no success time.
        _server.InitiateStatus = HttpStatusCode.Unauthorized;
        var draft = MakeDraft();

        using var service = Service();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Uploader().UploadDraftAsync(service, draft, null, CancellationToken.None));

        Assert.StartsWith("YouTube upload failed:", ex.Message);
        Assert.Equal(0, _server.Received.Length);
        Assert.Null(draft.LastSuccessfulUploadUtc);
    }

    /// <summary>
    /// System.Drawing does not run on Linux, so the cover is laid where the preprocessor keeps a
    /// cover it has already prepared for this source (path, size and write time).
    /// </summary>
    private byte[] LayPreparedCover(string source)
    {
        var info = new FileInfo(source);
        // This must match the preprocessor's cache key exactly: path, length, write-time ticks,
        // target size and format. Any difference means the prepared file is not found. The file
        // name uses the first 12 hex characters of SHA-1, in lowercase.
        var key = $"{source}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|1280x720|ytjpeg";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..12].ToLowerInvariant();
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RalmeDor", "PublishThumbnails")).FullName;
        // JPEG start and end markers around filler. The bytes differ from the PNG source, so the
        // test shows the prepared file, not the source, was sent.
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
        _preparedCover = Path.Combine(dir, $"yt_thumbnail_{hash}_1280x720.jpg");
        File.WriteAllBytes(_preparedCover, jpeg);
        return jpeg;
    }

    [Fact]
    public async Task Upload_sets_the_prepared_cover_uploads_the_captions_and_adds_to_the_playlist()
    {
        var draft = MakeDraft();
        draft.ThumbnailPath = Path.Combine(_root, "cover.png");
        File.WriteAllBytes(draft.ThumbnailPath, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        // Must run after the PNG is written, since the key includes that file's length and write
        // time.
        var preparedCover = LayPreparedCover(draft.ThumbnailPath);
        draft.CaptionsPath = Path.Combine(_root, "final.srt");
        File.WriteAllText(draft.CaptionsPath, "1\n00:00:00,000 --> 00:00:01,500\nCats purr\n");
        draft.SelectedPlaylistId = "PL1";
        draft.SelectedPlaylistTitle = "Cat facts";

        using var service = Service();
        var result = await Uploader().UploadDraftAsync(service, draft, null, CancellationToken.None);

        Assert.Contains("videoId=vid42", _server.ThumbnailQuery);
        Assert.Equal(preparedCover, _server.Thumbnail.ToArray());
        var caption = _server.CaptionMetadata!.RootElement.GetProperty("snippet");
        Assert.Equal("vid42", caption.GetProperty("videoId").GetString());
        // The caption track language follows SelectedLanguage.
        Assert.Equal("de", caption.GetProperty("language").GetString());
        Assert.Equal(File.ReadAllBytes(draft.CaptionsPath), _server.Caption.ToArray());
        var item = _server.PlaylistItem!.RootElement.GetProperty("snippet");
        Assert.Equal("PL1", item.GetProperty("playlistId").GetString());
        Assert.Equal("vid42", item.GetProperty("resourceId").GetProperty("videoId").GetString());

        Assert.True(result.ThumbnailUploaded);
        Assert.True(result.CaptionsUploaded);
        Assert.True(result.PlaylistAdded);
        Assert.Equal("Cat facts", result.PlaylistTitle);
        // Every step succeeded, so no warnings and no Studio task are left.
        Assert.Empty(result.Warnings);
        Assert.Null(result.StudioTask);
    }

    [Fact]
    public async Task Options_list_the_assignable_categories_and_the_channels_playlists()
    {
        using var service = Service();
        var options = await Uploader().LoadPublishOptionsAsync(service, CancellationToken.None);

        // Only the assignable category 15 remains; 18 is filtered out.
        Assert.Equal("15", Assert.Single(options.Categories).Id);
        var playlist = Assert.Single(options.Playlists);
        Assert.Equal(("PL1", "Cat facts"), (playlist.Id, playlist.Title));
        // Playlists are requested for the signed-in channel only.
        Assert.Contains(_server.ListRequests, q => q.StartsWith("/youtube/v3/playlists?") && q.Contains("mine=true"));
    }
}
