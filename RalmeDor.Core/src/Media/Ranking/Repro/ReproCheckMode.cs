/*
 * Two repro check modes; an unset value holds Structural (0).
 */
namespace RalmeDor.Core.Media.Ranking.Repro;

public enum ReproCheckMode
{
    Structural,
    ByteExact
}
