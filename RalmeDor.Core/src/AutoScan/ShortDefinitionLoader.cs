/*
 * Turns a folder tree into short definitions, with each immediate subfolder of a root loaded as
 * one short. LoadSingle tries a JSON file or the sorted script*.txt files in the order set by its
 * preferJson argument, falls through to the other format when a loader returns null, and ends in a
 * title-only fallback. Both loaders and the fallback run AttachMedia to scan the folder for
 * images, video and audio, then set validity through MarkValid or AddIssue. Errors are logged
 * through Serilog and turned into null results, so one broken folder does not stop a batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Serilog;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.AutoScan
{
    public class ShortDefinitionLoader
    {
        public bool PreferJson { get; set; } = true;

        /// <summary>
        /// Extensions are matched after lowercasing, so .PNG or .Jpg files count as well.
        /// </summary>
        private static readonly string[] SupportedImageExtensions = { ".png", ".jpg", ".jpeg", ".webp" };
        private static readonly string[] SupportedVideoExtensions = { ".mp4", ".mov", ".mkv" };

        /// <summary>
        /// Returns a batch even when the root is missing or scanning throws; Shorts then holds
        /// whatever was added before the failure, possibly nothing, and Touch is skipped on an
        /// exception.
        /// </summary>
        public ShortBatchDefinition LoadBatchFromFolder(string rootFolder, bool preferJson)
        {
            var batch = new ShortBatchDefinition { RootFolder = rootFolder };

            try
            {
                if (!Directory.Exists(rootFolder))
                {
                    Log.Warning("[AUTOSCAN_LOADER] Root folder not found: {Folder}", rootFolder);
                    return batch;
                }

                // Only direct subdirectories are visited; folders nested below them are not loaded
                // as separate shorts.
                var objectFolders = Directory.GetDirectories(rootFolder);

                foreach (var folder in objectFolders)
                {
                    // LoadSingle returns null only for a missing folder or an exception, so most
                    // folders yield a definition, valid or not.
                    var def = LoadSingle(folder, preferJson);
                    if (def != null)
                        batch.Shorts.Add(def);
                }

                batch.Touch();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUTOSCAN_LOADER] Error while scanning root folder {Folder}", rootFolder);
            }

            return batch;
        }

        /// <summary>
        /// Tries the preferred format first and the other second; the first non-null result wins
        /// even if it was marked invalid, and only when both give null does the fallback run.
        /// </summary>
        public ShortDefinition LoadSingle(string folder, bool preferJson)
        {
            try
            {
                if (!Directory.Exists(folder))
                    return null;

                // Detect known package files in the folder
                string jsonPath = Directory.GetFiles(folder, "*.json").FirstOrDefault();
                // The jsonPath above is whichever *.json file comes first, whatever its name; at
                // most one JSON file per folder is read.
                List<string> txtPaths = new();
                try
                {
                    // Sort key: script.txt gets 0, a number between "script" and ".txt" is used as
                    // is, and any other name gets 1000, with the name breaking ties. Example:
                    // script.txt, script2.txt, script10.txt and script_intro.txt load in that
                    // order (keys 0, 2, 10, 1000), whereas plain text order would put script10
                    // before script2.
                    txtPaths = Directory
                        .GetFiles(folder, "*.txt")
                        .Select(path => new
                        {
                            Path = path,
                            Name = Path.GetFileName(path)
                        })
                        .Where(x => x.Name.StartsWith("script", StringComparison.OrdinalIgnoreCase)
                            && x.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        .Select(x => new
                        {
                            x.Path,
                            x.Name,
                            Index = x.Name.Equals("script.txt", StringComparison.OrdinalIgnoreCase)
                                ? 0
                                : (int.TryParse(x.Name.Substring("script".Length, x.Name.Length - "script".Length - ".txt".Length), out var parsed) ? parsed : 1000)
                        })
                        .OrderBy(x => x.Index)
                        .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(x => x.Path)
                        .ToList();
                }
                catch (Exception detectEx)
                {
                    Log.Warning(detectEx, "[AUTOSCAN_LOADER] Failed to enumerate script*.txt files in {Folder}", folder);
                    // Partial results are dropped, so the folder is then handled as if it had no
                    // script files.
                    txtPaths.Clear();
                }

                // An invalid JSON definition is still non-null, so when JSON is preferred it is
                // returned and the TXT scripts are never tried.
                if (preferJson)
                {
                    if (jsonPath != null)
                    {
                        var jsonScript = LoadFromJson(jsonPath, folder);
                        if (jsonScript != null)
                            return jsonScript;
                    }

                    if (txtPaths.Count > 0)
                    {
                        var txtScript = LoadFromTxt(txtPaths, folder);
                        if (txtScript != null)
                            return txtScript;
                    }
                }
                else
                {
                    if (txtPaths.Count > 0)
                    {
                        var txtScript = LoadFromTxt(txtPaths, folder);
                        if (txtScript != null)
                            return txtScript;
                    }

                    if (jsonPath != null)
                    {
                        var jsonScript = LoadFromJson(jsonPath, folder);
                        if (jsonScript != null)
                            return jsonScript;
                    }
                }

                // Fallback
                return CreateFallbackDefinition(folder);
            }
            catch (Exception ex)
            {
                // Returning null here makes LoadBatchFromFolder leave this folder out of the
                // batch.
                Log.Error(ex, "[AUTOSCAN_LOADER] Failed to load short in folder {Folder}", folder);
                return null;
            }
        }

        /// <summary>
        /// Deserializes with default JsonSerializer options, so JSON property names must match the
        /// ShortDefinition property names exactly, including case.
        /// </summary>
        private ShortDefinition LoadFromJson(string jsonPath, string folder)
        {
            try
            {
                var raw = File.ReadAllText(jsonPath);
                var def = JsonSerializer.Deserialize<ShortDefinition>(raw);

                if (def == null)
                {
                    Log.Warning("[AUTOSCAN_JSON] JSON returned null in {Json}", jsonPath);
                    return null;
                }

                // Source paths and media are set after parsing, so any SourceFolder,
                // SourceScriptPath, ImagePaths, VideoPath or AudioPath values in the JSON are
                // overwritten.
                def.SourceFolder = folder;
                def.SourceScriptPath = jsonPath;
                AttachMedia(def, folder);

                // VideoStory cards need at least one clip and skip the fact-and-image check;
                // CardKind is trimmed and compared ignoring case, so " videostory " also
                // qualifies.
                if (string.Equals(def.CardKind?.Trim(), "VideoStory", StringComparison.OrdinalIgnoreCase))
                {
                    if (def.VideoStory != null && def.VideoStory.Clips != null && def.VideoStory.Clips.Count > 0)
                        def.MarkValid();
                    else
                        def.AddIssue("VideoStory JSON lacks minimum content: need at least 1 clip in VideoStory.Clips");
                }
                else if (def.HasMinimumContent)
                {
                    def.MarkValid();
                }
                else
                {
                    def.AddIssue("JSON lacks minimum content: need at least 1 fact + 1 image");
                }

                Log.Information("[AUTOSCAN_JSON] Loaded JSON short: {Json}", jsonPath);
                return def;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUTOSCAN_JSON] Failed to parse JSON file {Json}", jsonPath);
                return null;
            }
        }

        /// <summary>
        /// Reads the files in the given order, trims every line and drops blank ones, then parses
        /// the merged lines as one script. Missing or unreadable files are logged and skipped; null
        /// comes back only when no line survives or an unexpected error occurs.
        /// </summary>
        private ShortDefinition LoadFromTxt(List<string> txtPaths, string folder)
        {
            try
            {
                if (txtPaths == null || txtPaths.Count == 0)
                    return null;

                var mergedLines = new List<string>();
                foreach (var txtPath in txtPaths)
                {
                    if (string.IsNullOrWhiteSpace(txtPath))
                        continue;

                    try
                    {
                        if (!File.Exists(txtPath))
                        {
                            Log.Warning("[AUTOSCAN_TXT] Script file missing: {Txt}", txtPath);
                            continue;
                        }

                        var lines = File.ReadAllLines(txtPath)
                            .Select(l => l.Trim())
                            .Where(l => !string.IsNullOrWhiteSpace(l))
                            .ToList();

                        if (lines.Count == 0)
                            continue;

                        mergedLines.AddRange(lines);
                    }
                    catch (Exception fileEx)
                    {
                        Log.Warning(fileEx, "[AUTOSCAN_TXT] Failed to read TXT file {Txt}", txtPath);
                    }
                }

                if (mergedLines.Count == 0)
                    return null;

                // SourceScriptPath is the first non-blank path, which after the sort in LoadSingle
                // is script.txt when that file exists.
                var def = new ShortDefinition
                {
                    SourceFolder = folder,
                    SourceScriptPath = txtPaths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p))
                };

                ParseTxtWithHeuristics(def, mergedLines);
                AttachMedia(def, folder);

                // Parsed facts and the images from AttachMedia must both be in place before this
                // check, since HasMinimumContent needs both.
                if (def.HasMinimumContent)
                {
                    def.MarkValid();
                }
                else
                {
                    def.AddIssue("TXT lacks minimum content: need at least 1 fact + 1 image");
                }

                Log.Information("[AUTOSCAN_TXT] Loaded TXT short: Files={Count} Primary={Txt}", txtPaths.Count, def.SourceScriptPath);
                return def;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUTOSCAN_TXT] Failed to parse TXT files in folder {Folder}", folder);
                return null;
            }
        }

        /// <summary>
        /// Parses script lines:
        /// - A leading "HOOK:" line => HookText
        /// - Section headings (Fakten, Titel, Beschreibung, Tags, Playlist) route the following lines
        /// - Lines before any heading => Facts
        /// - Missing title falls back to the folder name
        /// </summary>
        private void ParseTxtWithHeuristics(ShortDefinition def, List<string> lines)
        {
            // currentSection stays null until the first heading; after that it only ever changes
            // to another heading name.
            string currentSection = null;
            bool sectionDetected = false;
            bool headerMetadataConsumed = false;

            foreach (var raw in lines)
            {
                // Only the first non-empty line may be a HOOK line; any later "HOOK:" line is
                // ordinary content. Example: "HOOK: Did you know?" sets HookText to "Did you
                // know?", while a bare "HOOK:" leaves HookText unset but still uses up the header
                // slot.
                if (!headerMetadataConsumed)
                {
                    var trimmed = raw.Trim();
                    if (trimmed.Length == 0)
                        continue;

                    if (trimmed.StartsWith("HOOK:", StringComparison.OrdinalIgnoreCase))
                    {
                        var hook = trimmed.Substring("HOOK:".Length).Trim();
                        if (!string.IsNullOrWhiteSpace(hook))
                            def.HookText = hook;
                        headerMetadataConsumed = true;
                        continue;
                    }

                    // A first line that is not a hook falls through to heading detection below.
                    // Headings match only as whole lines, ignoring case, so "Fakten: one" is not a
                    // heading and goes to the current section as content.
                    headerMetadataConsumed = true;
                }

                // detect headings
                if (raw.Equals("Fakten:", StringComparison.OrdinalIgnoreCase))
                { sectionDetected = true; currentSection = "facts"; }
                else if (raw.Equals("Titel:", StringComparison.OrdinalIgnoreCase))
                { sectionDetected = true; currentSection = "title"; }
                else if (raw.Equals("Beschreibung:", StringComparison.OrdinalIgnoreCase))
                { sectionDetected = true; currentSection = "description"; }
                else if (raw.Equals("Tags:", StringComparison.OrdinalIgnoreCase))
                { sectionDetected = true; currentSection = "tags"; }
                else if (raw.Equals("Playlist:", StringComparison.OrdinalIgnoreCase))
                { sectionDetected = true; currentSection = "playlist"; }
                else
                {
                    // Assign to detected section
                    switch (currentSection)
                    {
                        case "facts":
                            def.Facts.Add(raw);
                            break;

                        case "title":
                            // The first line after Titel: becomes the title and later ones are
                            // appended to Description with newlines. Example: "Titel:", "Moon",
                            // "Extra" gives Title "Moon" and Description "Extra".
                            if (def.Title == null) def.Title = raw;
                            else def.Description += (def.Description == null ? "" : "\n") + raw;
                            break;

                        case "description":
                            // Lines accumulate with newline separators, after any text already
                            // spilled into Description from the title section.
                            def.Description = (def.Description == null ? "" : def.Description + "\n") + raw;
                            break;

                        case "tags":
                            // One line may hold several tags; "a, b,,c" adds a, b and c, because
                            // empty pieces are removed and the rest are trimmed.
                            def.Tags.AddRange(
                                raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                   .Select(t => t.Trim())
                            );
                            break;

                        case "playlist":
                            // Each line overwrites the last, so only the final playlist line is
                            // kept.
                            def.Playlist = raw;
                            break;

                        // Lines before any heading become facts, so a script with no headings at
                        // all is read entirely as facts.
                        default:
                            if (!sectionDetected)
                                def.Facts.Add(raw);
                            else
                                GuessSection(def, raw);
                            break;
                    }
                }
            }

            // Without a Titel: section, the title is the folder's last path segment; a folder
            // named moon_facts gives the title moon_facts.
            if (string.IsNullOrWhiteSpace(def.Title))
            {
                def.Title = Path.GetFileName(def.SourceFolder);
            }
        }

        /// <summary>
        /// Attempts to guess what a line means if it belongs to no known section.
        /// </summary>
        private void GuessSection(ShortDefinition def, string line)
        {
            // Short line while no title is set => Title
            if (line.Length < 70 && def.Title == null)
            {
                def.Title = line;
                return;
            }

            // Comma => Tags
            if (line.Contains(","))
            {
                def.Tags.AddRange(
                    line.Split(',')
                        .Select(t => t.Trim())
                        .Where(t => t.Length > 0)
                );
                return;
            }

            // Otherwise => Fact
            def.Facts.Add(line);
        }

        /// <summary>
        /// Scans only the folder itself, not subfolders, and reassigns ImagePaths, VideoPath and
        /// AudioPath on every call; VideoPath and AudioPath become null when no matching file
        /// exists. Video and audio take the first match in the unsorted order Directory.GetFiles
        /// returns.
        /// </summary>
        private void AttachMedia(ShortDefinition def, string folder)
        {
            // -------------------------------------
            // Images
            // -------------------------------------
            var files = Directory.GetFiles(folder);

            // Images are sorted by full path with the default string comparison, so img10.png
            // comes before img2.png.
            def.ImagePaths = files
                .Where(f => SupportedImageExtensions.Contains(Path.GetExtension(f).ToLower()))
                .OrderBy(f => f)
                .ToList();

            // -------------------------------------
            // Video
            // -------------------------------------
            def.VideoPath = files
                .FirstOrDefault(f => SupportedVideoExtensions.Contains(Path.GetExtension(f).ToLower()));

            // -------------------------------------
            // Audio (mp3 or wav)
            // -------------------------------------
            def.AudioPath = files
                .FirstOrDefault(f =>
                    Path.GetExtension(f).Equals(".mp3", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(f).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                );

        }

        /// <summary>
        /// Facts stays empty here, so HasMinimumContent is false and the definition always ends up
        /// invalid with an issue. It is still returned, so the folder still appears in the batch.
        /// </summary>
        private ShortDefinition CreateFallbackDefinition(string folder)
        {
            var def = new ShortDefinition
            {
                SourceFolder = folder,
                Title = Path.GetFileName(folder)
            };

            AttachMedia(def, folder);

            if (def.HasMinimumContent)
                def.MarkValid();
            else
                def.AddIssue("Fallback definition has too little content.");

            Log.Warning("[AUTOSCAN_FALLBACK] Fallback short created for folder {Folder}", folder);
            return def;
        }
    }
}
