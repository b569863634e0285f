/*
 * A flat record of a target's seed point, search size and visible size, along with its kind, role,
 * influence policy and revision. It has no logic of its own, and both hash strings start out empty
 * rather than null until something fills them.
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorTargetScopeSnapshot
{
    public Guid TargetId { get; set; }

    public long TargetRevision { get; set; }

    public SceneDirectorTargetKind Kind { get; set; }

    public SceneDirectorTargetRole Role { get; set; }

    public SceneDirectorVisibleInfluencePolicy VisibleInfluencePolicy { get; set; }

    public double SeedXNorm { get; set; }

    public double SeedYNorm { get; set; }

    public double SearchRadiusNorm { get; set; }

    public double SearchWidthNorm { get; set; }

    public double SearchHeightNorm { get; set; }

    public double VisibleRadiusNorm { get; set; }

    public double VisibleWidthNorm { get; set; }

    public double VisibleHeightNorm { get; set; }

    public bool PointSeedOnly { get; set; }

    public string ScopeHash { get; set; } = string.Empty;

    public string VisibleInfluenceHash { get; set; } = string.Empty;
}
