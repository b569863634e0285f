using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Serilog;

namespace RalmeDor.App.Publishing.Layout;

/// <summary>
/// The review window's card layout: column split, card heights and the order of the cards in the
/// left column.
/// </summary>
public sealed class PublishReviewLayoutState
{
    public double LeftColumnWidth { get; set; } = 3.0;
    public double RightColumnWidth { get; set; } = 2.0;
    /// <summary>
    /// Pixel height per card key; a card without an entry sizes to its content.
    /// </summary>
    public Dictionary<string, double> CardHeights { get; set; } = new(StringComparer.Ordinal);
    public List<string> LeftCardOrder { get; set; } = new();
}

/// <summary>
/// Keeps the review window's layout in %LOCALAPPDATA%/RalmeDor/publish/publish_review_layout.json.
/// </summary>
public sealed class PublishReviewLayoutStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalmeDor",
        "publish",
        "publish_review_layout.json");

    /// <summary>
    /// Null when nothing is saved or the file cannot be read; the window then keeps its markup
    /// layout.
    /// </summary>
    public PublishReviewLayoutState? Load()
    {
        try
        {
            if (!File.Exists(_path))
                return null;
            return JsonSerializer.Deserialize<PublishReviewLayoutState>(File.ReadAllText(_path));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_LAYOUT_LOAD_FAIL] Path={Path}", _path);
            return null;
        }
    }

    public void Save(PublishReviewLayoutState state)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_LAYOUT_SAVE_FAIL] Path={Path}", _path);
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PUBLISH_REVIEW_LAYOUT_CLEAR_FAIL] Path={Path}", _path);
        }
    }
}
