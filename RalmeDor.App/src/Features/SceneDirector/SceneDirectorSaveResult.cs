namespace RalmeDor.App.Features.SceneDirector
{
    /// <summary>
    /// Result of a scene director save, with a message and counts of errors and warnings.
    /// </summary>
    public sealed class SceneDirectorSaveResult
    {
        /// <summary>True if the save succeeded.</summary>
        public bool Ok { get; init; }
        /// <summary>Short human-readable summary.</summary>
        public string Message { get; init; } = string.Empty;
        /// <summary>Count of errors.</summary>
        public int ErrorCount { get; init; }
        /// <summary>Count of warnings.</summary>
        public int WarningCount { get; init; }

        /// <summary>
        /// Ok is set to true whatever errorCount holds, so a success can still report errors; read
        /// Ok, not the counts.
        /// </summary>
        public static SceneDirectorSaveResult CreateSuccess(string message, int errorCount, int warningCount)
        {
            return new SceneDirectorSaveResult { Ok = true, Message = message, ErrorCount = errorCount, WarningCount = warningCount };
        }

        /// <summary>
        /// Counts default to zero, so a failure built from a message alone reports no errors or
        /// warnings.
        /// </summary>
        public static SceneDirectorSaveResult CreateFailure(string message, int errorCount = 0, int warningCount = 0)
        {
            return new SceneDirectorSaveResult { Ok = false, Message = message, ErrorCount = errorCount, WarningCount = warningCount };
        }
    }
}
