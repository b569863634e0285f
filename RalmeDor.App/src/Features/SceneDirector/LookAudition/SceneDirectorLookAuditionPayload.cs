/*
 * Carries a look through a WPF drag-and-drop or clipboard DataObject under a custom format name.
 * The constructor normalises its strings: blank LookId and ToyId fall back to each other,
 * DisplayName falls back to the resolved ToyId, ScopeLabel falls back to "Target look", and
 * non-blank values are trimmed. FromItem copies an audition item, ToDataObject stores this
 * instance itself, and TryGet reads it back.
 */
using System.Windows;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookAuditionPayload
{
    public const string DataFormat = "RalmeDor.SceneDirector.LookAudition.Payload";

    public SceneDirectorLookAuditionPayload(string lookId, string toyId, string displayName, string scopeLabel)
    {
        LookId = string.IsNullOrWhiteSpace(lookId) ? toyId : lookId.Trim();
        // If both ids are blank, ToyId takes the untrimmed blank lookId, so ToyId can still be
        // blank or null; TryGet refuses such a payload.
        ToyId = string.IsNullOrWhiteSpace(toyId) ? lookId : toyId.Trim();
        // Reads the ToyId property assigned just above, so this assignment must stay after it.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? ToyId : displayName.Trim();
        ScopeLabel = string.IsNullOrWhiteSpace(scopeLabel) ? "Target look" : scopeLabel.Trim();
    }

    public string LookId { get; }
    public string ToyId { get; }
    public string DisplayName { get; }
    public string ScopeLabel { get; }

    public DataObject ToDataObject()
    {
        var data = new DataObject();
        data.SetData(DataFormat, this);
        return data;
    }

    public static SceneDirectorLookAuditionPayload FromItem(SceneDirectorLookAuditionItem item)
    {
        return new SceneDirectorLookAuditionPayload(item.LookId, item.ToyId, item.DisplayName, item.ScopeLabel);
    }

    /// <summary>
    /// Succeeds only when the format is present, the stored object is this type, and ToyId is not
    /// blank. Otherwise it returns false, and payload may still hold the cast result.
    /// </summary>
    public static bool TryGet(IDataObject? dataObject, out SceneDirectorLookAuditionPayload? payload)
    {
        payload = null;
        if (dataObject == null || !dataObject.GetDataPresent(DataFormat))
        {
            return false;
        }

        payload = dataObject.GetData(DataFormat) as SceneDirectorLookAuditionPayload;
        return payload != null && !string.IsNullOrWhiteSpace(payload.ToyId);
    }
}
