/*
 * Declares an empty internal class with no members.
 */
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Services.Rendering.Ranking;
internal class RankingRenderDescriptor
{
}
