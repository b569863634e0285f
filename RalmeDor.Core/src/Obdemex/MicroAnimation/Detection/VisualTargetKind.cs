/*
 * Visual target kinds for detection; Unknown is 0 and the rest number by position, so insertions
 * renumber later members.
 */
using System.Text.Json.Serialization;

namespace RalmeDor.Core.Obdemex.MicroAnimation.Detection;

public enum VisualTargetKind
{
    Unknown = 0,
    Face,
    Eyes,
    Mouth,
    Reflection,
    LightSource,
    DoorOrWindow,
    WaterSurface,
    CrackSurface,
    EnvironmentSurface,
    Fingers,
    Hand,
    Light,
    Window,
    Wrist,
    DoorWindow,
    SurfaceRegion,
    ThreatRegion,
    TimerRegion
}
