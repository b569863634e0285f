using RalmeDor.Core.Obdemex.Models.Animatics;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.Workspace;
