// Test-only stand-in for System.Windows.Point and System.Windows.Size of WPF's WindowsBase.
namespace System.Windows;

public struct Point
{
    public Point(double x, double y) { X = x; Y = y; }

    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>
    /// Interpolated doubles use the current culture, so the decimal separator in this output varies
    /// by locale.
    /// </summary>
    public override string ToString() => $"{X},{Y}";
}

public struct Size
{
    public Size(double width, double height) { Width = width; Height = height; }

    public double Width { get; set; }
    public double Height { get; set; }

    public override string ToString() => $"{Width},{Height}";
}
