/*
 * Contract for a card with a Guid identity, a WPF Point position and Size, setters for both, and
 * three request events.
 */
using System;
using System.Windows;

namespace RalmeDor.Core.Obdemex
{
    public interface IObdemexCard
    {
        Guid Id { get; }
        Point Position { get; }
        Size Size { get; }
        void SetPosition(Point p);
        void SetSize(Size s);

        event EventHandler FocusRequested;
        event EventHandler EditRequested;
        event EventHandler RenderRequested;
    }
}
