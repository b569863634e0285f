/*
 * Detects the machine's main GPU and checks whether a given FFmpeg executable can really encode
 * with that vendor's H.264 hardware encoder. The result is one RenderHardwareProbeResult per
 * FFmpeg path. Probe normalizes the path and returns a cached result, so RunProbe runs only for a
 * path not seen since the last ResetCache. RunProbe reads the FFmpeg version, enumerates DXGI
 * adapters to pick a vendor, maps that vendor to an encoder name, looks for the name in FFmpeg's
 * encoder listing, and then runs a tiny test encode. Every FFmpeg call goes through RunProcess,
 * which turns timeouts and launch failures into text instead of exceptions.
 */
using System.IO;
using System.Collections.Concurrent;

namespace RalmeDor.Core.RenderEngineV2.Diagnostics
{
    public static partial class RenderHardwareProbe
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", "RenderHardwareProbe");
        /// <summary>
        /// Results are keyed by the normalized FFmpeg path and kept until ResetCache, so a driver
        /// or adapter change is not seen by later Probe calls before then.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RenderHardwareProbeResult> Cache = new();

        /// <summary>
        /// A null, empty or blank path becomes the bare command ffmpeg, and other paths are
        /// trimmed, so " tools/ffmpeg " and "tools/ffmpeg" share one cache entry. GetOrAdd may
        /// invoke RunProbe more than once if two threads miss the same key at once, but only one
        /// stored result is returned to both.
        /// </summary>
        public static RenderHardwareProbeResult Probe(string ffmpegPath)
        {
            string path = string.IsNullOrWhiteSpace(ffmpegPath) ? "ffmpeg" : ffmpegPath.Trim();
            return Cache.GetOrAdd(path, RunProbe);
        }

        /// <summary>
        /// Drops every cached result, so the next Probe for any path launches FFmpeg and enumerates
        /// adapters again.
        /// </summary>
        public static void ResetCache()
        {
            Cache.Clear();
        }

        /// <summary>
        /// The steps run in dependency order. The adapter scan sets Vendor, and both the driver
        /// link and the encoder name are derived from Vendor, so ProbeDxgi must run before them.
        /// </summary>
        private static RenderHardwareProbeResult RunProbe(string ffmpegPath)
        {
            RenderHardwareProbeResult result = new()
            {
                FfmpegPath = ffmpegPath,
                FfmpegVersionSummary = ReadFfmpegVersion(ffmpegPath)
            };

            ProbeDxgi(result);
            result.DriverSupportUrl = GetDriverSupportUrl(result.Vendor);
            result.PreferredHardwareEncoder = PreferredEncoder(result.Vendor);

            // The presence check is a case-insensitive substring search over the whole -encoders
            // output. If FFmpeg failed to run, this text is an exception message or "Timed out.",
            // which normally lacks the name, so the encoder counts as unavailable.
            string encoders = ReadFfmpegEncoders(ffmpegPath);
            result.HardwareEncoderAvailable = !string.IsNullOrWhiteSpace(result.PreferredHardwareEncoder) &&
                                              encoders.Contains(result.PreferredHardwareEncoder, StringComparison.OrdinalIgnoreCase);

            // HardwareEncoderFailureReason may already hold a reason set by ProbeDxgi. When no
            // encoder was chosen, neither branch runs and that reason stays. When the encoder is
            // listed, the probe's out value replaces it, and that value is empty on success.
            if (result.HardwareEncoderAvailable)
            {
                result.HardwareEncoderProbePassed = ProbeEncoderWorks(ffmpegPath, result.PreferredHardwareEncoder, out string failure);
                result.HardwareEncoderFailureReason = failure;
            }
            else if (!string.IsNullOrWhiteSpace(result.PreferredHardwareEncoder))
            {
                result.HardwareEncoderFailureReason = $"Encoder {result.PreferredHardwareEncoder} was not found in this FFmpeg build.";
            }

            Log.Information("[RENDER_HARDWARE_PROBE] Vendor={Vendor} Adapter={Adapter} D3D={D3D} FeatureLevel={FeatureLevel} Encoder={Encoder} EncoderFound={EncoderFound} ProbeOk={ProbeOk}",
                result.VendorDisplayName,
                result.AdapterName,
                result.Direct3DDeviceAvailable,
                result.Direct3DFeatureLevel,
                result.PreferredHardwareEncoder,
                result.HardwareEncoderAvailable,
                result.HardwareEncoderProbePassed);

            return result;
        }

        /// <summary>
        /// A recognised vendor ID wins outright; only an unrecognised ID falls back to keyword
        /// matching on the adapter description. The keywords are tested in a fixed order, so a
        /// description holding several maps to the first one tested. A description containing
        /// "basic" and no vendor keyword maps to MicrosoftBasic.
        /// </summary>
        private static RenderHardwareVendor MapVendor(int vendorId, string? description)
        {
            switch (vendorId)
            {
                case 0x10DE:
                    return RenderHardwareVendor.Nvidia;
                case 0x1002:
                case 0x1022:
                    return RenderHardwareVendor.Amd;
                case 0x8086:
                    return RenderHardwareVendor.Intel;
            }

            string text = description ?? string.Empty;
            if (text.Contains("nvidia", StringComparison.OrdinalIgnoreCase)) return RenderHardwareVendor.Nvidia;
            if (text.Contains("amd", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("radeon", StringComparison.OrdinalIgnoreCase)) return RenderHardwareVendor.Amd;
            if (text.Contains("intel", StringComparison.OrdinalIgnoreCase)) return RenderHardwareVendor.Intel;
            if (text.Contains("basic", StringComparison.OrdinalIgnoreCase)) return RenderHardwareVendor.MicrosoftBasic;
            return RenderHardwareVendor.Unknown;
        }

        /// <summary>
        /// Returns an empty string for MicrosoftBasic and Unknown, and RunProbe treats empty as "no
        /// encoder to test" rather than as a failure.
        /// </summary>
        private static string PreferredEncoder(RenderHardwareVendor vendor)
        {
            return vendor switch
            {
                RenderHardwareVendor.Nvidia => "h264_nvenc",
                RenderHardwareVendor.Amd => "h264_amf",
                RenderHardwareVendor.Intel => "h264_qsv",
                _ => ""
            };
        }

        /// <summary>
        /// Empty for vendors without a support page; the preflight gate replaces an empty value
        /// with generic advice text.
        /// </summary>
        private static string GetDriverSupportUrl(RenderHardwareVendor vendor)
        {
            return vendor switch
            {
                RenderHardwareVendor.Nvidia => "https://www.nvidia.com/en-us/drivers/",
                RenderHardwareVendor.Amd => "https://www.amd.com/en/support/download/drivers.html",
                RenderHardwareVendor.Intel => "https://www.intel.com/content/www/us/en/download-center/home.html",
                _ => ""
            };
        }

        /// <summary>
        /// Keeps only the first non-empty output line. On a timeout or launch failure this is the
        /// "Timed out." or exception text instead of a version.
        /// </summary>
        private static string ReadFfmpegVersion(string ffmpegPath)
        {
            string output = RunProcess(ffmpegPath, "-hide_banner -version", TimeSpan.FromSeconds(5));
            return FirstLine(output);
        }

        private static string ReadFfmpegEncoders(string ffmpegPath)
        {
            return RunProcess(ffmpegPath, "-hide_banner -encoders", TimeSpan.FromSeconds(8));
        }

        /// <summary>
        /// Proves the encoder works, not just that it is listed, by encoding a short black clip
        /// into a temporary .mp4. Sizes are tried in order and the first success returns true; for
        /// the three known encoders, a 1280x720 attempt follows a failed 640x360 one. When every
        /// attempt fails, failure reports the last exit code and output, for example "ExitCode=-1.
        /// Timed out." after the last run hit its timeout.
        /// </summary>
        private static bool ProbeEncoderWorks(string ffmpegPath, string encoderName, out string failure)
        {
            failure = "";
            if (string.IsNullOrWhiteSpace(encoderName))
            {
                failure = "No hardware encoder was selected.";
                return false;
            }

            string lastOutput = "";
            int lastExitCode = -1;
            string[] testSizes = encoderName.Trim().ToLowerInvariant() switch
            {
                "h264_nvenc" => new[] { "640x360", "1280x720" },
                "h264_amf" => new[] { "640x360", "1280x720" },
                "h264_qsv" => new[] { "640x360", "1280x720" },
                _ => new[] { "640x360" }
            };

            foreach (string size in testSizes)
            {
                // A fresh GUID in each name keeps concurrent probes and repeated attempts from
                // colliding on one temp file.
                string outPath = Path.Combine(Path.GetTempPath(), $"sm_gpu_probe_{encoderName}_{size}_{Guid.NewGuid():N}.mp4");
                try
                {
                    // The lavfi color source makes one second of black 30 fps video at the test
                    // size. -frames:v 2 stops after two frames, -an drops audio, -y overwrites any
                    // existing file, and yuv420p fixes the input pixel format.
                    string args =
                        $"-hide_banner -loglevel error -y -f lavfi -i color=c=black:s={size}:r=30:d=1 -an " +
                        $"-frames:v 2 -pix_fmt yuv420p -c:v {encoderName} \"{outPath}\"";

                    string output = RunProcess(ffmpegPath, args, TimeSpan.FromSeconds(12), out int exitCode);
                    lastOutput = output;
                    lastExitCode = exitCode;

                    // An exit code of 0 alone is not enough: the output file must also exist and
                    // be non-empty.
                    if (exitCode == 0 &&
                        File.Exists(outPath) &&
                        new FileInfo(outPath).Length > 0)
                    {
                        Log.Information("[RENDER_HARDWARE_ENCODER_PROBE_OK] Encoder={Encoder} Size={Size} OutputBytes={Bytes}",
                            encoderName, size, new FileInfo(outPath).Length);
                        // The finally block still runs on this return, so the test file from a
                        // successful attempt is deleted too.
                        return true;
                    }

                    Log.Debug("[RENDER_HARDWARE_ENCODER_PROBE_ATTEMPT_FAIL] Encoder={Encoder} Size={Size} ExitCode={ExitCode} Output={Output}",
                        encoderName, size, exitCode, TrimForLog(output));
                }
                catch (Exception ex)
                {
                    // A thrown exception counts as a failed attempt, and its message becomes the
                    // reported output if this is the last size tried.
                    lastOutput = ex.Message;
                    lastExitCode = -1;
                    Log.Debug(ex, "[RENDER_HARDWARE_ENCODER_PROBE_ATTEMPT_THROW] Encoder={Encoder} Size={Size}", encoderName, size);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(outPath))
                        {
                            File.Delete(outPath);
                        }
                    }
                    catch
                    {
                        // temp cleanup best effort
                    }
                }
            }

            failure = $"Encoder {encoderName} probe failed. ExitCode={lastExitCode}. {TrimForLog(lastOutput)}";
            return false;
        }

        private static string RunProcess(string fileName, string arguments, TimeSpan timeout)
        {
            return RunProcess(fileName, arguments, timeout, out _);
        }

        /// <summary>
        /// Launches the process with both streams captured and returns stdout, a newline, then
        /// stderr. exitCode stays -1 unless the process exits within the timeout. A blank fileName
        /// returns empty text, a timeout returns "Timed out.", and a launch failure returns the
        /// exception message, so no exception escapes to callers.
        /// </summary>
        private static string RunProcess(string fileName, string arguments, TimeSpan timeout, out int exitCode)
        {
            exitCode = -1;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "";
            }

            try
            {
                System.Diagnostics.ProcessStartInfo psi = new()
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(psi);
                if (process == null)
                {
                    return "";
                }

                // Both streams are drained asynchronously before waiting, because a child that
                // fills an unread pipe buffer blocks and never exits.
                Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = process.StandardError.ReadToEndAsync();

                // The wait is at least one second even for a shorter timeout; for example, 200 ms
                // still waits 1000 ms.
                if (!process.WaitForExit((int)Math.Max(1000, timeout.TotalMilliseconds)))
                {
                    // The whole process tree is killed so a hung child does not linger. A failed
                    // kill is ignored because the timeout text is returned either way.
                    try { process.Kill(entireProcessTree: true); } catch { }
                    return "Timed out.";
                }

                exitCode = process.ExitCode;
                // Reading the task results after exit ensures all remaining buffered output is
                // collected before it is concatenated.
                return stdoutTask.GetAwaiter().GetResult() + "\n" + stderrTask.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Splits on CR and LF with empty entries removed, so CRLF endings and leading blank lines
        /// never yield an empty first line.
        /// </summary>
        private static string FirstLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            return value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Flattens line breaks to spaces and caps the text at 700 characters, so FFmpeg output
        /// fits on one log line and in the failure reason.
        /// </summary>
        private static string TrimForLog(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            value = value.Replace("\r", " ").Replace("\n", " ").Trim();
            return value.Length > 700 ? value[..700] : value;
        }

        /// <summary>
        /// Collects every DXGI adapter, then picks the one with the most dedicated video memory
        /// that is neither a software adapter nor mapped to MicrosoftBasic. The chosen adapter is
        /// passed to TryCreateD3DDevice while it is still alive. Every collected adapter, selected
        /// or not, is disposed only in the finally block.
        /// </summary>
        private static void ProbeDxgi(RenderHardwareProbeResult result)
        {
            List<DxgiAdapterCandidate> candidates = new();

            try
            {
                using var dxgiFactory = Vortice.DXGI.DXGI.CreateDXGIFactory1<Vortice.DXGI.IDXGIFactory1>();

                uint index = 0;
                // Enumeration stops at the first failed call or null adapter, which is how DXGI
                // reports that no adapter exists at that index.
                while (true)
                {
                    var enumResult = dxgiFactory.EnumAdapters1(index, out Vortice.DXGI.IDXGIAdapter1? adapter);
                    if (enumResult.Failure || adapter == null)
                    {
                        break;
                    }

                    try
                    {
                        Vortice.DXGI.AdapterDescription1 description = adapter.Description1;
                        candidates.Add(new DxgiAdapterCandidate(
                            adapter,
                            description,
                            ToBytes(description.DedicatedVideoMemory)));
                    }
                    catch (Exception ex)
                    {
                        // An adapter whose description cannot be read is disposed here, because it
                        // never joins the candidates list that the finally block cleans up.
                        try { adapter.Dispose(); } catch { }
                        Log.Debug(ex, "[RENDER_HARDWARE_DXGI_ADAPTER_SKIP]");
                    }

                    index++;
                }

                // Sorting by dedicated memory, largest first, means an 8 GiB adapter is tried
                // before a 128 MiB one. The first one that passes both filters ends the method.
                foreach (DxgiAdapterCandidate candidate in candidates.OrderByDescending(static x => x.DedicatedVideoMemoryBytes))
                {
                    Vortice.DXGI.AdapterDescription1 description = candidate.Description;
                    bool isSoftwareAdapter = (description.Flags & Vortice.DXGI.AdapterFlags.Software) != 0;
                    if (isSoftwareAdapter)
                    {
                        continue;
                    }

                    RenderHardwareVendor mapped = MapVendor((int)description.VendorId, description.Description);
                    if (mapped == RenderHardwareVendor.MicrosoftBasic)
                    {
                        continue;
                    }

                    result.Vendor = mapped;
                    result.AdapterName = description.Description ?? "";
                    result.DedicatedVideoMemoryBytes = candidate.DedicatedVideoMemoryBytes;
                    TryCreateD3DDevice(candidate.Adapter, result);

                    Log.Information("[RENDER_HARDWARE_DXGI_ADAPTER_SELECTED] Adapter={Adapter} Vendor={Vendor} VRAM_MB={VramMb} D3D={D3D} FeatureLevel={FeatureLevel}",
                        result.AdapterName,
                        result.VendorDisplayName,
                        result.DedicatedVideoMemoryBytes / 1024 / 1024,
                        result.Direct3DDeviceAvailable,
                        result.Direct3DFeatureLevel);
                    return;
                }

                // Reached when no candidate passed the filters. The name shown is the first
                // enumerated adapter's description, or a placeholder when none was found. The
                // Direct3D fields are reset so that CanUseHardwareEncode stays false.
                result.Vendor = RenderHardwareVendor.MicrosoftBasic;
                result.AdapterName = candidates.FirstOrDefault()?.Description.Description ?? "No hardware adapter";
                result.Direct3DDeviceAvailable = false;
                result.Direct3DFeatureLevel = "";
                result.HardwareEncoderFailureReason = "No non-software DXGI hardware adapter was selected.";
            }
            catch (Exception ex)
            {
                // Any DXGI failure leaves Vendor as Unknown. PreferredEncoder then returns empty,
                // so RunProbe skips the encoder checks and keeps this message as the failure
                // reason.
                result.Vendor = RenderHardwareVendor.Unknown;
                result.AdapterName = "";
                result.Direct3DDeviceAvailable = false;
                result.HardwareEncoderFailureReason = "DXGI/Direct3D adapter probe failed: " + ex.Message;
                Log.Warning(ex, "[RENDER_HARDWARE_DXGI_PROBE_FAIL]");
            }
            finally
            {
                foreach (DxgiAdapterCandidate candidate in candidates)
                {
                    try { candidate.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Clamps the platform-sized value into a long; anything above long.MaxValue becomes
        /// long.MaxValue rather than wrapping to a negative number.
        /// </summary>
        private static long ToBytes(nuint bytes)
        {
            ulong value = bytes;
            return value <= long.MaxValue ? (long)value : long.MaxValue;
        }

        /// <summary>
        /// Owns one enumerated adapter together with its description. Dispose releases the adapter,
        /// and the memory value is floored at zero for sorting.
        /// </summary>
        private sealed class DxgiAdapterCandidate : IDisposable
        {
            public DxgiAdapterCandidate(Vortice.DXGI.IDXGIAdapter1 adapter, Vortice.DXGI.AdapterDescription1 description, long dedicatedVideoMemoryBytes)
            {
                Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
                Description = description;
                DedicatedVideoMemoryBytes = Math.Max(0, dedicatedVideoMemoryBytes);
            }

            public Vortice.DXGI.IDXGIAdapter1 Adapter { get; }
            public Vortice.DXGI.AdapterDescription1 Description { get; }
            public long DedicatedVideoMemoryBytes { get; }

            public void Dispose()
            {
                Adapter.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds the findings of one probe run. RenderHardwareProbe fills the setters, and CheckedUtc
    /// records when this object was created.
    /// </summary>
    public sealed class RenderHardwareProbeResult
    {
        public DateTime CheckedUtc { get; set; } = DateTime.UtcNow;
        public RenderHardwareVendor Vendor { get; set; } = RenderHardwareVendor.Unknown;
        public string AdapterName { get; set; } = "";
        public long DedicatedVideoMemoryBytes { get; set; }
        public bool Direct3DDeviceAvailable { get; set; }
        public string Direct3DFeatureLevel { get; set; } = "";

        public string PreferredHardwareEncoder { get; set; } = "";
        public bool HardwareEncoderAvailable { get; set; }
        public bool HardwareEncoderProbePassed { get; set; }
        public string HardwareEncoderFailureReason { get; set; } = "";

        /// <summary>
        /// True only when all four conditions hold. A listed encoder that failed its test encode,
        /// or a missing Direct3D device, forces the fallback.
        /// </summary>
        public bool CanUseHardwareEncode =>
            Direct3DDeviceAvailable &&
            HardwareEncoderAvailable &&
            HardwareEncoderProbePassed &&
            !string.IsNullOrWhiteSpace(PreferredHardwareEncoder);

        public string VendorDisplayName => Vendor switch
        {
            RenderHardwareVendor.Nvidia => "NVIDIA",
            RenderHardwareVendor.Amd => "AMD",
            RenderHardwareVendor.Intel => "Intel",
            RenderHardwareVendor.MicrosoftBasic => "Microsoft Basic Render Driver",
            _ => "Unknown GPU"
        };

        public string DriverSupportUrl { get; set; } = "";
        public string FfmpegPath { get; set; } = "";
        public string FfmpegVersionSummary { get; set; } = "";

        /// <summary>
        /// Returns the first failing condition in a fixed order, so a missing Direct3D device is
        /// reported even if the encoder also failed. For example, a recognised vendor with a device
        /// and a listed encoder whose test failed returns the stored failure reason, or a generic
        /// message if that reason is blank. The final line is reached only when none of these
        /// checks fail.
        /// </summary>
        public string BuildFallbackReason()
        {
            if (!Direct3DDeviceAvailable)
            {
                return "Direct3D device is unavailable. Update the GPU driver or check Windows graphics settings.";
            }

            if (Vendor == RenderHardwareVendor.Unknown || Vendor == RenderHardwareVendor.MicrosoftBasic)
            {
                return "No supported NVIDIA or AMD GPU was detected.";
            }

            if (!HardwareEncoderAvailable)
            {
                return $"FFmpeg does not expose a supported hardware encoder for {VendorDisplayName}.";
            }

            if (!HardwareEncoderProbePassed)
            {
                return string.IsNullOrWhiteSpace(HardwareEncoderFailureReason)
                    ? $"The {VendorDisplayName} hardware encoder failed the safety probe."
                    : HardwareEncoderFailureReason;
            }

            return "Hardware acceleration is unavailable for this render.";
        }
    }
}
