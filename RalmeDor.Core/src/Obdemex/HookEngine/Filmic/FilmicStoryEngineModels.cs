/*
 * Label sets for scene roles, target image regions, reveal visibility, relations between visuals,
 * scene archetypes and image sources. Each of the six enums starts with Unknown, so an unassigned
 * field reads as Unknown rather than as a real label.
 */
namespace RalmeDor.Core.Obdemex.HookEngine.Filmic
{
    public enum FilmicSceneRoleKind
    {
        Unknown,
        HookImmediate,
        FalseCalm,
        EnvironmentalOmen,
        HiddenThreatSetup,
        SuspicionBuild,
        Escalation,
        PartialReveal,
        Confirmation,
        ThreatApproach,
        TransformationSetup,
        PayoffReveal,
        TruthLock,
        Aftershock,
        CTARelease,
        AmbiguousAnomaly,
        EerieWrongness
    }

    /// <summary>
    /// Has both Unknown, at zero, and None, as the last member; these are distinct values.
    /// </summary>
    public enum FilmicTargetRegionKind
    {
        Unknown,
        PrimarySubjectRegion,
        SecondarySubjectRegion,
        ThreatRegion,
        RevealRegion,
        SafeNegativeSpace,
        ReflectionRegion,
        WaterSurfaceRegion,
        VanishingPointRegion,
        DoorwayThresholdRegion,
        PayoffRegion,
        ProtectedLateRevealRegion,
        ContrastHotspotRegion,
        SilhouetteRegion,
        None
    }

    /// <summary>
    /// Declared from Locked to Unrestricted, so the numeric values rise as visibility opens up, and
    /// ordered comparisons follow that scale.
    /// </summary>
    public enum RevealVisibilityLevel
    {
        Unknown,
        Locked,
        HintOnly,
        Localizable,
        Confirmable,
        Unrestricted
    }

    public enum VisualSequenceRelationKind
    {
        Unknown,
        Escalation,
        Confirmation,
        Contradiction,
        RevealHandoff,
        Approach,
        Transformation,
        AtmosphereCarryover,
        PayoffIgnition,
        VisualEcho,
        MirrorRelation,
        ShadowProgression,
        ScaleConfirmation,
        EscalatingReveal
    }

    public enum SceneArchetypeKind
    {
        Unknown,
        DarkWaterThreat,
        HauntedHallway,
        ReflectionAnomaly,
        HiddenWatcher,
        FaceDreadCloseUp,
        DistantFigureScaleThreat,
        FalseCalmVoid,
        DoorThresholdSuspense,
        SurfaceDisturbance,
        OcularFixation,
        CorridorPull,
        /// <summary>
        /// Shares its name with a FilmicSceneRoleKind member, but it is a separate enum type with
        /// its own value, so converting between the two by number would not match the names.
        /// </summary>
        EnvironmentalOmen
    }

    public enum VisualStorySourceKind
    {
        Unknown,
        LegacyHookImage,
        SlideImage,
        StoryStartImage,
        StoryMidImage,
        StoryEndImage,
        ImportedImage,
        GeneratedPreview,
        VideoFrameSearch
    }

}
