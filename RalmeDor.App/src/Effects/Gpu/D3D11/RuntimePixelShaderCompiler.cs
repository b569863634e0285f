/*
 * Makes sure a compiled pixel shader exists and is not older than its HLSL source, compiling it at
 * runtime when it has to. EnsureCompiled first looks for an existing compiled file under a fixed
 * list of shader roots. It then resolves the source under the matching source roots. If either
 * name is blank or the source cannot be found, whatever compiled file was found decides the
 * result. Otherwise it takes a lock for the output path and compares the compiled file's write
 * time with the newest write time of the source and its quoted includes. It recompiles only when
 * the source side is newer; errors while compiling or writing are logged and returned as false.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Serilog;
using RalmeDor.Core.Diagnostics;

namespace RalmeDor.App.Effects.Gpu.D3D11;

public static class RuntimePixelShaderCompiler
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(RuntimePixelShaderCompiler));
    /// <summary>
    /// Holds one gate object per output path, with keys compared case-insensitively. Concurrent
    /// calls that target the same compiled file therefore run one at a time, while calls for
    /// different outputs can compile in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when a usable compiled shader exists after the call, either found or freshly
    /// written. Returns false when the compiled name is blank, when neither the source nor a
    /// compiled file can be found, or when compiling or writing throws.
    /// </summary>
    public static bool EnsureCompiled(string compiledFileName, string sourceFileName)
    {
        if (string.IsNullOrWhiteSpace(compiledFileName))
        {
            return false;
        }

        // This first lookup only chooses the fallbacks below and the output directory; freshness
        // is checked again inside the lock.
        bool hasCompiledShader = TryFindCompiledShader(compiledFileName, out string existingCompiled, out _);

        // A blank source name leaves nothing to compile, so the result depends only on whether a
        // compiled file was found.
        if (string.IsNullOrWhiteSpace(sourceFileName))
        {
            if (hasCompiledShader)
            {
                ObvovoLogThrottle.Debug(
                    Log,
                    $"GPU_RUNTIME_COMPILE_SKIP|SourceNameMissingButCompiledShaderAvailable|{compiledFileName}",
                    "[GPU_RUNTIME_COMPILE_SKIP] Shader={Shader} Reason=SourceNameMissingButCompiledShaderAvailable Path={Path}",
                    compiledFileName,
                    existingCompiled);
                return true;
            }

            ObvovoLogThrottle.Warning(
                Log,
                $"GPU_RUNTIME_COMPILE_SKIP|SourceNameMissingAndCompiledShaderMissing|{compiledFileName}",
                "[GPU_RUNTIME_COMPILE_SKIP] Shader={Shader} Reason=SourceNameMissingAndCompiledShaderMissing CompiledSearchRoots={Roots}",
                compiledFileName,
                BuildShaderRootSummary());
            return false;
        }

        // An unresolvable source gets the same treatment: an existing compiled file is accepted
        // without any freshness check.
        if (!TryResolveSourcePath(sourceFileName, out string sourcePath))
        {
            if (hasCompiledShader)
            {
                ObvovoLogThrottle.Debug(
                    Log,
                    $"GPU_RUNTIME_COMPILE_SKIP|SourceMissingButCompiledShaderAvailable|{compiledFileName}",
                    "[GPU_RUNTIME_COMPILE_SKIP] Shader={Shader} Reason=SourceMissingButCompiledShaderAvailable Source={Source} Path={Path}",
                    compiledFileName,
                    sourceFileName,
                    existingCompiled);
                return true;
            }

            ObvovoLogThrottle.Warning(
                Log,
                $"GPU_RUNTIME_COMPILE_SKIP|SourceMissingAndCompiledShaderMissing|{compiledFileName}",
                "[GPU_RUNTIME_COMPILE_SKIP] Shader={Shader} Reason=SourceMissingAndCompiledShaderMissing Source={Source} CompiledSearchRoots={Roots}",
                compiledFileName,
                sourceFileName,
                BuildShaderRootSummary());
            return false;
        }

        // Output goes next to an existing compiled file when one was found, otherwise under the
        // base directory's shader folder.
        string outputPath = ResolveOutputPath(compiledFileName, sourceFileName, existingCompiled);
        string lockKey = outputPath;
        object gate = Locks.GetOrAdd(lockKey, static _ => new object());
        lock (gate)
        {
            try
            {
                FileInfo sourceInfo = new(sourcePath);
                DateTime latestSourceUtc = ResolveLatestSourceOrIncludeUtc(sourcePath);
                // The check is repeated under the lock, so a caller that waited on the gate can
                // find the file the previous holder just wrote and skip compiling. For example,
                // compiled at 10:05, source at 10:00 and an include at 10:07 give a latest time of
                // 10:07, so the shader is recompiled.
                if (TryFindCompiledShader(compiledFileName, out string freshExistingCompiled, out DateTime existingWriteUtc) &&
                    existingWriteUtc >= latestSourceUtc)
                {
                    ObvovoLogThrottle.Debug(
                        Log,
                        $"GPU_RUNTIME_COMPILE_SKIP|CompiledShaderFresh|{compiledFileName}",
                        "[GPU_RUNTIME_COMPILE_SKIP] Shader={Shader} Reason=CompiledShaderFresh Path={Path} Source={Source}",
                        compiledFileName,
                        freshExistingCompiled,
                        sourcePath);
                    return true;
                }

                // Creates the output folder before writing, falling back to the base directory
                // when the path has no directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? AppContext.BaseDirectory);
                // Compiles with entry point "main" against the ps_4_0 profile; any exception from
                // compiling or writing is caught below and turned into false.
                byte[] bytes = NativeHlslCompiler.CompileFileToBytes(sourcePath, "main", "ps_4_0");
                File.WriteAllBytes(outputPath, bytes);
                Log.Information("[GPU_RUNTIME_COMPILE_OK] Shader={Shader} Source={Source} Output={Output}", compiledFileName, sourcePath, outputPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GPU_RUNTIME_COMPILE_FAIL] Shader={Shader} Source={Source}", compiledFileName, sourcePath);
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the newest UTC last-write time across the source file and every quoted include
    /// reachable from it, resolved recursively.
    /// </summary>
    private static DateTime ResolveLatestSourceOrIncludeUtc(string sourcePath)
    {
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        return ResolveLatestSourceOrIncludeUtc(sourcePath, visited);
    }

    /// <summary>
    /// The visited set holds full paths compared case-insensitively and stops include cycles: a
    /// file seen again adds only its own write time and is not re-read. A blank or missing path
    /// yields DateTime.MinValue, so it never wins the comparison.
    /// </summary>
    private static DateTime ResolveLatestSourceOrIncludeUtc(string sourcePath, HashSet<string> visited)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return DateTime.MinValue;
        }

        string fullPath = Path.GetFullPath(sourcePath);
        if (!visited.Add(fullPath))
        {
            return File.GetLastWriteTimeUtc(fullPath);
        }

        DateTime latest = File.GetLastWriteTimeUtc(fullPath);
        string sourceDirectory = Path.GetDirectoryName(fullPath) ?? AppContext.BaseDirectory;
        // Includes that cannot be resolved are skipped and do not affect the result.
        foreach (string include in ExtractIncludes(File.ReadAllLines(fullPath)))
        {
            if (!TryResolveIncludePath(include, sourceDirectory, out string includePath))
            {
                continue;
            }

            DateTime includeUtc = ResolveLatestSourceOrIncludeUtc(includePath, visited);
            if (includeUtc > latest)
            {
                latest = includeUtc;
            }
        }

        return latest;
    }

    /// <summary>
    /// Takes lines that start with #include after trimming and yields the text between the first
    /// and last double quote. Angle-bracket includes yield nothing. For example, #include
    /// "common/noise.hlsli" yields common/noise.hlsli.
    /// </summary>
    private static IEnumerable<string> ExtractIncludes(IEnumerable<string> lines)
    {
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            if (!trimmed.StartsWith("#include", StringComparison.Ordinal))
            {
                continue;
            }

            int firstQuote = trimmed.IndexOf('"');
            int lastQuote = trimmed.LastIndexOf('"');
            if (firstQuote >= 0 && lastQuote > firstQuote)
            {
                yield return trimmed.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
            }
        }
    }

    /// <summary>
    /// Builds candidates in a fixed order and returns the first that exists. The order is: relative
    /// to the including file's folder, then relative to each source root, then just the file name
    /// inside each root's SceneDirector folder.
    /// </summary>
    private static bool TryResolveIncludePath(string include, string sourceDirectory, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(include))
        {
            return false;
        }

        // Maps both slash styles to the platform separator, so includes written either way combine
        // correctly.
        string normalized = include
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        List<string> candidates =
        [
            Path.Combine(sourceDirectory, normalized)
        ];

        foreach (string root in EnumerateShaderSourceRoots())
        {
            candidates.Add(Path.Combine(root, normalized));
        }

        string fileName = Path.GetFileName(normalized);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            foreach (string root in EnumerateShaderSourceRoots())
            {
                candidates.Add(Path.Combine(root, "SceneDirector", fileName));
            }
        }

        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                path = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Example with no compiled file found, source "Blur/blur.hlsl" and compiled name "blur.cso":
    /// the result is the base directory plus Effects/Gpu/Shader/Blur/blur.cso. A source name with
    /// no folder puts the file directly in the shader folder.
    /// </summary>
    private static string ResolveOutputPath(string compiledFileName, string sourceFileName, string existingCompiledPath)
    {
        if (!string.IsNullOrWhiteSpace(existingCompiledPath))
        {
            try
            {
                // If getting the directory throws or yields nothing, the base-directory layout
                // below is used instead.
                string directory = Path.GetDirectoryName(existingCompiledPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    return Path.Combine(directory, compiledFileName);
                }
            }
            catch
            {
                // Fall back below.
            }
        }

        string shaderRoot = Path.Combine(AppContext.BaseDirectory, "Effects", "Gpu", "Shader");
        string relativeDirectory = Path.GetDirectoryName(sourceFileName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
        if (!string.IsNullOrWhiteSpace(relativeDirectory))
        {
            return Path.Combine(shaderRoot, relativeDirectory, compiledFileName);
        }

        return Path.Combine(shaderRoot, compiledFileName);
    }

    /// <summary>
    /// Searches each root in order, including subfolders, and returns the first file with that name
    /// and a nonzero length, together with its last write time. An empty file counts as absent. A
    /// missing root is skipped, and a root that throws while being enumerated is logged and
    /// skipped.
    /// </summary>
    private static bool TryFindCompiledShader(string compiledFileName, out string compiledPath, out DateTime lastWriteUtc)
    {
        compiledPath = string.Empty;
        lastWriteUtc = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(compiledFileName))
        {
            return false;
        }

        foreach (string root in EnumerateShaderRoots())
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                foreach (string file in Directory.EnumerateFiles(root, compiledFileName, SearchOption.AllDirectories))
                {
                    FileInfo info = new(file);
                    if (!info.Exists || info.Length <= 0)
                    {
                        continue;
                    }

                    compiledPath = info.FullName;
                    lastWriteUtc = info.LastWriteTimeUtc;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[GPU_RUNTIME_COMPILE_SEARCH_ROOT_SKIP] Shader={Shader} Root={Root}", compiledFileName, root);
            }
        }

        return false;
    }

    /// <summary>
    /// Lists four candidate source roots in search order: under the base directory itself, then
    /// three, four and five levels above it, the last inside a RalmeDor.App folder. This order
    /// decides which copy wins when several exist.
    /// </summary>
    private static string[] EnumerateShaderSourceRoots()
    {
        string baseDirectory = AppContext.BaseDirectory;
        return
        [
            Path.Combine(baseDirectory, "Effects", "Gpu", "ShaderSrc"),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "Effects", "Gpu", "ShaderSrc")),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "Effects", "Gpu", "ShaderSrc")),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "..", "RalmeDor.App", "Effects", "Gpu", "ShaderSrc"))
        ];
    }

    /// <summary>
    /// Uses the same four locations as the source roots but points at the compiled Shader folders.
    /// The list also feeds the warnings that report where the search looked.
    /// </summary>
    private static string[] EnumerateShaderRoots()
    {
        string baseDirectory = AppContext.BaseDirectory;
        return
        [
            Path.Combine(baseDirectory, "Effects", "Gpu", "Shader"),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "Effects", "Gpu", "Shader")),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "Effects", "Gpu", "Shader")),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "..", "RalmeDor.App", "Effects", "Gpu", "Shader"))
        ];
    }

    private static string BuildShaderRootSummary()
    {
        return string.Join(" | ", EnumerateShaderRoots());
    }

    /// <summary>
    /// Checks the same four locations as EnumerateShaderSourceRoots, in the same order, with the
    /// source name appended. The first file that exists wins.
    /// </summary>
    private static bool TryResolveSourcePath(string sourceFileName, out string sourcePath)
    {
        string baseDirectory = AppContext.BaseDirectory;
        string[] candidates =
        [
            Path.Combine(baseDirectory, "Effects", "Gpu", "ShaderSrc", sourceFileName),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "Effects", "Gpu", "ShaderSrc", sourceFileName)),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "Effects", "Gpu", "ShaderSrc", sourceFileName)),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "..", "RalmeDor.App", "Effects", "Gpu", "ShaderSrc", sourceFileName))
        ];

        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                sourcePath = candidate;
                return true;
            }
        }

        sourcePath = string.Empty;
        return false;
    }
}
