/*
 * Turns a scanned batch of short definitions into card data, one card per valid definition.
 * CreateCards walks the batch and passes each valid entry to CreateCard. CreateCard copies the
 * text and media fields. It then either returns a video-story card with no slides, or builds image
 * slides capped by the number of fact lines, with one video slide as a fallback, and binds the
 * fact lines onto those slides. A failure inside CreateCard is logged and yields null, which
 * CreateCards drops, so one broken definition never aborts the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using RalmeDor.Core;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Services;

namespace RalmeDor.Core.AutoScan
{
    /// <summary>
    /// Converts ShortDefinition → ObdemexCardData suitable for your rendering engine.
    /// </summary>
    public static class AutoScanCardFactory
    {
        public static List<ObdemexCardData> CreateCards(ShortBatchDefinition batch)
        {
            var result = new List<ObdemexCardData>();

            foreach (var def in batch.Shorts)
            {
                // Invalid definitions never reach CreateCard; they are only logged by Id.
                if (!def.IsValid)
                {
                    Log.Warning("[AUTOSCAN_FACTORY] Ignored short '{Id}' due to validation issues", def.Id);
                    continue;
                }

                var card = CreateCard(def);
                // A null card means CreateCard caught and logged an exception, so the returned
                // list can be shorter than batch.Shorts.
                if (card != null)
                    result.Add(card);
            }

            return result;
        }

        /// <summary>
        /// Convert a single ShortDefinition → ObdemexCardData, including mapping ImagePaths/video to Slides.
        /// </summary>
        public static ObdemexCardData? CreateCard(ShortDefinition def)
        {
            try
            {
                // The image and fact lists are copied into new lists, and a null list becomes
                // empty. A null VisualEffect falls back to EpicZoom. Tags are flattened into one
                // comma-separated string; a null Tags makes string.Join throw, which ends in the
                // outer catch and a null card.
                var card = new ObdemexCardData
                {
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    Title = def.Title,
                    HookText = def.HookText,
                    Description = def.Description,
                    Tags = string.Join(",", def.Tags),
                    Playlist = def.Playlist,
                    ImagePaths = new List<string>(def.ImagePaths ?? new List<string>()),
                    AudioPath = def.AudioPath,
                    VideoPath = def.VideoPath,
                    ScriptLines = new List<string>(def.Facts ?? new List<string>()),
                    VisualEffect = def.VisualEffect ?? "EpicZoom",
                    SourceFolder = def.SourceFolder,
                    SourceScriptPath = def.SourceScriptPath
                };

                // CardKind is trimmed and compared ignoring case, so " videostory " selects this
                // branch. A null CardKind counts as empty and goes on to the slide path.
                if ((def.CardKind ?? string.Empty).Trim().Equals("VideoStory", StringComparison.OrdinalIgnoreCase))
                {
                    card.Kind = ObdemexCardKind.VideoStory;
                    // A missing VideoStory payload is replaced with an empty one before Normalize
                    // runs. The card leaves with an empty Slides list, so no image, video or text
                    // binding happens for this kind.
                    card.VideoStory = def.VideoStory ?? new RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData();
                    RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryMigration.Normalize(card.VideoStory);
                    card.Slides = new List<ObdemexSlide>();
                    Log.Information("[AUTOSCAN_VIDEOSTORY_READY] CardId={Id} Clips={Clips} Lines={Lines}", card.Id, card.VideoStory.Clips?.Count ?? 0, card.VideoStory.StoryLines?.Count ?? 0);
                    return card;
                }

                card.Slides ??= new List<ObdemexSlide>();

                // Map ImagePaths → Slides (image-first)
                if (def.ImagePaths != null && def.ImagePaths.Count > 0)
                {
                    // Images are capped at the number of fact lines, so each slide can take one
                    // line: 5 images and 3 facts give the first 3 images. With no facts the cap
                    // becomes int.MaxValue and every image is kept.
                    var maxImages = def.Facts?.Count ?? 0;
                    if (maxImages <= 0)
                        maxImages = int.MaxValue;

                    foreach (var imgPath in def.ImagePaths.Take(maxImages))
                    {
                        // Blank paths are skipped after Take, so a blank among the first N leaves
                        // fewer slides rather than pulling in a later image.
                        if (string.IsNullOrWhiteSpace(imgPath))
                            continue;

                        card.AddSlide(new ObdemexSlide
                        {
                            ImagePath = imgPath,
                            VideoPath = null,
                            Text = null,
                            IsActive = true,
                            DurationSeconds = 0 // auto duration
                        });
                    }
                }

                // If no images, fallback to a single video slide
                if (def.ImagePaths == null || def.ImagePaths.Count == 0)
                {
                    // Only a null or empty image list triggers the video fallback; a list of blank
                    // paths yields no slides at all.
                    if (!string.IsNullOrWhiteSpace(def.VideoPath))
                    {
                        card.AddSlide(new ObdemexSlide
                        {
                            ImagePath = null,
                            VideoPath = def.VideoPath,
                            Text = null,
                            IsActive = true,
                            DurationSeconds = 0
                        });
                    }
                }

                // Bind script lines (def.Facts) onto the visual slides (def.ImagePaths)
                try
                {
                    // Binding needs both lines and slides. Its exceptions are caught here, so a
                    // binding failure still returns the card, just without text.
                    if (def.Facts != null && def.Facts.Count > 0 && card.Slides.Count > 0)
                    {
                        var applied = TextImageBinder.BindTextToSlides(card.Slides, def.Facts, card.Id);
                        Log.Information("[AUTOSCAN_TEXT_BIND_OK] CardId={Id} Slides={Slides} Lines={Lines} Applied={Applied}", card.Id, card.Slides.Count, def.Facts.Count, applied);
                    }
                    else
                    {
                        Log.Information("[AUTOSCAN_TEXT_BIND_SKIP] CardId={Id} Slides={Slides} Lines={Lines}", card.Id, card.Slides.Count, def.Facts?.Count ?? 0);
                    }
                }
                catch (Exception exBind)
                {
                    Log.Error(exBind, "[AUTOSCAN_TEXT_BIND_FAIL] CardId={Id}", card.Id);
                }

                Log.Information("[AUTOSCAN_SLIDES_READY] CardId={Id} Slides={Count}", card.Id, card.Slides.Count);
                Log.Information("[AUTOSCAN_FACTORY] Card created from short {Id}", def.Id);
                return card;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUTOSCAN_FACTORY] Failed to convert ShortDefinition '{Id}' into ObdemexCardData", def.Id);
                return null;
            }
        }
    }
}
