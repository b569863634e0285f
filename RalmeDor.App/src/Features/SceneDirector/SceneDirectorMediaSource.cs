/*
 * Describes one resolved media file: its absolute path, a display label that falls back to "story
 * media" when blank, and flags for video and preview proxy. All of these are set once in the
 * constructor.
 */
using System;
using System.IO;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorMediaSource
{
    public string Path { get; }
    public string DisplayLabel { get; }
    public bool IsVideo { get; }
    public bool IsPreviewProxy { get; }

    public SceneDirectorMediaSource(string path, string displayLabel, bool isVideo, bool isPreviewProxy = false)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Media path is required.", nameof(path));
        Path = System.IO.Path.GetFullPath(path);
        DisplayLabel = string.IsNullOrWhiteSpace(displayLabel) ? "story media" : displayLabel.Trim();
        IsVideo = isVideo;
        IsPreviewProxy = isPreviewProxy;
    }

    /// <summary>
    /// Checks the file system again on every call, so the result can change after construction.
    /// </summary>
    public bool Exists() => File.Exists(Path);
}
