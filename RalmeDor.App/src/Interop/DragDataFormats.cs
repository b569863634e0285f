/*
 * Drag data format strings and media kinds; inside this namespace the name DataFormats refers to
 * this class, not the WPF one.
 */
using System.Windows;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Interop;

public static class DataFormats
{
    public const string MediaDrag = "application/x-mediadrag";
    public const string SlotDrag = "application/x-obvovo-slot";
}

public enum MediaKind
{
    Image,
    Video,
    Audio
}
