using System.Text.Json;

namespace RalmeDor.App.TuningBridge;

/// <summary>
/// Serializer settings shared by the bridge. Property names go out in camelCase and are read
/// case-insensitively, so a client may send "name" or "Name".
/// </summary>
public static class TuningBridgeJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };
}
