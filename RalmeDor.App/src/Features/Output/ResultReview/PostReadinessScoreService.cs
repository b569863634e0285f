/*
 * Rates how ready a rendered Short is for posting, on a 0–100 scale built from six weighted
 * categories: video 25, captions 15, metadata 20, cover 15, post kit 15 and proof 10. Evaluate
 * calls one scorer per category in a fixed order. Each scorer checks the draft's paths on disk or
 * the option flags, returns points and appends messages to highlight and warning lists shared by
 * all of them. Add clamps each category to its weight, the category scores are summed, and the sum
 * picks a grade and summary text. The upload line depends only on the YouTube options, not on the
 * score.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Features.Output.ResultReview
{
    public static class PostReadinessScoreService
    {
        /// <summary>
        /// A null draft returns score 0 before any file check runs. Example: MP4 present gives 25,
        /// an SRT file gives 15, a 30-character title with a 10-character description and 4 tags
        /// gives 8+3+5=16, cover frames only gives 7, an existing pack folder gives 15 and no proof
        /// gives 0. The total is 78, graded Almost ready.
        /// </summary>
        public static PostReadinessScoreResult Evaluate(PublishDraft draft, PostReadinessScoreOptions? options = null)
        {
            // Null options become a default instance, so ScoreProof and BuildUploadSummary can
            // read its members without null checks.
            options ??= new PostReadinessScoreOptions();
            var categories = new List<PostReadinessScoreCategory>();
            // Messages land in these lists in the order the scorers are called below.
            var highlights = new List<string>();
            var warnings = new List<string>();

            if (draft == null)
            {
                // This early exit fills no categories or highlights, and its summary sends the
                // user back to render again or to reopen review.
                return new PostReadinessScoreResult
                {
                    Score = 0,
                    Grade = "Post details missing",
                    Summary = "Publish data is missing. Render again or reopen Publish Review from the finished card.",
                    UploadSummary = "Upload cannot be evaluated yet.",
                    Warnings = new[] { "Post details missing." }
                };
            }

            int video = ScoreVideo(draft, highlights, warnings);
            // A non-MP4 file scores 12, which is below 25, so its label still reads MP4 missing.
            Add(categories, "Video", video, 25, video >= 25 ? "MP4 ready" : "MP4 missing");

            int captions = ScoreCaptions(draft, highlights, warnings);
            // Captions score 15, 5 or 0. The 5 only occurs when no captions exist and the draft is
            // not set to upload captions, which gives the Optional label.
            Add(categories, "Captions", captions, 15, captions >= 15 ? "Captions ready" : captions > 0 ? "Optional" : "Missing");

            int metadata = ScoreMetadata(draft, highlights, warnings);
            // The labels use 18 and 10 as cutoffs inside the 20-point range, so a score of 16
            // reads Needs polish.
            Add(categories, "Metadata", metadata, 20, metadata >= 18 ? "Strong" : metadata >= 10 ? "Needs polish" : "Weak");

            int thumbnail = ScoreThumbnail(draft, highlights, warnings);
            // 7 is the score for cover frames without a chosen cover, so the middle label matches
            // ScoreThumbnail's fallback.
            Add(categories, "Cover", thumbnail, 15, thumbnail >= 15 ? "Cover ready" : thumbnail >= 7 ? "Cover frames ready" : "No cover");

            int creatorPack = ScoreCreatorPack(draft, highlights, warnings);
            Add(categories, "Post Kit", creatorPack, 15, creatorPack >= 15 ? "Prepared" : "Not prepared");

            int proof = ScoreProof(options, highlights, warnings);
            Add(categories, "Proof", proof, 10, proof >= 10 ? "Showcase ready" : proof > 0 ? "Before/after ready" : "No proof clip");

            // Grade and summary use this raw sum, while the returned Score is clamped to 0–100
            // below.
            var score = categories.Sum(x => x.Score);
            var grade = ResolveGrade(score);
            var summary = BuildSummary(score, grade, warnings.Count);
            var uploadSummary = BuildUploadSummary(options);

            return new PostReadinessScoreResult
            {
                Score = Math.Max(0, Math.Min(100, score)),
                Grade = grade,
                Summary = summary,
                UploadSummary = uploadSummary,
                Categories = categories,
                Highlights = highlights.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Warnings = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            };
        }

        private static int ScoreVideo(PublishDraft draft, List<string> highlights, List<string> warnings)
        {
            // Needs both a non-blank path and an existing file, so a path to a deleted render
            // counts as missing.
            if (string.IsNullOrWhiteSpace(draft.OutputVideoPath) || !File.Exists(draft.OutputVideoPath))
            {
                warnings.Add("Final video missing. Render again before posting.");
                return 0;
            }

            // Only the extension is checked; the file's content is not inspected.
            if (!string.Equals(Path.GetExtension(draft.OutputVideoPath), ".mp4", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("Final video is not MP4. YouTube expects an MP4.");
                return 12;
            }

            highlights.Add("Final video is ready.");
            return 25;
        }

        private static int ScoreCaptions(PublishDraft draft, List<string> highlights, List<string> warnings)
        {
            // Any one of four sources is enough: the draft's SRT or VTT paths, or the English SRT
            // or VTT file at the publish pack root.
            var hasSrt = !string.IsNullOrWhiteSpace(draft.CaptionsPath) && File.Exists(draft.CaptionsPath);
            var hasVtt = !string.IsNullOrWhiteSpace(draft.VttCaptionsPath) && File.Exists(draft.VttCaptionsPath);
            var hasPackSrt = HasPackFile(draft, "captions_en.srt");
            var hasPackVtt = HasPackFile(draft, "captions_en.vtt");

            if (hasSrt || hasVtt || hasPackSrt || hasPackVtt)
            {
                highlights.Add("Captions are ready for upload or manual posting.");
                return 15;
            }

            warnings.Add("Captions are missing. Shorts usually perform worse when speech is not readable.");
            // If captions are set to upload but none exist, the category gets nothing; otherwise 5
            // points remain.
            return draft.UploadCaptions ? 0 : 5;
        }

        private static int ScoreMetadata(PublishDraft draft, List<string> highlights, List<string> warnings)
        {
            var score = 0;
            // Null texts become empty and are trimmed, so a whitespace-only title counts as
            // missing.
            var title = draft.SelectedTitle?.Trim() ?? string.Empty;
            var description = draft.SelectedDescription?.Trim() ?? string.Empty;
            var tags = draft.SuggestedTags?.Count ?? 0;

            // A title of 24–100 characters after trimming earns 8. A shorter or longer non-empty
            // title earns 4, with a warning that matches its length.
            if (title.Length is >= 24 and <= 100)
            {
                score += 8;
                highlights.Add("Title length is usable for Shorts.");
            }
            else if (title.Length > 0)
            {
                score += 4;
                warnings.Add(title.Length < 24 ? "Title may be too vague." : "Title is too long for fast mobile scanning.");
            }
            else
            {
                warnings.Add("Title is missing.");
            }

            // Descriptions have no upper limit: 24 or more characters earn 7, and anything shorter
            // but present earns 3.
            if (description.Length >= 24)
            {
                score += 7;
                highlights.Add("Description is prepared.");
            }
            else if (description.Length > 0)
            {
                score += 3;
                warnings.Add("Description is very thin. Add one clear sentence before posting.");
            }
            else
            {
                warnings.Add("Description is missing.");
            }

            // Only the tag count matters, not the content: 3 or more tags earn 5, and 1–2 tags
            // earn 2.
            if (tags >= 3)
            {
                score += 5;
                highlights.Add("Tags are prepared.");
            }
            else if (tags > 0)
            {
                score += 2;
                warnings.Add("Only a few tags are set. Add relevant tags if useful.");
            }
            else
            {
                warnings.Add("Tags are missing. Upload can continue, but the pack is weaker.");
            }

            // The best case is 8+7+5=20, which equals the category's weight.
            return Math.Min(20, score);
        }

        private static int ScoreThumbnail(PublishDraft draft, List<string> highlights, List<string> warnings)
        {
            // A chosen cover file outranks candidate frames and ends the check.
            if (!string.IsNullOrWhiteSpace(draft.ThumbnailPath) && File.Exists(draft.ThumbnailPath))
            {
                highlights.Add("Cover is selected.");
                return 15;
            }

            var candidates = CountThumbnailCandidates(draft);
            if (candidates > 0)
            {
                // Example: 3 images in thumbnail_candidates give the highlight "3 cover frames are
                // available." plus a warning to pick one.
                highlights.Add($"{candidates} cover frames are available.");
                warnings.Add("Choose the strongest cover before posting.");
                return 7;
            }

            warnings.Add("No cover is selected yet.");
            return 0;
        }

        private static int ScoreCreatorPack(PublishDraft draft, List<string> highlights, List<string> warnings)
        {
            // Full points need only an existing pack root directory. The CreatorPack subfolder
            // changes just the highlight wording.
            if (!string.IsNullOrWhiteSpace(draft.LastPublishPackRoot) &&
                Directory.Exists(draft.LastPublishPackRoot))
            {
                var creatorPackPath = Path.Combine(draft.LastPublishPackRoot, "CreatorPack");
                highlights.Add(Directory.Exists(creatorPackPath) ? "Simple Post Kit is ready." : "Post Kit is ready locally.");
                return 15;
            }

            warnings.Add("Post Kit is not prepared yet. Prepare it so manual posting is not a file hunt.");
            return 0;
        }

        private static int ScoreProof(PostReadinessScoreOptions options, List<string> highlights, List<string> warnings)
        {
            // The HasShowcaseClip flag alone is enough. File.Exists returns false for an empty
            // path, so a null clip path falls through to the comparison check.
            if (options.HasShowcaseClip || File.Exists(options.ShowcaseClipPath ?? string.Empty))
            {
                highlights.Add("Before/after showcase clip is exported.");
                return 10;
            }

            // A comparison without an exported clip earns half of the proof points.
            if (options.HasBeforeComparison)
            {
                highlights.Add("Before/after comparison is available in the result window.");
                warnings.Add("Export a showcase clip if you want a shareable proof asset.");
                return 5;
            }

            warnings.Add("No before/after proof source was found.");
            return 0;
        }

        /// <summary>
        /// Clamps into 0..max so a scorer result cannot go above the category's weight or below
        /// zero. The caller computes the label from the unclamped score.
        /// </summary>
        private static void Add(List<PostReadinessScoreCategory> categories, string name, int score, int max, string label)
        {
            categories.Add(new PostReadinessScoreCategory
            {
                Name = name,
                Score = Math.Max(0, Math.Min(max, score)),
                MaxScore = max,
                Label = label
            });
        }

        private static string ResolveGrade(int score)
        {
            // Thresholds are checked from the highest down, so the first match wins; 80 is the
            // line between Almost ready and Ready.
            if (score >= 90) return "Excellent";
            if (score >= 80) return "Ready";
            if (score >= 65) return "Almost ready";
            if (score >= 45) return "Needs polish";
            return "Not ready";
        }

        /// <summary>
        /// The bands follow ResolveGrade's 80, 65 and 45 cutoffs and put the grade text first;
        /// below 45 a fixed message is returned.
        /// </summary>
        private static string BuildSummary(int score, string grade, int warningCount)
        {
            if (score >= 80)
            {
                return $"{grade}. The Short has the core posting assets ready. Review the cover and text before going public.";
            }

            if (score >= 65)
            {
                return $"{grade}. Usable as a draft, but cover, captions or Post Kit still need polish before posting.";
            }

            if (score >= 45)
            {
                return $"{grade}. The video exists, but the post setup is not finished yet.";
            }

            return "Not ready. Fix the blocking basics before upload or manual posting.";
        }

        private static string BuildUploadSummary(PostReadinessScoreOptions options)
        {
            // A connected channel only counts when YouTube is also wanted; without that, manual
            // posting is assumed.
            if (options.WantsYouTube && options.HasConnectedYouTubeChannel)
            {
                return "YouTube upload is connected.";
            }

            if (options.WantsYouTube)
            {
                return "YouTube is not connected. Manual posting should use the Post Kit.";
            }

            return "Manual posting mode. Post Kit is the safest path.";
        }

        /// <summary>
        /// Looks for the file directly at the pack root, not in subfolders.
        /// </summary>
        private static bool HasPackFile(PublishDraft draft, string fileName)
        {
            return !string.IsNullOrWhiteSpace(draft.LastPublishPackRoot) &&
                Directory.Exists(draft.LastPublishPackRoot) &&
                File.Exists(Path.Combine(draft.LastPublishPackRoot, fileName));
        }

        private static int CountThumbnailCandidates(PublishDraft draft)
        {
            // A blank pack root or a missing directory means no candidates.
            if (string.IsNullOrWhiteSpace(draft.LastPublishPackRoot) || !Directory.Exists(draft.LastPublishPackRoot))
            {
                return 0;
            }

            var dir = Path.Combine(draft.LastPublishPackRoot, "thumbnail_candidates");
            if (!Directory.Exists(dir))
            {
                return 0;
            }

            // Any enumeration error, such as denied access, counts as zero candidates instead of
            // failing the evaluation.
            try
            {
                // Only top-level files are enumerated, then filtered by IsImageFile.
                return Directory.EnumerateFiles(dir).Count(IsImageFile);
            }
            catch
            {
                return 0;
            }
        }

        private static bool IsImageFile(string path)
        {
            var ext = Path.GetExtension(path);
            // Matches png, jpg, jpeg and webp ignoring case. A file without an extension yields an
            // empty string and fails every comparison.
            return string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".webp", StringComparison.OrdinalIgnoreCase);
        }
    }
}
