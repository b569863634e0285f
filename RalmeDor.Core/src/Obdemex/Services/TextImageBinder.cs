/*
 * Loads a script file and writes its lines onto a deck of slides by position. BindTextFromFile
 * reads the file, lifts an optional leading HOOK: line into the card's HookText through
 * GlobalCardStorage, and drops blank lines. It passes the rest to BindTextToSlides, which pairs
 * line i with slide i. Both return the number of slides whose text actually changed, and both log
 * and return 0 when the slides, the file or the lines are missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using Serilog;

namespace RalmeDor.Core.Obdemex.Services
{
    /// <summary>
    /// Handles deterministic mapping between script lines and generated slides.
    /// </summary>
    public static class TextImageBinder
    {
        public static int BindTextFromFile(IList<ObdemexSlide> slides, string filePath, Guid cardId)
        {
            if (slides == null || slides.Count == 0)
            {
                Log.Warning("[TEXT_BIND_ABORT] No slides available for binding. Card={CardId}", cardId);
                return 0;
            }

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                Log.Warning("[TEXT_BIND_MISSING_FILE] File does not exist. Card={CardId} Path={Path}", cardId, filePath);
                return 0;
            }

            string[] rawLines;
            try
            {
                rawLines = File.ReadAllLines(filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[TEXT_BIND_READ_FAIL] Unable to read script file {Path}. Card={CardId}", filePath, cardId);
                return 0;
            }

            var normalized = new List<string>(rawLines.Length);
            // Stays false only while leading blank lines are skipped. The first non-blank line
            // sets it, so a HOOK: prefix is recognised solely on that first line and is ordinary
            // text anywhere later.
            bool scriptContentStarted = false;

            foreach (var rawLine in rawLines)
            {
                if (!scriptContentStarted)
                {
                    var trimmed = rawLine.Trim();
                    if (trimmed.Length == 0) continue; // skip leading blanks

                    if (trimmed.StartsWith("HOOK:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Substring(5) drops the five characters of the prefix: for "  HOOK: Watch
                        // this" the trimmed line is "HOOK: Watch this" and hookValue is "Watch
                        // this".
                        string hookValue = trimmed.Substring(5).Trim();
                        if (!string.IsNullOrWhiteSpace(hookValue))
                        {
                            var card = GlobalCardStorage.Get(cardId);
                            if (card != null)
                            {
                                card.HookText = hookValue;
                                Log.Information("[HOOK_SET_FROM_DROP] Card={CardId} HookLen={Len}", cardId, hookValue.Length);
                            }
                            else
                            {
                                Log.Warning("[HOOK_DROP_NO_CARD] Card not found for Hook. Card={CardId}", cardId);
                            }
                        }
                        scriptContentStarted = true;
                        continue; // don't add Hook to visual slides!
                    }

                    scriptContentStarted = true;
                }

                // Blank lines inside the script are dropped as well, so a slide index counts
                // non-blank lines after the hook, not raw file lines; the lines that are kept are
                // added untrimmed.
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    continue;
                }

                normalized.Add(rawLine);
            }

            return BindTextToSlides(slides, normalized, cardId);
        }

        public static int BindTextToSlides(IList<ObdemexSlide> slides, IList<string> lines, Guid cardId)
        {
            if (slides == null || slides.Count == 0)
            {
                Log.Warning("[TEXT_BIND_ABORT] No slides available for binding. Card={CardId}", cardId);
                return 0;
            }

            if (lines == null || lines.Count == 0)
            {
                Log.Warning("[TEXT_BIND_ABORT] No lines provided for binding. Card={CardId}", cardId);
                return 0;
            }

            int applied = 0;
            // Extra slides or extra lines are left alone: with 5 slides and 3 lines, slides 0 to 2
            // are bound and slides 3 and 4 keep their text.
            int safeCount = Math.Min(slides.Count, lines.Count);

            for (int i = 0; i < safeCount; i++)
            {
                string line = lines[i] ?? string.Empty;
                var slide = slides[i];

                if (!string.Equals(slide.Text, line, StringComparison.Ordinal))
                {
                    slide.Text = line;
                    applied++;
                }

                // Set on every paired slide, even when its text already matched, while applied
                // counts only text changes.
                slide.SourceLineIndex = i;
                slide.Confidence = 1.0; // authoritative placement once dropped onto the deck
                Log.Debug("[TEXT_BIND_RESULT] Card={CardId} Slide={Index} Line={LineIndex} TextLen={Len}", cardId, i, i, line.Length);
            }

            Log.Information("[TEXT_BIND_SUMMARY] Card={CardId} Lines={Lines} Slides={Slides} Applied={Applied}", cardId, lines.Count, slides.Count, applied);
            return applied;
        }
    }
}
