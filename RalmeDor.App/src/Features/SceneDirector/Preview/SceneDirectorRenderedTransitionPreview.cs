/*
 * Wraps one rendered transition clip as a read-only object whose constructor validates and
 * normalizes what it receives. Users can rely on a non-blank trimmed key, at least one frame
 * carrying data, positive dimensions and rate, and a UTC creation time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Frames;

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// Holds a rendered transition preview clip for one event: its render key, the usable frames,
/// the frame size and rate, and the effect it was rendered for.
/// </summary>
public sealed class SceneDirectorRenderedTransitionPreview
{
    public SceneDirectorRenderedTransitionPreview(
        string renderKey,
        IReadOnlyList<FrameContainer> frames,
        int width,
        int height,
        double frameRate,
        string effectId,
        DateTime createdUtc)
    {
        if (string.IsNullOrWhiteSpace(renderKey))
        {
            throw new ArgumentException("Transition preview render key is required.", nameof(renderKey));
        }

        if (frames == null || frames.Count == 0)
        {
            throw new ArgumentException("Transition preview frames are required.", nameof(frames));
        }

        RenderKey = renderKey.Trim();
        // Keeps only non-null containers whose frame has data, copied into a new array so later
        // edits to the caller's list do not leak in; the check above only catches an empty list.
        Frames = frames.Where(x => x != null && x.Frame != null && x.Frame.Data.Length > 0).ToArray();
        if (Frames.Count == 0)
        {
            throw new ArgumentException("Transition preview frames contain no usable raw frame data.", nameof(frames));
        }

        // Sizes below 1 are raised to 1, a rate that is not positive (or is NaN) becomes 12 fps,
        // and a blank effect id becomes the unknown marker.
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        FrameRate = frameRate > 0 ? frameRate : 12.0d;
        EffectId = string.IsNullOrWhiteSpace(effectId) ? "<unknown>" : effectId.Trim();
        // Times that are not UTC go through ToUniversalTime, which treats an Unspecified kind as
        // local.
        CreatedUtc = createdUtc.Kind == DateTimeKind.Utc ? createdUtc : createdUtc.ToUniversalTime();
    }

    public string RenderKey { get; }

    public IReadOnlyList<FrameContainer> Frames { get; }

    public int Width { get; }

    public int Height { get; }

    public double FrameRate { get; }

    public string EffectId { get; }

    public DateTime CreatedUtc { get; }

    public int FrameCount => Frames.Count;
}
