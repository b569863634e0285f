using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeDor.App.Interop;

/// <summary>
/// What the media browser puts on the clipboard under <see cref="DataFormats.MediaDrag"/>: one
/// file and its kind, as JSON text.
/// </summary>
public sealed class MediaDragPayload
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public MediaKind Type { get; set; }
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Returns null for text that is not a payload, instead of throwing inside a drag handler.
    /// </summary>
    public static MediaDragPayload? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<MediaDragPayload>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
