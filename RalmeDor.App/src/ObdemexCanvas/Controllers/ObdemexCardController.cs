/*
 * Links one card's data to its on-screen view and turns view gestures into actions on shared
 * canvas state: focus, edit, reset, render requests and slide changes. AttachView puts the data
 * and this controller onto the view, wires the view's events to the Request methods and subscribes
 * to the static EngineEventBus render events; DetachView removes the same handlers. Render
 * progress comes back through those bus events, which reach every subscribed controller, so each
 * render handler first drops events for other card ids. Failures in these paths are logged and
 * swallowed rather than thrown to the caller.
 */
using RalmeDor.App.ObdemexCanvas.Context;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Services;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.App.ObdemexCanvas.Views;
using RalmeDor.Core.Infrastructure;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using RalmeDor.App.UI;
using RalmeDor.Core.Licensing;
using ILog = Serilog.ILogger;

namespace RalmeDor.App.ObdemexCanvas.Controllers
{
    public class ObdemexCardController
    {
        public ObdemexCardData Data { get; }
        public Guid CardId => Data.Id;

        private readonly ObdemexCanvasContextHub _context;
        /// <summary>
        /// Set by AttachView and null until then; every view call in the render handlers uses ?.,
        /// so those handlers do nothing on screen for a controller that has no view.
        /// </summary>
        private ObdemexCardView? _view;

        public ObdemexCardController(ObdemexCardData data, ObdemexCanvasContextHub context)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            Serilog.Log.Information("🧠 ObdemexCardController created for {CardId}", CardId);
        }

        /// <summary>
        /// 🔗 الربط بين العرض (View) والبيانات (Model)
        /// </summary>
        public void AttachView(ObdemexCardView view)
        {
            // Registration happens before the null check, so the card data goes into
            // GlobalCardStorage even when no view is passed; RequestRenderAsync registers it again
            // before raising a render.
            GlobalCardStorage.Register(Data);

            if (view == null)
                return;

            _view = view;

            // تمرير القيم مباشرة
            view.Data = Data;
            view.Controller = this;

            view.BindRenderProgressDock(Data);

            // ارتباط الأحداث من العرض → إلى الوحدة المنطقية
            view.FocusRequested += OnViewFocusRequested;
            view.EditRequested += OnViewEditRequested;
            view.ResetRequest += OnViewResetRequested;

            // ربط الأحداث من العرض → إلى الوحدة المنطقية
            view.RenderRequested -= OnViewRenderRequested;
            // Because of the removal just above, a repeated AttachView on the same view leaves a
            // single render handler, so one click raises one render request.
            view.RenderRequested += OnViewRenderRequested;
            // 🔥 Reset initial glow state to Idle
            try { view.SetGlowState(ObdemexCardGlowState.Idle); } catch { }

            // ربط أحداث الـ Engine
            AttachRenderEventHandlers();
            Serilog.Log.Information("🔗 ObdemexCardController linked View ↔ Data | Id={Id} | Key={Key}", Data.Id, Data.UniqueKey);
        }

        /// <summary>
        /// 🔌 فصل الروابط عند التخلص من البطاقة
        /// </summary>
        public void DetachView(ObdemexCardView view)
        {
            if (view == null)
                return;

            // These removals must mirror AttachView's subscriptions; a handler left attached would
            // keep the view calling into this controller after detach.
            view.FocusRequested -= OnViewFocusRequested;
            view.EditRequested -= OnViewEditRequested;
            view.RenderRequested -= OnViewRenderRequested;

            view.ResetRequest -= OnViewResetRequested;

            // فصل أحداث الـ Engine
            DetachRenderEventHandlers();

            Serilog.Log.Information("🔌 ObdemexCardController detached View events | Id={Id}", Data.Id);
        }

        // ------------------------------------------------------
        //  🎯 الأحداث القادمة من العرض (View)
        // ------------------------------------------------------

        private void OnViewFocusRequested(Guid id)
        {
            RequestFocus();
        }

        private void OnViewEditRequested(Guid id)
        {
            RequestEdit();
        }

        private void OnViewResetRequested(Guid id)
        {
            RequestReset();
        }

        /// <summary>
        /// Event handlers cannot return a Task, so this one is async void; RequestRenderAsync
        /// catches its own exceptions, so none reach this handler.
        /// </summary>
        private async void OnViewRenderRequested(Guid id)
        {
            await RequestRenderAsync();
        }




        // ------------------------------------------------------
        //  🚀 Engine Render Event Integration
        // ------------------------------------------------------

        private void AttachRenderEventHandlers()
        {
            // The EngineEventBus events are static, so these subscriptions hold this controller on
            // the bus until DetachRenderEventHandlers runs, and every card's render events reach
            // it.
            EngineEventBus.CardRenderPending += OnCardRenderPending;
            EngineEventBus.CardRenderProgress += OnCardRenderProgress;
            EngineEventBus.CardRenderComplete += OnCardRenderComplete;
            EngineEventBus.CardRenderFailed += OnCardRenderFailed;

            Serilog.Log.Debug("[RENDER] Engine render handlers attached for Card={CardId}", CardId);
        }

        private void DetachRenderEventHandlers()
        {
            EngineEventBus.CardRenderPending -= OnCardRenderPending;
            EngineEventBus.CardRenderProgress -= OnCardRenderProgress;
            EngineEventBus.CardRenderComplete -= OnCardRenderComplete;
            EngineEventBus.CardRenderFailed -= OnCardRenderFailed;
        }

        /// <summary>
        /// Sequence of one run: Pending sets the Rendering glow and 0 progress, Progress moves the
        /// bar, Complete pushes it to 1.0 with "Completed", and Failed switches the glow to Error.
        /// </summary>
        private void OnCardRenderPending(Guid cardId)
        {
            // The bus broadcasts for all cards, so only events whose id matches this card go
            // further.
            if (cardId != CardId) return;

            try
            {
                // The visual is cleared before Data.BeginRendering so the progress bar starts again
                // from zero rather than from the last run's value.
                _view?.ResetRenderVisual();
                Data.BeginRendering();

                _view?.SetGlowState(ObdemexCardGlowState.Rendering);
                _view?.UpdateRenderProgressAnimated(0.0, "Starting");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[RENDER] Failed to enter rendering state | Card={CardId}", CardId);
            }
        }

        private void OnCardRenderProgress(Guid cardId, double progress, string stage)
        {
            if (cardId != CardId) return;

            try { _view?.UpdateRenderProgressAnimated(progress, stage); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "[RENDER_PROGRESS_UI_FAIL] Card={CardId}", CardId); }
        }

        private void OnCardRenderComplete(Guid cardId)
        {
            if (cardId != CardId) return;

            try
            {
                // Completion only fills the bar; this method neither changes the glow nor calls
                // anything on Data.
                _view?.UpdateRenderProgressAnimated(1.0, "Completed");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[RENDER] Failed to complete render visuals | Card={CardId}", CardId);
            }
        }

        private void OnCardRenderFailed(Guid cardId)
        {
            if (cardId != CardId) return;

            // A failure only changes the glow and leaves the bar where the last progress event put
            // it.
            try { _view?.SetGlowState(ObdemexCardGlowState.Error); }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[RENDER] Failed to fail render visuals | Card={CardId}", CardId);
            }
        }

        /// <summary>
        /// 🎯 طلب التركيز الرسمي على البطاقة
        /// </summary>
        public void RequestFocus()
        {
            try
            {
                // Focus is stored in the context hub first and then broadcast on the bus, where
                // ObdemexCardFocusEffectController dims the other registered cards.
                _context.Focus.SetFocus(Data.Id);
                EngineEventBus.RaiseCardFocusRequested(Data.Id);
                Serilog.Log.Information("🎯 Card Focus | Id={Id} | Key={Key}", Data.Id, Data.UniqueKey);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "❌ Focus request failed | Id={Id} | Key={Key}", Data.Id, Data.UniqueKey);
            }
        }

        /// <summary>
        /// ✏️ طلب الدخول في وضع التحرير
        /// </summary>
        public void RequestEdit()
        {
            try
            {
                string denialReason;
                // The license check runs before any edit state changes; on denial the reason is
                // logged and shown as a toast, and neither the edit context nor VisualEventRouter
                // is touched.
                if (!LicenseService.Instance.CanEditCard(Data.Id, out denialReason))
                {
                    Serilog.Log.Warning("[CARD_EDIT_BLOCKED_BY_LICENSE] Card={CardId} Reason={Reason}", Data.Id, denialReason);
                    UiFeedback.Toast(denialReason);
                    return;
                }

                _context.Edit.BeginEdit(Data.Id);
                VisualEventRouter.OnCardEdit(Data.Id);
                Serilog.Log.Information("✏️ Card Edit | Id={Id} | Key={Key}", Data.Id, Data.UniqueKey);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "❌ Edit request failed | Id={Id} | Key={Key}", Data.Id, Data.UniqueKey);
            }
        }

        /// <summary>
        /// 🎬 طلب المعالجة/التصدير للبطاقة
        /// </summary>
        public async Task RequestRenderAsync()
        {
            try
            {
                if (Data == null)
                    return;

                // The data is registered again before the request is raised, so the card is in
                // GlobalCardStorage even if AttachView was never called.
                GlobalCardStorage.Register(Data);

                Serilog.Log.Information("[RENDER_REQUEST_UI] Enqueue render | Card={CardId}", Data.Id);

                // Request the render through the EngineEventBus.
                EngineEventBus.RaiseRenderRequested(Data.Id);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[RENDER_REQUEST_UI_FAIL] Card={CardId}", CardId);
            }

            // Nothing above is awaited; the method only raises the request on the bus, and the
            // outcome arrives later through the render events handled above.
            await Task.CompletedTask;
        }

        /// <summary>
        /// ♻️ طلب إعادة الضبط
        /// </summary>
        public void RequestReset()
        {
            try
            {
                // Edit mode for this card ends before focus is cleared; ClearFocus is called
                // without an id, so that step is not tied to this card.
                _context.Edit.EndEdit(Data.Id);
                _context.Focus.ClearFocus();
                Serilog.Log.Information("♻️ Card Reset | Id={Id} | Key={Key}", Data.Id, Data.UniqueKey);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "❌ Reset request failed | Id={Id} | Key={Key}", Data.Id, Data.UniqueKey);
            }
        }
        public void NextSlide()
        {
            try
            {
                // An empty slide list returns early, which also keeps the modulo below from
                // dividing by zero.
                if (Data.Slides.Count == 0) return;

                // The index wraps past the end: with 3 slides, index 2 becomes (2 + 1) % 3 = 0.
                Data.CurrentSlideIndex =
                    (Data.CurrentSlideIndex + 1) % Data.Slides.Count;

                // Listeners receive the new index after it has been stored on Data.
                RalmeDor.Core.Infrastructure.EngineEventBus.RaiseCardSlideChanged(
                    Data.Id,
                    Data.CurrentSlideIndex);

                Serilog.Log.Information(
                    "[SLIDE_NEXT] Card {CardId} → Index {Index}",
                    Data.Id,
                    Data.CurrentSlideIndex);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[SLIDE_NEXT_FAIL] Card {CardId}",
                    Data.Id);
            }
        }

        public void PrevSlide()
        {
            try
            {
                if (Data.Slides.Count == 0) return;

                // Count is added before the modulo because C# % keeps the sign of the left
                // operand: with 3 slides, index 0 gives (0 - 1 + 3) % 3 = 2 instead of -1.
                Data.CurrentSlideIndex =
                    (Data.CurrentSlideIndex - 1 + Data.Slides.Count) % Data.Slides.Count;

                RalmeDor.Core.Infrastructure.EngineEventBus.RaiseCardSlideChanged(
                    Data.Id,
                    Data.CurrentSlideIndex);

                Serilog.Log.Information(
                    "[SLIDE_PREV] Card {CardId} → Index {Index}",
                    Data.Id,
                    Data.CurrentSlideIndex);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex,
                    "[SLIDE_PREV_FAIL] Card {CardId}",
                    Data.Id);
            }
        }
    }
}
