/*
 * Draws a fixed-size image over an adorned element at a set opacity, following a pointer.
 * SetPosition stores the point shifted down and right, then invalidates the visual so OnRender
 * redraws the image there.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RalmeDor.App.Interop
{
    public sealed class DragAdorner : Adorner
    {
        private double _left, _top;
        private readonly ImageSource _image;
        private readonly double _opacity;
        private readonly double _width, _height;

        public DragAdorner(UIElement adornedElement, ImageSource image, double opacity, Size size)
            : base(adornedElement)
        {
            // Keeps the adorner from taking hit tests, so mouse input reaches elements beneath it.
            IsHitTestVisible = false;
            _image = image;
            _opacity = opacity;
            _width = size.Width;
            _height = size.Height;
        }

        public void SetPosition(Point p)
        {
            // Example: point (100, 50) puts the image's top-left at (116, 66).
            _left = p.X + 16;
            _top = p.Y + 16;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.PushOpacity(_opacity);
            dc.DrawImage(_image, new Rect(new Point(_left, _top), new Size(_width, _height)));
            // Pop removes the pushed opacity so later drawing is unaffected.
            dc.Pop();
        }
    }
}
