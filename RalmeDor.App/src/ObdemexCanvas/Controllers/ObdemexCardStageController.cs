/*
 * Moves a card into an enlarged, centered edit position on a Canvas stage, dims its siblings, and
 * later puts cards back. ActivateCard first records every card's position, size and opacity in a
 * static dictionary keyed by card id, and RestoreCard and RestoreAll read those records back. A
 * record is written once per id and no method here removes it, so later activations reuse the
 * layout from the first capture. Size and opacity change through WPF animations, while Canvas
 * position is set at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using RalmeDor.App.ObdemexCanvas.Views;
using ILog = Serilog.ILogger;

namespace RalmeDor.App.ObdemexCanvas.Controllers
{
    /// <summary>
    /// Controller مسؤول عن تفعيل/إلغاء البطاقة داخل الـ ObdemexCardStage
    /// مع حركة (تكبير + توسيط + تعتيم البقية) وإرجاع البطاقة لمكانها الأصلي.
    /// </summary>
    public static class ObdemexCardStageController
    {
        private static readonly ILog _log =
            Serilog.Log.ForContext("Component", nameof(ObdemexCardStageController));

        // حفظ الموقع والحجم الأصليين لكل بطاقة
        private static readonly Dictionary<Guid, (double Left, double Top, double Width, double Height, double Opacity)> _originalLayout
            = new();

        /// <summary>
        /// Fraction of stage width and height given to the active card: a 1000x600 stage gives a
        /// 700x420 card.
        /// </summary>
        private const double ActiveScale = 0.7; // حجم البطاقة في Stage أثناء التحرير

        // ------------------------------------------------------
        // تفعيل البطاقة (Cards Stage Focus / Edit Mode)
        // ------------------------------------------------------
        public static void ActivateCard(Canvas stage, ObdemexCardView focusCard)
        {
            try
            {
                if (stage == null || focusCard == null)
                {
                    _log.Warning("[ACTIVATECARD_NULL] Stage or cardView was null.");
                    return;
                }

                double stageW = stage.ActualWidth;
                double stageH = stage.ActualHeight;

                // ActualWidth and ActualHeight are 0 before the first layout pass, and centering
                // against 0 would give the card zero size at the origin, so activation is skipped
                // instead.
                if (stageW <= 0 || stageH <= 0)
                {
                    _log.Warning("[ACTIVATECARD_STAGE_SIZE_ZERO] Stage not measured yet. Fix: call after layout pass.");
                    return;
                }

                // Every card is cached before any is dimmed or moved, so the saved opacity and
                // position are the values from before activation.
                foreach (UIElement child in stage.Children)
                {
                    if (child is ObdemexCardView cv)
                    {
                        CacheOriginalLayoutIfMissing(cv);
                    }
                }

                // تعتيم باقي البطاقات
                foreach (UIElement child in stage.Children)
                {
                    if (child is ObdemexCardView cv && cv != focusCard)
                    {
                        // Other cards fade to 0.35 over 200 ms; their position and size stay as
                        // they are.
                        SetCardOpacity(cv, 0.35);
                    }
                }

                // This covers a focus card that is not among the stage's children and so missed
                // the caching loop; the returned layout is not used here.
                EnsureLayoutInfo(focusCard);

                // الحجم الجديد (70% من الـ Stage)
                double targetW = stageW * ActiveScale;
                double targetH = stageH * ActiveScale;

                // الموقع المركزي
                double left = (stageW - targetW) / 2;
                double top = (stageH - targetH) / 2;

                // Position jumps at once while size animates over 250 ms, so the card grows from
                // its new top-left corner.
                Canvas.SetLeft(focusCard, left);
                Canvas.SetTop(focusCard, top);

                AnimateSize(focusCard, targetW, targetH);
                SetCardOpacity(focusCard, 1.0);

                _log.Information(
                    "[CARD_ACTIVATED] Card={CardId} Center=({Left:F0},{Top:F0}) Size={Width:F0}x{Height:F0} Stage={StageW}x{StageH}",
                    focusCard.Id, left, top, targetW, targetH, stageW, stageH
                );
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[ACTIVATECARD_FAIL] Could not activate card visually.");
            }
        }

        // ------------------------------------------------------
        // استرجاع البطاقة الأصلية (خروج من وضع التحرير / نتيجة جاهزة)
        // ------------------------------------------------------
        public static void RestoreCard(Canvas stage, ObdemexCardView cardView)
        {
            try
            {
                if (stage == null || cardView == null)
                    return;

                // A card with no record, because no ActivateCard ran while it was on the stage, is
                // left as it is and only a warning is logged.
                if (!_originalLayout.TryGetValue(cardView.Id, out var layout))
                {
                    _log.Warning("[RESTORECARD_NO_LAYOUT] No stored layout found for card {CardId}", cardView.Id);
                    return;
                }

                Canvas.SetLeft(cardView, layout.Left);
                Canvas.SetTop(cardView, layout.Top);

                AnimateSize(cardView, layout.Width, layout.Height);
                // Restoring the cached opacity brings both the focus card and its dimmed siblings
                // back to how they looked before activation.
                SetCardOpacity(cardView, layout.Opacity);

                _log.Information("[CARD_RESTORED] Card={CardId} Returned to original position/size.", cardView.Id);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[RESTORECARD_FAIL] Could not restore card layout.");
            }
        }

        // ------------------------------------------------------
        // استرجاع جميع البطاقات إلى الشكل الطبيعي
        // ------------------------------------------------------
        public static void RestoreAll(Canvas stage)
        {
            try
            {
                if (stage == null)
                    return;

                foreach (UIElement child in stage.Children)
                {
                    if (child is ObdemexCardView cv)
                    {
                        // Each card goes through RestoreCard, so uncached cards are skipped one by
                        // one, and a failure on one card is logged there without stopping the
                        // loop.
                        RestoreCard(stage, cv);
                    }
                }

                _log.Information("[STAGE_RESTORED_ALL] All cards restored to grid view.");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[STAGE_RESTORE_ALL_FAIL] Could not restore full stage.");
            }
        }

        // ------------------------------------------------------
        // حفظ بيانات اللايوت الأصلية
        // ------------------------------------------------------
        private static void CacheOriginalLayoutIfMissing(ObdemexCardView cardView)
        {
            if (_originalLayout.ContainsKey(cardView.Id))
                return;

            // Canvas.GetLeft and GetTop return NaN when no position was set, and that NaN is
            // stored and later written back by RestoreCard.
            double left = Canvas.GetLeft(cardView);
            double top = Canvas.GetTop(cardView);
            // Width falls back from the measured size to the explicit Width and then to 200 (150
            // for height); an unmeasured card with no Width is recorded as 200x150.
            double width = cardView.ActualWidth > 0 ? cardView.ActualWidth : (double.IsNaN(cardView.Width) ? 200 : cardView.Width);
            double height = cardView.ActualHeight > 0 ? cardView.ActualHeight : (double.IsNaN(cardView.Height) ? 150 : cardView.Height);
            // Zero or negative opacity is saved as 1.0, so a card that was hidden comes back
            // visible on restore.
            double opacity = cardView.Opacity <= 0 ? 1.0 : cardView.Opacity;

            _originalLayout[cardView.Id] = (left, top, width, height, opacity);

            _log.Verbose(
                "[CACHE_LAYOUT] Card={CardId} Pos=({Left:F0},{Top:F0}) Size={W}x{H} Opacity={O}",
                cardView.Id, left, top, width, height, opacity);
        }

        private static (double Left, double Top, double Width, double Height, double Opacity) EnsureLayoutInfo(ObdemexCardView cv)
        {
            if (_originalLayout.TryGetValue(cv.Id, out var info))
                return info;

            CacheOriginalLayoutIfMissing(cv);
            return _originalLayout[cv.Id];
        }

        // ------------------------------------------------------
        // حركة تغيير الحجم Animation Smooth
        // ------------------------------------------------------
        private static void AnimateSize(FrameworkElement element, double targetWidth, double targetHeight)
        {
            try
            {
                // The start size is the explicit Width if set and positive, otherwise the measured
                // ActualWidth, otherwise the target itself, so the animation never starts from an
                // unknown value.
                double fromW = double.IsNaN(element.Width) || element.Width <= 0
                    ? (element.ActualWidth > 0 ? element.ActualWidth : targetWidth)
                    : element.Width;

                double fromH = double.IsNaN(element.Height) || element.Height <= 0
                    ? (element.ActualHeight > 0 ? element.ActualHeight : targetHeight)
                    : element.Height;

                var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };

                var animW = new DoubleAnimation
                {
                    From = fromW,
                    To = targetWidth,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = easing
                };

                var animH = new DoubleAnimation
                {
                    From = fromH,
                    To = targetHeight,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = easing
                };

                // With the default FillBehavior the animation holds its end value, so the card
                // keeps the target size after 250 ms, and later local Width or Height assignments
                // stay hidden until the animation is cleared.
                element.BeginAnimation(FrameworkElement.WidthProperty, animW);
                element.BeginAnimation(FrameworkElement.HeightProperty, animH);

                _log.Verbose("[ANIMATE_SIZE] {Card} From {W0}x{H0} → {W1}x{H1}",
                    element, fromW, fromH, targetWidth, targetHeight);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[ANIMATE_SIZE_FAIL] Could not animate size. Element may be unloaded.");
            }
        }

        // ------------------------------------------------------
        // تغيير شفافية (Opacity)
        // ------------------------------------------------------
        private static void SetCardOpacity(ObdemexCardView card, double value)
        {
            try
            {
                // With no From value, the fade starts from the current opacity, including a value
                // held by an earlier animation.
                var anim = new DoubleAnimation
                {
                    To = value,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                card.BeginAnimation(UIElement.OpacityProperty, anim);
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "[CARD_OPACITY_FAIL] Card={CardId}", card.Id);
                // If the animation cannot start, the opacity is set directly as a fallback.
                card.Opacity = value;
            }
        }
    }
}
