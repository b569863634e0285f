/*
 * Plain settable data holding one beat marker's time and label.
 */
namespace RalmeDor.App.TuningBridge.Contracts
{
    public sealed class BeatMarkerSnapshotDto
    {
        public double Seconds { get; set; }
        /// <summary>
        /// Starts empty rather than null when no label is assigned.
        /// </summary>
        public string Label { get; set; } = string.Empty;
    }
}
