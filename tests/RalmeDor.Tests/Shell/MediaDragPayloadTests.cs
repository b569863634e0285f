using System.Text.Json;
using RalmeDor.App.Interop;
using Xunit;

namespace RalmeDor.Tests.Shell;

public class MediaDragPayloadTests
{
    [Fact]
    public void Payload_written_by_the_media_browser_reads_back_in_the_drop_targets()
    {
        // The browser serialises with the defaults (enum as a number).
        var json = JsonSerializer.Serialize(new MediaDragPayload { Type = MediaKind.Audio, Path = @"C:\media\beat.mp3" });

        var read = MediaDragPayload.FromJson(json);

        Assert.NotNull(read);
        Assert.Equal(MediaKind.Audio, read!.Type);
        Assert.Equal(@"C:\media\beat.mp3", read.Path);
    }

    [Fact]
    public void Foreign_drag_text_is_ignored()
    {
        // Text that is not a payload, including whitespace, reads back as null rather than
        // throwing.
        Assert.Null(MediaDragPayload.FromJson("not json"));
        Assert.Null(MediaDragPayload.FromJson(" "));
    }
}
