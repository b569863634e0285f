/*
 * Scene truth owners with explicit values 0–10, so reordering keeps numbers; None (0) is the unset
 * value.
 */
namespace RalmeDor.Core.Obdemex.SceneDirector;

public enum SceneTruthOwner
{
    None = 0,
    HookAuthority = 1,
    SceneDirectorSession = 2,
    SceneDirectorCommitted = 3,
    ProjectPersistence = 4,
    Recovery = 5,
    LegacyPersistence = 6,
    Timeline = 7,
    TimelineCameraAuthority = 8,
    TimelineShotContractAuthority = 9,
    TimelineStructureCarrierOnly = 10
}
