/*
 * Builds the list of looks shown for an audition mode. Transitions and FullSceneLooks modes each
 * return one placeholder item without reading the toy catalog. Every other mode maps each
 * inspector definition from the toy catalog into an item. Favorites mode then keeps only the items
 * whose LookId is in the supplied set, and falls back to a single placeholder when none match, so
 * that mode never returns an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookAuditionCatalog
{
    public IReadOnlyList<SceneDirectorLookAuditionItem> Build(
        SceneToyCatalog toyCatalog,
        SceneDirectorLookAuditionMode mode,
        IReadOnlySet<string>? favoriteLookIds = null)
    {
        if (mode == SceneDirectorLookAuditionMode.Transitions)
        {
            return new[]
            {
                SceneDirectorLookAuditionItem.Placeholder(
                    "TransitionPreview",
                    "Transition previews",
                    "Transitions",
                    "Preview scene-to-scene moves here soon.")
            };
        }

        if (mode == SceneDirectorLookAuditionMode.FullSceneLooks)
        {
            return new[]
            {
                SceneDirectorLookAuditionItem.Placeholder(
                    "FullScenePreview",
                    "Full-scene looks",
                    "Full Scene Looks",
                    "Whole-frame mood looks will live here.")
            };
        }

        // Both the Favorites mode and the default mode start from this full list; only Favorites
        // filters it.
        var items = toyCatalog.GetInspectorDefinitions()
            .Select(SceneDirectorLookAuditionItem.FromToy)
            .ToList();

        if (mode == SceneDirectorLookAuditionMode.Favorites)
        {
            // When favoriteLookIds is null, the null-conditional call yields null rather than
            // false, and null fails the == true test. Every item is then dropped and the
            // empty-favorites placeholder is returned.
            var favorites = items.Where(x => favoriteLookIds?.Contains(x.LookId) == true).ToList();
            return favorites.Count > 0
                ? favorites
                : new[]
                {
                    SceneDirectorLookAuditionItem.Placeholder(
                        "FavoritesEmpty",
                        "No saved looks yet",
                        "Favorites",
                        "Right-click any useful look and save it here.")
                };
        }

        return items;
    }
}
