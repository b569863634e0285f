/*
 * Holds one marker's display data and turns its fractional position into coordinates on a
 * 1000-unit canvas for binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalmeDor.App.Features.BeatMusic;

public sealed class BeatLabPreviewMarkerItem
{
    public string PlacementId { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string ShortLabel { get; init; } = string.Empty;
    public string AccentHex { get; init; } = "#8CF6FF";
    public string StrengthLabel { get; init; } = string.Empty;
    public int StackIndex { get; init; } = 1;
    public int StackCount { get; init; } = 1;
    public bool IsCurrentTarget { get; init; }
    public double X { get; init; } = 0.50;
    public double Y { get; init; } = 0.56;
    /// <summary>
    /// The fraction is scaled to 1000 and shifted by 16, half the default ring size, so X=0.50
    /// gives 484.
    /// </summary>
    public double CanvasLeft => X * 1000d - 16d;
    public double CanvasTop => Y * 1000d - 16d;
    public double LabelLeft => (X * 1000d) + 18d;
    public double LabelTop => (Y * 1000d) - 14d;
    /// <summary>
    /// The current target gets the largest ring even when stacked.
    /// </summary>
    public double RingSize => IsCurrentTarget ? 42d : StackCount > 1 ? 36d : 32d;
    /// <summary>
    /// A blank or whitespace strength shows only Label.
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(StrengthLabel) ? Label : $"{Label} · {StrengthLabel}";
}
