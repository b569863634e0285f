/*
 * Declares the value sets for micro-animation planning: an action family, a cue's semantic kind,
 * source and strength, the narrative zone a cue falls in, how confident a target binding is, and
 * the outcome of a plan, plus fixed text tags for each planning step's log lines. The enums are
 * int-backed and numbered from zero in declaration order, except for members declared as aliases.
 * Appending a member keeps existing numbers, while inserting one renumbers every later member.
 */
namespace RalmeDor.Core.Obdemex.MicroAnimation
{
    /// <summary>
    /// A micro-animation action that can be applied to a region of an image.
    /// </summary>
    public enum GmadActionFamily
    {
        /// <summary>
        /// None is zero, the value an unassigned action holds, and Unknown is declared as an alias
        /// of it at the end of the list.
        /// </summary>
        None,
        /// <summary>
        /// Similar names such as EyeBlink, Blink and BlinkEcho, or HairSway and HairMotion, are
        /// distinct values, so code that matches one family does not match the others.
        /// </summary>
        EyeBlink,
        GazeShift,
        MouthOpenAttempt,
        SmileEmerge,
        HeadTiltTurn,
        BreathingPulse,
        BodySwayShift,
        HandTwitchReach,
        StepOrLean,
        HairSway,
        HairIgnite,
        ClothFlutter,
        CrackSpread,
        UnderSkinGlow,
        HornGrowth,
        VeinSpread,
        EyeGlowIgnite,
        AuraPulse,
        LightFlicker,
        FlameEmberBurst,
        SmokeFogDrift,
        ElectricMagicPulse,
        DoorWindowOpen,
        ScreenSymbolWake,
        WaterRippleWave,
        DustDebrisDrift,
        BurstEvent,
        CreatureAppendageMotion,
        ReflectionLeak,
        ActEnter,
        ActExit,
        GlanceTowardTarget,
        HandGesture,
        Highlight,
        ModifierAnger,
        ModifierApology,
        ModifierCaution,
        ModifierConcern,
        ModifierCuriosity,
        ModifierDetermination,
        ModifierDisgust,
        ModifierExcitement,
        ModifierGentility,
        ModifierHungry,
        ModifierJoy,
        ModifierPride,
        ModifierProud,
        ModifierRelief,
        ModifierSadness,
        ModifierScare,
        MoveAcrossSet,
        MoveTowardTarget,
        PointToTarget,
        ReactToTarget,
        Reveal,
        SpeakWithHands,
        Wave,
        GlassBend,
        ParticleSwarm,
        PulseSweep,
        ReflectionTrain,
        RefractionSlice,
        SpecimenInspect,
        WarpShimmer,
        BossLaser,
        GlowPulse,
        LightPass,
        OrbitGlow,
        SpotlightIntro,
        TitleLightSweep,
        ApertureReveal,
        AtmosphereCarry,
        CreatureCorruption,
        CreaturePresence,
        CreatureRise,
        EyeFocusShift,
        FacePressure,
        FireTransfiguration,
        LightTwitch,
        ReflectionMismatch,
        SmileHold,
        SoundAttempt,
        StepPressure,
        WaterImpact,
        Blink,
        Breath,
        DepthProp,
        EyeStrain,
        Flicker,
        Gaze,
        JawWork,
        Lighting,
        Parallax,
        Ramp,
        Reflection,
        Ripple,
        Shadow,
        Shift,
        Transform,
        Tremble,
        WaterLean,
        CharacterSelfGesture,
        ClosedEyesPresenceBeat,
        HostEdgePortraitMotion,
        PortraitMotion,
        TrackedMicroMovement,
        MirrorStare,
        BodySway,
        HandTwitch,
        HeadTilt,
        MouthAttempt,
        StepAndLean,
        BlinkEcho,
        ChromaticBreath,
        DeliberateBlur,
        DisplacementHint,
        EdgeShimmer,
        GraceReveal,
        LensTremor,
        ParallaxGlance,
        PhosphorBreath,
        PostrasteroChorus,
        ResonanceSurface,
        RippleAim,
        SmileFilament,
        CreatureMotion,
        DoorWindowHint,
        DustCarry,
        EmberCarry,
        EnergyPulse,
        EyeGlow,
        FogDrift,
        PresenceShift,
        RevealPulse,
        ScreenInstability,
        WaterRipple,
        AmbientParticleNudge,
        AuraGlowPulse,
        AuraLightFlicker,
        CrackReveal,
        EnvironmentalRipple,
        MouthSpeak,
        OpenBoundaryReveal,
        SmileSettle,
        VisibleVeinGlow,
        CrossSubjectBeat,
        DolliedDrift,
        FocusIsolationBeat,
        LocalZoomInPush,
        LocalZoomOutPull,
        MotionPathDescent,
        OrbitRevealLocal,
        AuraGlow,
        ClothMotion,
        CrackPropagation,
        DustParticles,
        EmotionalGlow,
        FlameBurst,
        HairMotion,
        HeadMicroTurn,
        LightPulse,
        MouthDialogue,
        SmilePulse,
        SmokeDrift,
        Ambient,
        Choreography,
        EnvironmentalWeather,
        Facial,
        Fog,
        ImpactResponse,
        Locomotion,
        ProjectedMotion,
        PunchThrough,
        ToolUse,
        AtmosphereDriftLayer,
        AuraGlowSurge,
        EnvironmentCollapseShake,
        GlyphCurseSigil,
        SurfaceLightFlow,
        DustDrift,
        HeadTurn,
        InnerGlow,
        MouthMovement,
        SmileChange,
        /// <summary>
        /// Auto is the last counted member, with value 185, because the entry after it adds no new
        /// number.
        /// </summary>
        Auto,
        /// <summary>
        /// Unknown = None makes both names equal zero, so Unknown == None is true and a switch
        /// cannot list them as separate cases; Enum.ToString on zero may return either name, so
        /// text built from it should not be compared to one spelling.
        /// </summary>
        Unknown = None
    }

    public enum GmadCueSemanticType
    {
        /// <summary>
        /// Unknown is zero, so a cue whose semantic type was never set reads as Unknown.
        /// </summary>
        Unknown,
        DirectAction,
        StateShift,
        Emission,
        EnvironmentalActivation,
        Atmosphere,
        Morph
    }

    /// <summary>
    /// Where a micro-animation cue was taken from.
    /// </summary>
    public enum GmadCueSource
    {
        /// <summary>
        /// NarrationToken is zero, so an unassigned cue source reports NarrationToken rather than a
        /// neutral value.
        /// </summary>
        NarrationToken,
        ThemeHint,
        ManualOverride,
        ScriptTruth,
        ImportedScript
    }

    public enum GmadCueStrength
    {
        Weak,
        Medium,
        Strong,
        /// <summary>
        /// Numeric order follows declaration, not strength: Major is 3 and Minor is 4, so Minor
        /// &gt; Strong and Minor &gt; Major hold when values are compared.
        /// </summary>
        Major,
        Minor
    }

    public enum GmadNarrativeZone
    {
        /// <summary>
        /// Unknown is zero and None is declared as its alias below, so both names mean the same
        /// value.
        /// </summary>
        Unknown,
        Hook,
        Build,
        Reveal,
        Payoff,
        Cta,
        AmbientCarry,
        Country,
        Culmination,
        EssenceAndHistory,
        A,
        B,
        C,
        D,
        Escalation,
        Transfer,
        AfterimageTail,
        Impact,
        EarlyReveal,
        EmpathyHandoff,
        EscalationSetup,
        CtaTail,
        BuildSecondHalf,
        Ending,
        HookFirstHalf,
        PayoffTetsuo,
        RevealTetsuo,
        /// <summary>
        /// Because None equals Unknown, a switch cannot have separate cases for them, and parsing
        /// the text None gives the same value as Unknown.
        /// </summary>
        None = Unknown
    }

    public enum GmadTargetConfidence
    {
        None,
        Low,
        Medium,
        High,
        /// <summary>
        /// Weak (4), Soft (5) and VerySoft (6) sit above High (3) numerically, so ordering by value
        /// does not rank them below High.
        /// </summary>
        Weak,
        Soft,
        VerySoft
    }

    /// <summary>
    /// The result of micro-animation planning. Only Selected means an action was chosen.
    /// </summary>
    public enum GmadPlanStatus
    {
        /// <summary>
        /// Disabled is zero, so a plan status that was never set reads as Disabled.
        /// </summary>
        Disabled,
        NoNarration,
        NoCue,
        AmbientOnly,
        /// <summary>
        /// Selected has value 4, and later members such as Approved (15) or Fallback (22) are
        /// different values, so a check for Selected does not include them.
        /// </summary>
        Selected,
        Suppressed,
        Blocked,
        Ambient,
        BlockedByCooldown,
        BlockedByTiming,
        NoSignal,
        WeakSignal,
        Rejected,
        SoftFallback,
        Uncertain,
        Approved,
        Vetoed,
        AmbientCarry,
        NoUsefulAction,
        RejectedByHookAlignment,
        RejectedByQuality,
        Skipped,
        Fallback
    }

    /// <summary>
    /// Fixed tags for micro-animation log lines. Renaming one breaks any log search that uses the
    /// old tag.
    /// </summary>
    public static class GmadLogTags
    {
        /// <summary>
        /// These are const fields, so their text is copied into each assembly that uses them when
        /// it compiles, and changing a value needs those assemblies rebuilt to take effect.
        /// </summary>
        public const string CueExtracted = "GMAD_CUE_EXTRACTED";
        public const string CueRejected = "GMAD_CUE_REJECTED";
        public const string ActionSelected = "GMAD_ACTION_SELECTED";
        public const string ActionSuppressed = "GMAD_ACTION_SUPPRESSED";
        public const string TargetBound = "GMAD_TARGET_BOUND";
        public const string TargetUncertain = "GMAD_TARGET_UNCERTAIN";
        public const string TimingPlanned = "GMAD_TIMING_PLANNED";
        public const string TimingVeto = "GMAD_TIMING_VETO";
        public const string PreviewActive = "GMAD_PREVIEW_ACTIVE";
        public const string RenderActive = "GMAD_RENDER_ACTIVE";
        public const string RenderProof = "GMAD_RENDER_PROOF";
        public const string UserFixRequired = "GMAD_USER_FIX_REQUIRED";
        public const string UiReadonly = "GMAD_UI_READONLY";
        public const string UiActionable = "GMAD_UI_ACTIONABLE";
        public const string AmbientOnly = "GMAD_AMBIENT_ONLY";
        /// <summary>
        /// Like every tag here, these values are GMAD_ followed by the member name in upper snake
        /// case, for example CueExtracted gives GMAD_CUE_EXTRACTED.
        /// </summary>
        public const string PreviewRenderParity = "GMAD_PREVIEW_RENDER_PARITY";
        public const string ParityMismatch = "GMAD_PARITY_MISMATCH";
        public const string FallbackApplied = "GMAD_FALLBACK_APPLIED";
    }
}
