/*
 * Holds the outcome of a render preflight: a list of issues, each with a severity, code, message
 * and fix hint, plus facts checked along the way such as FFmpeg availability and free disk space.
 * Issues are built with the static Info, Warning and Error factories and appended with Add. Counts
 * and flags are recomputed from the list on each read, while Summary is a stored string that only
 * CompleteSummary sets.
 */
namespace RalmeDor.Core.RenderEngineV2.Diagnostics
{
    public sealed class RenderPreflightIssue
    {
        public RenderPreflightSeverity Severity { get; set; }
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public string FixHint { get; set; } = "";

        public static RenderPreflightIssue Info(string code, string message, string fixHint = "")
        {
            return Create(RenderPreflightSeverity.Info, code, message, fixHint);
        }

        public static RenderPreflightIssue Warning(string code, string message, string fixHint = "")
        {
            return Create(RenderPreflightSeverity.Warning, code, message, fixHint);
        }

        public static RenderPreflightIssue Error(string code, string message, string fixHint = "")
        {
            return Create(RenderPreflightSeverity.Error, code, message, fixHint);
        }

        /// <summary>
        /// Null strings become empty, so consumers can read Code, Message and FixHint without null
        /// checks.
        /// </summary>
        private static RenderPreflightIssue Create(RenderPreflightSeverity severity, string code, string message, string fixHint)
        {
            return new RenderPreflightIssue
            {
                Severity = severity,
                Code = code ?? "",
                Message = message ?? "",
                FixHint = fixHint ?? ""
            };
        }
    }

    public sealed class RenderPreflightReport
    {
        public Guid JobId { get; set; }
        public DateTime CheckedUtc { get; set; } = DateTime.UtcNow;

        public bool FfmpegAvailable { get; set; }
        public bool OutputDirectoryWritable { get; set; }
        public long EstimatedRawFrameBytes { get; set; }
        public long AvailableDiskBytes { get; set; }
        public string MemoryRiskLevel { get; set; } = "Unknown";

        /// <summary>
        /// Exposed read-only, so issues enter the list only through Add.
        /// </summary>
        private readonly List<RenderPreflightIssue> _issues = new();
        public IReadOnlyList<RenderPreflightIssue> Issues => _issues;

        /// <summary>
        /// Info issues count toward neither total, so a report holding only infos passes with no
        /// warnings.
        /// </summary>
        public int ErrorCount => _issues.Count(x => x.Severity == RenderPreflightSeverity.Error);
        public int WarningCount => _issues.Count(x => x.Severity == RenderPreflightSeverity.Warning);
        public bool HasErrors => ErrorCount > 0;
        public bool HasWarnings => WarningCount > 0;
        public string Summary { get; set; } = "";
        public string FfmpegPath { get; set; } = "";

        /// <summary>
        /// A null issue is silently ignored and not stored.
        /// </summary>
        public void Add(RenderPreflightIssue issue)
        {
            if (issue != null) _issues.Add(issue);
        }

        /// <summary>
        /// Call this after the last Add. The first matching case wins: 1 error and 2 warnings gives
        /// the blocked text with both counts, while 0 errors and 2 warnings gives the
        /// passed-with-warnings text.
        /// </summary>
        public void CompleteSummary()
        {
            Summary = HasErrors
                ? $"Preflight blocked render: {ErrorCount} error(s), {WarningCount} warning(s)."
                : HasWarnings
                    ? $"Preflight passed with {WarningCount} warning(s)."
                    : "Preflight passed.";
        }
    }
}
