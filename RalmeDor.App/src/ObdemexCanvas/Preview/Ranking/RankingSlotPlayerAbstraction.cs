/*
 * Preview modes for ranking cards and the player contract that readies frames and plays a trimmed
 * segment, each async step taking a cancellation token.
 */
using System.Threading.Tasks;
using RalmeDor.Core.Obdemex.Models.Ranking;
using System.Windows.Controls;
using NAudio.Wave;

namespace RalmeDor.App.ObdemexCanvas.Preview.Ranking;

public enum RankingPreviewMode
{
    None,
    Slot,
    Sequence
}

public interface IRankingSlotPlayer
{
    /// <summary>
    /// The first frame comes from a slot; later frames come from a file path and a time in seconds.
    /// </summary>
    Task PrepareFirstFrameAsync(RankingSlot slot, System.Threading.CancellationToken token);
    Task PrepareFrameAtAsync(string localMediaPath, double positionSeconds, System.Threading.CancellationToken token);
    Task PlaySegmentAsync(string localMediaPath, double trimStartSeconds, double trimEndSeconds, System.Threading.CancellationToken token);
    double GetPositionSeconds();
    void Stop();
}
