namespace RalmeDor.App.Features.BeatMusic
{
    /// <summary>
    /// How the dancer's moves sit on the music: the fit class, the detected moves, the moments
    /// planned from them, the strong music times and a one-line summary.
    /// </summary>
    internal sealed record BeatMusicChoreographyPlan(
        BeatMusicVideoMusicFit Fit,
        IReadOnlyList<BeatMusicDanceMoment> RawMoves,
        IReadOnlyList<BeatMusicChoreographyMoment> Moments,
        IReadOnlyList<double> StrongMusicTimes,
        string Summary);
}
