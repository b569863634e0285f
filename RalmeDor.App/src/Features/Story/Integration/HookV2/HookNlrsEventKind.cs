
/*
 * Hook event kinds that share names with the Gmad kinds but not numbers: DoorWindowOpen is 4 here
 * and 7 there.
 */
namespace RalmeDor.App.Features.Story.Integration.HookV2;

public enum HookNlrsEventKind
{
    Unknown,
    ThresholdPressure,
    LightFlicker,
    StepOrLean,
    DoorWindowOpen,
    EyeBlink,
    SmileEmerge,
    PayoffHandoff
}
