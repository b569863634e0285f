/*
 * Ranks look guard results, rising in value from Good to Block.
 */
using RalmeDor.App.ObdemexCanvas.Views.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public enum SceneDirectorLookGuardSeverity
{
    Good,
    Info,
    Warning,
    Block
}
