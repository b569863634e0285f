using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeDor.App.Interop;

/// <summary>
/// The JSON carried under DataFormats.MediaDrag when media is dragged inside the app: the file
/// path and whether it is an image, a video or an audio file.
/// </summary>
public sealed class MediaDragPayload
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public string Path { get; set; } = string.Empty;
    public MediaKind Type { get; set; }

    /// <summary>
    /// Returns null for blank or malformed JSON, so a foreign drag is ignored instead of throwing.
    /// </summary>
    public static MediaDragPayload? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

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
