using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Serilog;

namespace RalmeDor.Core.Services.TTS
{
    /// <summary>
    /// Hash-based disk cache for per-field ElevenLabs TTS artefacts:
    /// the merged MP3 and its SRT (combined + per-segment). One physical
    /// file per unique (text, voiceId) pair, regardless of how many scenes
    /// reference it.
    ///
    /// Cache layout under AppDomain.CurrentDomain.BaseDirectory:
    ///     Cache/Audio/&lt;hash&gt;.mp3
    ///     Cache/Subtitles/&lt;hash&gt;.srt        (combined)
    ///     Cache/Subtitles/&lt;hash&gt;_seg_NNNN.srt (per segment, optional)
    /// </summary>
    public static class AudioCache
    {
        /// <summary>
        /// The cache lives under the application base directory, so it moves with the install
        /// rather than the user profile.
        /// </summary>
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string CacheRoot = Path.Combine(BaseDir, "Cache");
        private static readonly string AudioDir = Path.Combine(CacheRoot, "Audio");
        private static readonly string SubtitlesDir = Path.Combine(CacheRoot, "Subtitles");

        static AudioCache()
        {
            Log.Information("[AUDIO_CACHE_INIT] Initialized");
        }

        /// <summary>Makes sure Cache/Audio and Cache/Subtitles exist. Safe to call repeatedly.</summary>
        public static void EnsureDirectories()
        {
            try
            {
                Directory.CreateDirectory(AudioDir);
                Directory.CreateDirectory(SubtitlesDir);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUDIO_CACHE_DIR_ENSURE_FAIL] AudioDir={AudioDir} SubtitlesDir={SubDir}", AudioDir, SubtitlesDir);
            }
        }

        /// <summary>
        /// Deterministic SHA-256 of the (voiceId + "\n" + text) pair, lowercase hex.
        /// Null inputs are coerced to empty strings so the same logical input
        /// always yields the same hash.
        /// </summary>
        public static string ComputeHash(string text, string voiceId)
        {
            string safeText = text ?? string.Empty;
            string safeVoice = voiceId ?? string.Empty;
            // The voice goes first with a newline separator, so changing the order or separator
            // changes every hash and orphans the existing cache.
            string key = safeVoice + "\n" + safeText;
            using var sha = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(key);
            byte[] h = sha.ComputeHash(bytes);
            var sb = new StringBuilder(h.Length * 2);
            // Gives 64 lowercase hex characters for the 32-byte hash.
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Returns Cache/Audio/&lt;hash&gt;&lt;ext&gt; (extension provided; default .mp3).</summary>
        public static string GetAudioPath(string hash, string extension = ".mp3")
        {
            if (string.IsNullOrWhiteSpace(hash))
                throw new ArgumentException("hash must not be empty.", nameof(hash));
            // Same normalisation as TempFileService; a null extension throws.
            if (!extension.StartsWith(".")) extension = "." + extension;
            return Path.Combine(AudioDir, hash + extension);
        }

        /// <summary>Returns Cache/Subtitles/&lt;hash&gt;.srt — combined SRT.</summary>
        public static string GetFullSrtPath(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash))
                throw new ArgumentException("hash must not be empty.", nameof(hash));
            return Path.Combine(SubtitlesDir, hash + ".srt");
        }

        /// <summary>Returns Cache/Subtitles/&lt;hash&gt;_seg_NNNN.srt — per-merge-segment SRT.</summary>
        public static string GetSegmentSrtPath(string hash, int index)
        {
            if (string.IsNullOrWhiteSpace(hash))
                throw new ArgumentException("hash must not be empty.", nameof(hash));
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            // The index is zero-padded to four digits, e.g. 7 becomes _seg_0007; indexes of 10000
            // and above simply get more digits.
            string name = $"{hash}_seg_{index:D4}.srt";
            return Path.Combine(SubtitlesDir, name);
        }

        public static bool HasAudio(string hash, string extension = ".mp3")
        {
            return File.Exists(GetAudioPath(hash, extension));
        }

        public static bool HasFullSrt(string hash)
        {
            return File.Exists(GetFullSrtPath(hash));
        }

        public static bool HasSegmentSrt(string hash, int index)
        {
            return File.Exists(GetSegmentSrtPath(hash, index));
        }

        /// <summary>
        /// Atomically writes audio bytes to Cache/Audio/&lt;hash&gt;.mp3.
        /// Writes to a .tmp sibling first, then File.Move (overwrite) so a partial
        /// write can never replace an existing good file. Cleans up the .tmp on failure.
        /// </summary>
        public static async Task WriteAudioAsync(string hash, byte[] audioBytes, string extension = ".mp3")
        {
            // Empty audio is rejected before anything is touched, so an existing cache file is
            // never replaced by an empty one.
            if (audioBytes == null || audioBytes.Length == 0)
                throw new ArgumentException("audioBytes must not be empty.", nameof(audioBytes));

            EnsureDirectories();
            string finalPath = GetAudioPath(hash, extension);
            string tmpPath = finalPath + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(tmpPath, audioBytes).ConfigureAwait(false);
                // The old file is deleted before the move, so between these two lines neither the
                // old nor the new file exists under the final name.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(tmpPath, finalPath);
            }
            catch (Exception ex)
            {
                // After a failure the old file may already be gone if the delete succeeded and the
                // move failed.
                Log.Error(ex, "[AUDIO_CACHE_WRITE_FAIL] Hash={Hash} Path={Path} Bytes={Bytes}", hash, finalPath, audioBytes?.Length ?? 0);
                // Best-effort cleanup of partial .tmp; never throw from cleanup.
                TryDelete(tmpPath);
                // Rethrown so callers know the cache entry was not written.
                throw;
            }
        }

        /// <summary>Atomically writes combined SRT content to Cache/Subtitles/&lt;hash&gt;.srt.</summary>
        public static async Task WriteFullSrtAsync(string hash, string srtContent)
        {
            EnsureDirectories();
            await WriteTextAtomicAsync(GetFullSrtPath(hash), srtContent, hash);
        }

        /// <summary>Atomically writes per-segment SRT content to Cache/Subtitles/&lt;hash&gt;_seg_NNNN.srt.</summary>
        public static async Task WriteSegmentSrtAsync(string hash, int index, string srtContent)
        {
            EnsureDirectories();
            await WriteTextAtomicAsync(GetSegmentSrtPath(hash, index), srtContent, hash);
        }

        /// <summary>
        /// Opens the cached audio file for read with FileShare.Read so parallel
        /// readers can stream the same file without block. Returns null if missing.
        /// </summary>
        public static FileStream OpenAudioRead(string hash, string extension = ".mp3")
        {
            string path = GetAudioPath(hash, extension);
            try
            {
                // Returns null both when the file is missing and when opening fails, so callers
                // cannot tell the two apart.
                if (!File.Exists(path)) return null;
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[AUDIO_CACHE_OPEN_READ_FAIL] Path={Path}", path);
                return null;
            }
        }

        /// <summary>
        /// Deletes the audio file, combined SRT, and every per-segment SRT
        /// matching Cache/Subtitles/&lt;hash&gt;_seg_*.srt. Silent on missing files.
        /// </summary>
        public static void DeleteAllFor(string hash)
        {
            // Only the .mp3 audio is removed; audio stored under another extension stays.
            TryDeleteSafe(GetAudioPath(hash, ".mp3"));
            TryDeleteSafe(GetFullSrtPath(hash));

            if (!Directory.Exists(SubtitlesDir)) return;
            // The hash is used directly in the search pattern, so wildcard characters in it would
            // match other entries.
            string pattern = hash + "_seg_*.srt";
            foreach (var f in Directory.GetFiles(SubtitlesDir, pattern))
            {
                TryDeleteSafe(f);
            }
        }

        // ------------------------ helpers ------------------------

        private static async Task WriteTextAtomicAsync(string finalPath, string content, string hash)
        {
            string tmpPath = finalPath + ".tmp";
            try
            {
                // Null content is written as an empty file rather than rejected, unlike the audio
                // write.
                await File.WriteAllTextAsync(tmpPath, content ?? string.Empty).ConfigureAwait(false);
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(tmpPath, finalPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUDIO_CACHE_SRT_WRITE_FAIL] Hash={Hash} Path={Path} Length={Len}",
                    hash, finalPath, content?.Length ?? 0);
                TryDelete(tmpPath);
                throw;
            }
        }

        /// <summary>
        /// Used for .tmp leftovers: failures are logged only at verbose level.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) { Log.Verbose(ex, "[AUDIO_CACHE_TMP_DELETE_FAIL] Path={Path}", path); }
        }

        /// <summary>
        /// Used for real cache files, so failures are logged as warnings.
        /// </summary>
        private static void TryDeleteSafe(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { Log.Warning(ex, "[AUDIO_CACHE_DELETE_FAIL] Path={Path}", path); }
        }
    }
}
