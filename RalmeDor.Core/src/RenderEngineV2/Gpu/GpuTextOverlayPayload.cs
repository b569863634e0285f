/*
 * Carries the settings for one text overlay as init-only values (text, hex color, font scale, two
 * ratios and a backdrop flag), each with a default, so an initializer may set only some of them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Security.Cryptography;
using Vortice.DXGI;
using Vortice.Direct3D11;
using Bitmap = System.Drawing.Bitmap;
using ContentAlignment = System.Drawing.ContentAlignment;
using SystemFonts = System.Drawing.SystemFonts;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public sealed class GpuTextOverlayPayload
{
    public string Text { get; init; } = string.Empty;
    public string ColorHex { get; init; } = "#FFFFFF";
    public double FontScale { get; init; } = 1.0;
    /// <summary>
    /// Both ratios default to fractions below 1; nothing here checks their range.
    /// </summary>
    public double BottomSafeZoneRatio { get; init; } = 0.13;
    public double MaxWidthRatio { get; init; } = 0.82;
    public bool DrawBackdrop { get; init; } = true;
}
