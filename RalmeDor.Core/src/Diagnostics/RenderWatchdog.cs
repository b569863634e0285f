/*
 * Subscribes static handlers to EngineEventBus and ObdemexCardData events and turns each event
 * into a one-line text record. Initialize and Shutdown are paired through _initialized: a second
 * Initialize does nothing, and Shutdown only unhooks after an Initialize. Each subscription goes
 * through its own TryHook, so one failing hook does not stop the rest. LogToFile classifies a
 * message by its bracketed tag, stamps it with local time and an icon, and enqueues it on an
 * in-memory concurrent queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Infrastructure;



namespace RalmeDor.Core.Diagnostics
{
    public static class RenderWatchdog
    {
        /// <summary>
        /// Set by Initialize and cleared by Shutdown, so handlers are attached at most once between
        /// the two calls.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// A concurrent queue lets handlers raised on different threads enqueue records without
        /// taking a lock.
        /// </summary>
        private static readonly ConcurrentQueue<string> _eventBuffer = new();
        private static readonly object _stateLock = new();

        // === LOG CATEGORY COLORS ===
        private static readonly Dictionary<string, string> _categoryColors = new()
        {
            { "STAGE", "#33B5E5" },
            { "CARD", "#AA66CC" },
            { "SLIDE", "#99CC00" },
            { "EFFECT", "#FFBB33" },
            { "RENDER", "#FF4444" },
            { "AUDIO", "#0099CC" },
            { "DROP", "#66FFFF" },
            { "UI", "#CCCCCC" }
        };

        /// <summary>
        /// Keys match the category names DetectCategory returns; a category without an entry gets
        /// an empty icon.
        /// </summary>
        private static readonly Dictionary<string, string> _categoryIcons = new()
        {
            { "STAGE", "🎬" },
            { "CARD", "🃏" },
            { "SLIDE", "🖼️" },
            { "EFFECT", "✨" },
            { "RENDER", "🧩" },
            { "AUDIO", "🎵" },
            { "DROP", "📂" },
            { "UI", "🖱️" }
        };

        public static void Initialize()
        {
            if (_initialized) return;
            // The flag is set before any hook runs, so a failed hook still leaves the watchdog
            // marked as initialized and a second Initialize will not retry it.
            _initialized = true;

            try
            {
                Serilog.Log.Information("[WATCHDOG_INIT] Render+Engine Watchdog Active");
                LogToFile("=== WATCHDOG START ===");

                // Each lambda performs one subscription, so an exception thrown while attaching
                // one handler is logged and the remaining hooks still run.
                TryHook(() => EngineEventBus.CardRenderStarted += OnCardRenderStarted);
                TryHook(() => EngineEventBus.CardRenderCompleted += OnCardRenderCompleted);
                TryHook(() => EngineEventBus.CardRenderFailed += OnCardRenderFailed);
                TryHook(() => ObdemexCardData.OnSlideAdded += OnSlideAdded);
                TryHook(() => ObdemexCardData.OnSlideRemoved += OnSlideRemoved);
                TryHook(() => EngineEventBus.StageIdle += OnStageIdle);
                TryHook(() => EngineEventBus.StageFocusChanged += OnStageFocusChanged);
                TryHook(() => EngineEventBus.EffectChanged += OnEffectChanged);
                TryHook(() => EngineEventBus.DropCompleted += OnDropCompleted);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[WATCHDOG_INIT_FAIL] Phase=Initialize Hooks=EngineEventBus/ObdemexCardData");
            }
        }

        public static void Shutdown()
        {
            if (!_initialized) return;
            // Cleared before unhooking, so a Shutdown that throws partway is not retried by a
            // later Shutdown call.
            _initialized = false;
            try
            {
                // All removals share one try block, so if one throws, the handlers after it stay
                // attached.
                EngineEventBus.CardRenderStarted -= OnCardRenderStarted;
                EngineEventBus.CardRenderCompleted -= OnCardRenderCompleted;
                EngineEventBus.CardRenderFailed -= OnCardRenderFailed;
                ObdemexCardData.OnSlideAdded -= OnSlideAdded;
                ObdemexCardData.OnSlideRemoved -= OnSlideRemoved;
                EngineEventBus.StageIdle -= OnStageIdle;
                EngineEventBus.StageFocusChanged -= OnStageFocusChanged;
                EngineEventBus.EffectChanged -= OnEffectChanged;
                EngineEventBus.DropCompleted -= OnDropCompleted;
                // The stop marker is queued only when every unhook line has completed.
                LogToFile("=== WATCHDOG STOP ===");
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[WATCHDOG_SHUTDOWN_FAIL] Phase=Shutdown Unhooking=EngineEventBus/ObdemexCardData");
            }
        }

        // ================================================================
        // === EVENT HANDLERS (lightweight, non-blocking)
        // ================================================================

        private static void OnCardRenderStarted(Guid cardId) => LogToFile($"[CARD_RENDER_START] {cardId}");
        private static void OnCardRenderCompleted(Guid cardId) => LogToFile($"[CARD_RENDER_COMPLETE] {cardId}");
        private static void OnCardRenderFailed(Guid cardId) => LogToFile($"[CARD_RENDER_FAIL] {cardId}");
        /// <summary>
        /// A null media value is shown as "-" and null text counts as length 0, so the record is
        /// still built when slide content is missing.
        /// </summary>
        private static void OnSlideAdded(Guid cardId, int index, string media, string text)
            => LogToFile($"[SLIDE_ADDED] {cardId} idx={index} media={media ?? "-"} textlen={text?.Length ?? 0}");
        private static void OnSlideRemoved(Guid cardId, int index)
            => LogToFile($"[SLIDE_REMOVED] {cardId} idx={index}");
        /// <summary>
        /// Path.GetFileName keeps only the file name of the temporary segment, which keeps the
        /// record short.
        /// </summary>
        private static void OnSegmentStarted(Guid cardId, int slideIndex, string tempFile)
            => LogToFile($"[SEGMENT_START] {cardId} slide={slideIndex} temp={Path.GetFileName(tempFile)}");
        private static void OnSegmentCompleted(Guid cardId, int slideIndex, string tempFile)
        {
            // Size stays 0 when the file cannot be read, so size=0 can mean either an empty file
            // or a failed lookup; the warning log tells the two apart.
            long size = 0;
            try { size = new FileInfo(tempFile).Length; }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[WATCHDOG_SEGMENT_SIZE_FAIL] Card={CardId} Slide={SlideIndex} TempFile={TempFile}", cardId, slideIndex, tempFile);
            }
            LogToFile($"[SEGMENT_DONE] {cardId} slide={slideIndex} size={size}");
        }

        private static void OnConcatCompleted(Guid cardId, string output) => LogToFile($"[CONCAT_DONE] {cardId} output={Path.GetFileName(output)}");
        private static void OnStageIdle() => LogToFile("[STAGE_IDLE]");
        private static void OnStageFocusChanged(Guid cardId) => LogToFile($"[STAGE_FOCUS] {cardId}");
        private static void OnEffectChanged(Guid cardId, string effect) => LogToFile($"[EFFECT_APPLIED] {cardId} effect={effect}");
        private static void OnDropCompleted(int count) => LogToFile($"[DROP_COMPLETE] cards={count}");

        // ================================================================
        // === CORE RECORD
        // ================================================================

        public static void LogToFile(string message)
        {
            try
            {
                // A null message makes DetectCategory throw, and the catch below turns that into a
                // warning instead of an exception for the caller.
                string category = DetectCategory(message);
                string icon = _categoryIcons.ContainsKey(category) ? _categoryIcons[category] : "";
                string color = _categoryColors.ContainsKey(category) ? _categoryColors[category] : "#FFFFFF";

                // Example record: "14:03:07.125 [CARD] 🃏 [CARD_RENDER_START] <guid>", built with
                // local time to the millisecond.
                string formatted = $"{DateTime.Now:HH:mm:ss.fff} [{category}] {icon} {message}";
                _eventBuffer.Enqueue(formatted);
            }
            catch (Exception ex)
            {
                // Only the first 120 characters of the message are logged, so a very long message
                // does not flood the log.
                Serilog.Log.Warning(ex, "[WATCHDOG_WRITE_FAIL] MessagePreview={Message}", message?.Length > 120 ? message.Substring(0, 120) : message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so a message containing both
        /// "[EFFECT_" and "[CARD_" is classed as EFFECT. SEGMENT and CONCAT tags fall under RENDER,
        /// and any message without a known tag falls back to UI.
        /// </summary>
        private static string DetectCategory(string msg)
        {
            if (msg.Contains("[EFFECT_")) return "EFFECT";
            if (msg.Contains("[STAGE_")) return "STAGE";
            if (msg.Contains("[SLIDE_")) return "SLIDE";
            if (msg.Contains("[CARD_")) return "CARD";
            if (msg.Contains("[RENDER_") || msg.Contains("[SEGMENT_") || msg.Contains("[CONCAT_")) return "RENDER";
            if (msg.Contains("[DROP_")) return "DROP";
            if (msg.Contains("[AUDIO_")) return "AUDIO";
            return "UI";
        }

        public static void DumpQueue()
        {
        }

        /// <summary>
        /// The logged name is the name of the method behind the delegate passed in, not the name of
        /// the event.
        /// </summary>
        private static void TryHook(Action hook)
        {
            try
            {
                hook();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[WATCHDOG_HOOK_FAIL] HookAction={Action}", hook?.Method?.Name ?? "unknown");
            }
        }
    }
}
