using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RalmeDor.App.Publishing.Layout;

namespace RalmeDor.App.Publishing.Views;

public partial class PublishReviewWindow : Window
{
    /// <summary>
    /// The left column's cards in markup order; the layout names them by their x:Name.
    /// </summary>
    private Border[] LeftLayoutCards => new[] { CardVideoDetails, CardThumbnailPreview, ChannelBadge, CardScheduling };

    private Border[] LayoutCards => LeftLayoutCards.Concat(new[] { CardReadyChecklist, CardUploadStatus }).ToArray();

    // --- Layout: load, save, menu ---

    private void OnLayoutWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Nothing saved keeps the markup layout.
        var state = _layoutStore.Load();
        if (state is not null)
            ApplyPublishLayout(state);
    }

    private void OnLayoutWindowClosed(object? sender, EventArgs e)
        => _layoutStore.Save(CaptureLayoutState());

    private void OnLayoutMenuButtonClick(object sender, RoutedEventArgs e)
    {
        var menu = BtnLayoutMenu.ContextMenu;
        if (menu is null) return;
        menu.PlacementTarget = BtnLayoutMenu;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void OnCustomizeLayoutClick(object sender, RoutedEventArgs e)
    {
        _isCustomizeLayoutMode = !_isCustomizeLayoutMode;
        MenuCustomizeLayout.IsChecked = _isCustomizeLayoutMode;
        TxtLayoutHint.Text = _isCustomizeLayoutMode
            ? "Customize layout: drag a card onto another to swap them, drag its bottom edge to change its height, or its inner side edge to move the column split. Choose Customize layout again when done."
            : string.Empty;
        if (!_isCustomizeLayoutMode)
        {
            foreach (var card in LayoutCards)
                card.Cursor = null;
        }
    }

    private void OnLayoutPresetClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string preset })
            ApplyPublishLayout(BuildLayoutPreset(preset));
    }

    /// <summary>
    /// Every card sizes to its content again; the order and column split stay.
    /// </summary>
    private void OnAutoFitLayoutClick(object sender, RoutedEventArgs e)
    {
        var state = CaptureLayoutState();
        state.CardHeights.Clear();
        ApplyPublishLayout(state);
    }

    private void OnResetLayoutClick(object sender, RoutedEventArgs e)
    {
        _layoutStore.Clear();
        ApplyPublishLayout(new PublishReviewLayoutState());
    }

    private static PublishReviewLayoutState BuildLayoutPreset(string preset) => preset switch
    {
        "details" => new PublishReviewLayoutState { LeftColumnWidth = 2, RightColumnWidth = 1 },
        "cover" => new PublishReviewLayoutState
        {
            LeftColumnWidth = 2,
            RightColumnWidth = 1,
            LeftCardOrder = { nameof(CardThumbnailPreview), nameof(CardVideoDetails), nameof(ChannelBadge), nameof(CardScheduling) }
        },
        "upload" => new PublishReviewLayoutState
        {
            LeftColumnWidth = 1,
            RightColumnWidth = 1,
            LeftCardOrder = { nameof(ChannelBadge), nameof(CardScheduling), nameof(CardVideoDetails), nameof(CardThumbnailPreview) }
        },
        _ => new PublishReviewLayoutState()
    };

    private void ApplyPublishLayout(PublishReviewLayoutState state)
    {
        _isApplyingPublishLayout = true;
        try
        {
            LeftColumnDefinition.Width = new GridLength(state.LeftColumnWidth > 0 ? state.LeftColumnWidth : 3.0, GridUnitType.Star);
            RightColumnDefinition.Width = new GridLength(state.RightColumnWidth > 0 ? state.RightColumnWidth : 2.0, GridUnitType.Star);

            // Cards the saved order does not name follow in markup order.
            var order = (state.LeftCardOrder ?? new List<string>())
                .Select(key => LeftLayoutCards.FirstOrDefault(card => card.Name == key))
                .OfType<Border>()
                .Concat(LeftLayoutCards)
                .Distinct()
                .ToList();
            for (var row = 0; row < order.Count; row++)
                Grid.SetRow(order[row], row);

            var heights = state.CardHeights ?? new Dictionary<string, double>();
            foreach (var card in LayoutCards)
                card.Height = heights.TryGetValue(card.Name, out var height) && height > 0 ? height : double.NaN;
        }
        finally
        {
            _isApplyingPublishLayout = false;
        }
    }

    private PublishReviewLayoutState CaptureLayoutState() => new()
    {
        LeftColumnWidth = LeftColumnDefinition.Width.IsStar ? LeftColumnDefinition.Width.Value : LeftColumnDefinition.ActualWidth,
        RightColumnWidth = RightColumnDefinition.Width.IsStar ? RightColumnDefinition.Width.Value : RightColumnDefinition.ActualWidth,
        CardHeights = LayoutCards
            .Where(card => !double.IsNaN(card.Height))
            .ToDictionary(card => card.Name, card => card.Height, StringComparer.Ordinal),
        LeftCardOrder = LeftLayoutCards.OrderBy(Grid.GetRow).Select(card => card.Name).ToList()
    };

    // --- Layout: drag and resize in customize mode ---

    /// <summary>
    /// A press on a card's bottom edge resizes its height, on the edge next to the column split
    /// moves the split, and anywhere else starts a drag that swaps it with the card it is dropped on.
    /// </summary>
    private void OnLayoutCardMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_isCustomizeLayoutMode || _isApplyingPublishLayout || sender is not Border card)
            return;

        var point = e.GetPosition(card);
        _resizeMode = ResolveLayoutGrip(card, point);
        if (_resizeMode == PublishLayoutResizeMode.None)
        {
            _draggingLayoutCardKey = card.Name;
            _dragStartPoint = e.GetPosition(LeftCardsGrid);
        }
        else
        {
            _resizingLayoutCardKey = card.Name;
            _resizeStartPoint = e.GetPosition(this);
            _resizeStartRowHeight = card.ActualHeight;
            _resizeStartLeftColumnWidth = LeftColumnDefinition.ActualWidth;
        }

        card.CaptureMouse();
        e.Handled = true;
    }

    private void OnLayoutCardMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Border card)
            return;

        if (_resizingLayoutCardKey != card.Name)
        {
            if (_draggingLayoutCardKey is null)
            {
                card.Cursor = !_isCustomizeLayoutMode ? null : ResolveLayoutGrip(card, e.GetPosition(card)) switch
                {
                    PublishLayoutResizeMode.CardHeight => Cursors.SizeNS,
                    PublishLayoutResizeMode.MainColumns => Cursors.SizeWE,
                    _ => Cursors.SizeAll
                };
            }
            return;
        }

        var delta = e.GetPosition(this) - _resizeStartPoint;
        if (_resizeMode == PublishLayoutResizeMode.CardHeight)
        {
            card.Height = Math.Max(LayoutEdgeGripSize * 4, _resizeStartRowHeight + delta.Y);
        }
        else if (_resizeMode == PublishLayoutResizeMode.MainColumns)
        {
            var total = LeftColumnDefinition.ActualWidth + RightColumnDefinition.ActualWidth;
            var left = Math.Clamp(_resizeStartLeftColumnWidth + delta.X, total * 0.2, total * 0.8);
            LeftColumnDefinition.Width = new GridLength(left, GridUnitType.Star);
            RightColumnDefinition.Width = new GridLength(total - left, GridUnitType.Star);
        }
    }

    private void OnLayoutCardMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card)
            return;

        if (_draggingLayoutCardKey == card.Name && LeftLayoutCards.Contains(card))
        {
            var drop = e.GetPosition(LeftCardsGrid);
            var target = LeftLayoutCards.FirstOrDefault(other => other != card && IsOverLayoutCard(other, drop));
            if (target is not null && (drop - _dragStartPoint).Length > LayoutEdgeGripSize)
            {
                var row = Grid.GetRow(card);
                Grid.SetRow(card, Grid.GetRow(target));
                Grid.SetRow(target, row);
            }
        }

        _draggingLayoutCardKey = null;
        _resizingLayoutCardKey = null;
        _resizeMode = PublishLayoutResizeMode.None;
        card.ReleaseMouseCapture();
    }

    private PublishLayoutResizeMode ResolveLayoutGrip(Border card, Point point)
    {
        if (point.Y >= card.ActualHeight - LayoutEdgeGripSize)
            return PublishLayoutResizeMode.CardHeight;

        // Left cards border the split on their right side, right cards on their left side.
        var nearSplit = LeftLayoutCards.Contains(card)
            ? point.X >= card.ActualWidth - LayoutEdgeGripSize
            : point.X <= LayoutEdgeGripSize;
        return nearSplit ? PublishLayoutResizeMode.MainColumns : PublishLayoutResizeMode.None;
    }

    private bool IsOverLayoutCard(Border card, Point pointInGrid)
    {
        var top = card.TranslatePoint(new Point(0, 0), LeftCardsGrid);
        return pointInGrid.X >= 0 && pointInGrid.X <= LeftCardsGrid.ActualWidth
            && pointInGrid.Y >= top.Y && pointInGrid.Y < top.Y + card.ActualHeight;
    }
}
