using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RalmeDor.Core.Services;

namespace RalmeDor.Core
{
    /// <summary>
    /// Reads a script as one entry per non-blank line, trimmed, in file order.
    /// </summary>
    public class ScriptLoader
    {
        /// <summary>
        /// Any failure is logged and whatever was collected so far is returned, so an unreadable
        /// file and an empty file both look like an empty list to the caller.
        /// </summary>
        public List<string> LoadScript(string path)
        {
            var sentences = new List<string>();
            try
            {
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var t = raw.Trim();
                    if (!string.IsNullOrWhiteSpace(t)) sentences.Add(t);
                }
            }
            catch (System.Exception ex) { LoggerService.LogError("ScriptLoader", "Failed to load Script", ex); }
            return sentences;
        }

        /// <summary>
        /// Loads facts from each non-blank line in a UTF-8 text file. Each line becomes one Fact.
        /// </summary>
        /// <param name="path">Full path to the .txt text file.</param>
        /// <returns>
        /// <b>Success</b> true = file loaded without exceptions (even when the file is empty or only whitespace).<br/>
        /// <b>Message</b> describes the result on success and explains the failure otherwise.<br/>
        /// <b>Sentences</b> Non-empty, trimmed lines in file order (may be empty list when Success is false).
        /// </returns>
        public (bool Success, List<string> Sentences, string Message) TryLoadScript(string path)
        {
            // The list is created before the try so every failure branch can return the same,
            // possibly partial, list.
            var sentences = new List<string>();

            try
            {
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var t = raw.Trim();
                    if (!string.IsNullOrWhiteSpace(t)) sentences.Add(t);
                }

                // An empty or whitespace-only file still counts as success; only exceptions set
                // Success to false.
                if (sentences.Count == 0)
                    return (true, sentences, "No Facts found (File emptry or only whitespaces.");

                return (true, sentences, $"Loaded {sentences.Count} facts from '{path}'.");
            }
            catch (FileNotFoundException)
            {
                return (false, sentences, $"Script not found'{path}'." );
            }
            catch (UnauthorizedAccessException)
            {
                return (false, sentences, $"Access denied: '{path}'.");
            }
            catch (IOException ex)
            {
                return (false, sentences, $"'I/O Error: {ex.Message}");
            }
            catch (System.Exception ex)
            {
                return (false, sentences, $"unexpected error: {ex.Message}");
            }
        }
    }
}
