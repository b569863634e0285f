/*
 * Choices offered by the update prompt; Later is the default.
 */
namespace RalmeDor.App.Features.Updates;

public enum UpdatePromptChoice
{
    Later,
    Download,
    Changelog
}
