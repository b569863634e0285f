/*
 * Five named narrative beats, with Hook as the zero-valued default.
 */
namespace RalmeDor.Core.Services.TTS;

public enum StoryBeat
{
    Hook,
    Context,
    Escalation,
    Reveal,
    OpenLoop
}
