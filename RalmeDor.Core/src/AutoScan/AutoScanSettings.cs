namespace RalmeDor.Core.AutoScan
{
    /// <summary>
    /// User settings for AutoScan engine & watcher.
    /// </summary>
    public class AutoScanSettings
    {
        /// <summary>
        /// The root scanned recursively. Every subfolder beneath it is treated as a candidate
        /// short.
        /// </summary>
        public string? AutoScanRootFolder { get; set; }
        public bool AutoScanEnabled { get; set; }

        /// <summary>
        /// Whether to prefer JSON over .txt when both exist.
        /// </summary>
        public bool AutoScanPreferJson { get; set; } = true;
    }
}
