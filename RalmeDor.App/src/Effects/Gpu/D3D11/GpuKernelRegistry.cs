/*
 * Supplies compiled shader bytes by file name, preferring loose files found on disk near the
 * application base directory and otherwise reading an embedded resource under a fixed namespace
 * prefix. The constructor logs a count of the embedded shader resources. GetOrLoad searches the
 * disk on every call, reading and hashing the chosen file, and caches those bytes under a key that
 * includes the hash, so an edited file gets a new cache entry. When no disk file is found,
 * embedded bytes are cached under the bare file name. Both paths log the load and record it with
 * GpuShaderRuntimeAudit when their cache entry is first filled.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace RalmeDor.App.Effects.Gpu.D3D11
{
    /// <summary>
    /// Loads embedded GPU kernel bytes from assembly resources.
    /// Kernel resources are required to live under: RalmeDor.App.Effects.Gpu.Shader.*
    /// You may pass only the file name (e.g. "a0.cso") or a suffix.
    /// </summary>
    public sealed class GpuKernelRegistry
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<GpuKernelRegistry>();

        private readonly Assembly _assembly;
        /// <summary>
        /// Disk entries use the key "disk::name::HASH" and embedded entries use the bare name.
        /// Because the comparer ignores case, "A0.cso" and "a0.cso" share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _cache = new(StringComparer.OrdinalIgnoreCase);

        private const string RequiredNamespacePrefix = "RalmeDor.App.Effects.Gpu.Shader.";

        /// <summary>
        /// Counts names ending in .ps as pixel shaders and names ending in .cso as vertex shaders,
        /// as the log labels them. Any failure is logged and swallowed so that construction still
        /// succeeds.
        /// </summary>
        private void AuditEmbeddedKernelInventory()
        {
            try
            {
                var names = _assembly.GetManifestResourceNames();
                var shaderResources = names
                    .Where(n => n.StartsWith(RequiredNamespacePrefix, StringComparison.OrdinalIgnoreCase))
                    .Where(n => n.EndsWith(".ps", StringComparison.OrdinalIgnoreCase) ||
                                n.EndsWith(".cso", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                var psCount = shaderResources.Count(n => n.EndsWith(".ps", StringComparison.OrdinalIgnoreCase));
                var vsCount = shaderResources.Count(n => n.EndsWith(".cso", StringComparison.OrdinalIgnoreCase));
                Log.Information(
                    "[GPU_SHADER_INVENTORY_AUDIT] Total={Total} PixelShaders={PS} VertexShaders={VS} Contract=EmbeddedResources Prefix={Prefix}",
                    shaderResources.Length, psCount, vsCount, RequiredNamespacePrefix);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GPU_SHADER_INVENTORY_AUDIT_FAIL] Action=Continue");
            }
        }

        public GpuKernelRegistry()
        {
            _assembly = typeof(GpuKernelRegistry).Assembly;
            AuditEmbeddedKernelInventory();
        }

        public byte[] GetOrLoad(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("Kernel file name is required.", nameof(fileName));

            string? diskPath;
            byte[]? diskBytes;
            string? diskSha256;
            // The disk is searched before the cache is consulted, so each call re-reads and
            // re-hashes the file even when a matching entry already exists.
            if (TryLoadKernelFromDisk(fileName, out diskBytes, out diskPath, out diskSha256))
            {
                // Putting the hash in the key means a changed file on disk yields a new key and
                // new bytes, while older entries remain in the dictionary.
                var diskCacheKey = $"disk::{fileName}::{diskSha256}";
                return _cache.GetOrAdd(diskCacheKey, _ =>
                {
                    Log.Debug("[GPU_KERNEL_LOADED_DISK] {FileName} -> {Path} ({Bytes} bytes, SHA256={Sha256})",
                        fileName, diskPath, diskBytes!.Length, diskSha256);
                    GpuShaderRuntimeAudit.RecordLoadedKernel(fileName, diskBytes!);
                    return diskBytes!;
                });
            }

            // Used only when no non-empty file was found on disk. If the loader throws for a
            // missing or ambiguous resource, the exception propagates and nothing is stored, so
            // the next call tries again.
            return _cache.GetOrAdd(fileName, LoadKernelBytesInternal);
        }

        /// <summary>
        /// Returns the first readable, non-empty match along with its path and its uppercase hex
        /// SHA-256. Any exception during the search yields false, which sends the caller to the
        /// embedded resources.
        /// </summary>
        private static bool TryLoadKernelFromDisk(string fileName, out byte[] bytes, out string path, out string sha256)
        {
            bytes = Array.Empty<byte>();
            path = string.Empty;
            sha256 = string.Empty;

            try
            {
                var baseDir = AppContext.BaseDirectory;

                // The first root is the base directory's Effects/Gpu/Shader folder; the other two
                // are the same folder three and four levels up.
                var roots = new[]
                {
                    Path.Combine(baseDir, "Effects", "Gpu", "Shader"),
                    Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Effects", "Gpu", "Shader")),
                    Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Effects", "Gpu", "Shader"))
                };

                var directCandidates = roots
                    .Where(Directory.Exists)
                    .Select(root => Path.Combine(root, fileName));

                var recursiveCandidates = roots
                    .Where(Directory.Exists)
                    .SelectMany(root => Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories));

                // Candidates come in three groups: direct files in each existing root, then the
                // base directory itself, then recursive matches, with duplicates removed. The sort
                // puts paths outside a SceneDirector folder first, then larger files, then newer
                // ones, and ties keep the group order. For example, a 2 KB Shader/x.cso beats a 4
                // KB Shader/SceneDirector/x.cso.
                var candidates = directCandidates
                    .Concat(new[] { Path.Combine(baseDir, fileName) })
                    .Concat(recursiveCandidates)
                    .Where(File.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => IsSceneDirectorMirror(c) ? 1 : 0)
                    .ThenByDescending(c => new FileInfo(c).Length)
                    .ThenByDescending(File.GetLastWriteTimeUtc)
                    .ToArray();

                foreach (var c in candidates)
                {
                    // Checked again at read time, and empty files are skipped, so the next
                    // candidate is tried.
                    if (!File.Exists(c)) continue;
                    var b = File.ReadAllBytes(c);
                    if (b is null || b.Length == 0) continue;
                    string sum;
                    using (var sha = SHA256.Create())
                    {
                        // Produces 64 uppercase hex characters with the dashes removed.
                        sum = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
                    }
                    bytes = b;
                    path = c;
                    sha256 = sum;
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests both separator characters, case-insensitively, so a folder named SceneDirector
        /// anywhere in the path counts whichever separator style the path uses.
        /// </summary>
        private static bool IsSceneDirectorMirror(string path)
        {
            var separator = Path.DirectorySeparatorChar;
            if (path.IndexOf($"{separator}SceneDirector{separator}", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var alternateSeparator = Path.AltDirectorySeparatorChar;
            return path.IndexOf($"{alternateSeparator}SceneDirector{alternateSeparator}", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matching is a plain suffix test on the full resource name within the prefix. Besides a
        /// longer name ending in ".a0.cso", a request for "a0.cso" also matches a name ending in
        /// "ba0.cso", and more than one match throws as ambiguous.
        /// </summary>
        private byte[] LoadKernelBytesInternal(string fileName)
        {
            var all = _assembly.GetManifestResourceNames();

            var candidates = all
                .Where(n => n.StartsWith(RequiredNamespacePrefix, StringComparison.OrdinalIgnoreCase))
                .Where(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // When nothing matches, the error log lists every resource under the prefix, sorted,
            // before the exception is thrown.
            if (candidates.Length == 0)
            {
                var ks = string.Join("\n", all
                    .Where(n => n.StartsWith(RequiredNamespacePrefix, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x));

                Log.Error("[GPU_KERNEL_MISSING] Kernel '{FileName}' not found under '{Prefix}'.\nAvailable:\n{Available}",
                    fileName, RequiredNamespacePrefix, ks);

                throw new FileNotFoundException(
                    $"[GPU_KERNEL_MISSING] Embedded kernel '{fileName}' not found under '{RequiredNamespacePrefix}'.");
            }

            if (candidates.Length > 1)
            {
                Log.Error("[GPU_KERNEL_AMBIGUOUS] Multiple kernels found for '{FileName}':\n{Matches}",
                    fileName, string.Join("\n", candidates));

                throw new InvalidOperationException(
                    $"[GPU_KERNEL_AMBIGUOUS] Multiple embedded kernels match '{fileName}'.");
            }

            var resourceName = candidates[0];

            try
            {
                using var stream = _assembly.GetManifestResourceStream(resourceName);
                // A null stream is turned into an exception, so it also reaches the
                // log-and-rethrow catch below.
                if (stream is null)
                    throw new InvalidOperationException($"[GPU_KERNEL_STREAM_NULL] {resourceName}");

                using var ms = new MemoryStream();
                stream.CopyTo(ms);

                var bytes = ms.ToArray();
                string sha256;
                using (var sha = SHA256.Create())
                {
                    sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
                }

                Log.Debug("[GPU_KERNEL_LOADED] {FileName} -> {ResourceName} ({Bytes} bytes, SHA256={Sha256})",
                    fileName, resourceName, bytes.Length, sha256);

                GpuShaderRuntimeAudit.RecordLoadedKernel(fileName, bytes);

                return bytes;
            }
            catch (Exception ex)
            {
                // Logged with the resolved resource name and then rethrown unchanged, so GetOrLoad
                // caches nothing for this name.
                Log.Error(ex, "[GPU_KERNEL_LOAD_FAIL] Failed loading embedded kernel '{FileName}' ({ResourceName})",
                    fileName, resourceName);
                throw;
            }
        }
    }
}
