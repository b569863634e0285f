/*
 * Lists the choices for entering a Beat Lab variant; Cancel is the default value.
 */
namespace RalmeDor.App.Features.BeatMusic;

public enum BeatLabVariantEntryMode
{
    Cancel,
    WithAutoFx,
    WithoutAutoFx,
    DirectRender
}
