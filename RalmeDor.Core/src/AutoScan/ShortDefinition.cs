/*
 * Mutable model of one short: text content, media file paths, source locations and a validity
 * state with a list of issue messages. MarkValid and AddIssue are the only members shown that
 * change IsValid, and both stamp LastUpdatedAt in UTC.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.AutoScan
{
    public class ShortDefinition
    {
        /// <summary>
        /// Defaults to a new GUID in "N" format, 32 hex digits without hyphens, so each instance
        /// gets a fresh id unless one is assigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Title { get; set; }
        public string Description { get; set; }
        public string Playlist { get; set; }
        public List<string> Tags { get; set; } = new();

        // --- Hook Text + Media references ---
        public string HookText { get; set; }
        public string VideoPath { get; set; }
        public string CardKind { get; set; }
        public VideoStoryCardData VideoStory { get; set; }
        public string AudioPath { get; set; }

        // --- Content Parts ---
        public List<string> Facts { get; set; } = new();
        public List<string> ImagePaths { get; set; } = new();

        // --- Source meta ---
        public string SourceFolder { get; set; }
        public string SourceScriptPath { get; set; }
        public string VisualEffect { get; set; }

        // --- Validation / Consistency ---
        public bool IsValid { get; set; }
        public List<string> Issues { get; set; } = new();

        // --- Tracking ---
        public DateTime DiscoveredAt { get; set; } = DateTime.UtcNow;
        public DateTime LastUpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Requires at least one fact and at least one image; title, tags, video and audio do not
        /// count toward this.
        /// </summary>
        public bool HasMinimumContent =>
            Facts.Count > 0 && ImagePaths.Count > 0;

        /// <summary>
        /// Clears earlier issues, so a definition that failed before and is then marked valid keeps
        /// no stale messages.
        /// </summary>
        public void MarkValid()
        {
            IsValid = true;
            Issues.Clear();
            LastUpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Blank or null messages are not recorded, yet the definition is still marked invalid.
        /// </summary>
        public void AddIssue(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                Issues.Add(message);

            IsValid = false;
            LastUpdatedAt = DateTime.UtcNow;
        }
    }
}
