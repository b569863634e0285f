namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

/// <summary>Outcome of one surface sanity check: mean luma, self-difference and why it passed or failed.</summary>
internal sealed record BeatGpuSurfaceSanityReport(bool Passed, double LumaMean, double SelfDiff, string Reason);
