/*
 * Choices offered once a render finishes; Later is the default value.
 */
namespace RalmeDor.App.Features.Output;

public enum RenderFinishedPromptChoice
{
    Later,
    Upload,
    OpenFolder
}
