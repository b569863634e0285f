
/*
 * Kinds of hook events, with Unknown as the default value.
 */
namespace RalmeDor.App.Features.Story.Animation.HookV2;

public enum HookGmadEventKind
{
    Unknown,
    ThresholdPressure,
    LightFlicker,
    StepOrLean,
    EyeBlink,
    SmileEmerge,
    MouthOpenAttempt,
    DoorWindowOpen,
    ReflectionMismatch,
    AuraPulse,
    PayoffHandoff
}
