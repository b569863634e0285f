/*
 * Maps motion families onto the three legacy families Depth, Pressure and Focus, and those onto
 * motion effect id strings. IsLegacyFamily and IsBasisFamily split the families into two separate
 * groups. ResolveLegacyOwnerFamily collapses a basis family to a legacy owner, either by a fixed
 * table or by one keyed on the scene phase. ResolveEffectIdForLegacyFamily then turns that owner
 * into an effect id, and ResolveOwnerEffectId chains these two steps.
 * DeriveLegacyFamilyFromEffectId goes the other way, from an id string back to a legacy family.
 * All members are static and pure, with no shared state.
 */
namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    public static class BaseMotionFamilySemantics
    {
        /// <summary>
        /// True only for Depth, Pressure and Focus; None and every basis family give false.
        /// </summary>
        public static bool IsLegacyFamily(BaseMotionFamily family)
        {
            return family == BaseMotionFamily.Depth
                || family == BaseMotionFamily.Pressure
                || family == BaseMotionFamily.Focus;
        }

        /// <summary>
        /// Lists eight families, none of them legacy, so no family passes both checks; None passes
        /// neither.
        /// </summary>
        public static bool IsBasisFamily(BaseMotionFamily family)
        {
            return family == BaseMotionFamily.FireHeat
                || family == BaseMotionFamily.ArcaneForce
                || family == BaseMotionFamily.ShadowPresence
                || family == BaseMotionFamily.ReflectionSurface
                || family == BaseMotionFamily.DustBattlefield
                || family == BaseMotionFamily.CreatureCorruption
                || family == BaseMotionFamily.SacredCosmic
                || family == BaseMotionFamily.TechWake;
        }

        /// <summary>
        /// Phase-free mapping: legacy families pass through unchanged, and each basis family gets
        /// one fixed owner, e.g. FireHeat becomes Pressure and ArcaneForce becomes Depth.
        /// </summary>
        public static BaseMotionFamily ResolveLegacyOwnerFamily(BaseMotionFamily family)
        {
            // Without this early return a legacy family would hit the default arm below and come
            // back as None.
            if (IsLegacyFamily(family))
            {
                return family;
            }

            // The default arm maps None and any family not listed to None, which
            // ResolveEffectIdForLegacyFamily treats as "use the fallback".
            return family switch
            {
                BaseMotionFamily.FireHeat => BaseMotionFamily.Pressure,
                BaseMotionFamily.ArcaneForce => BaseMotionFamily.Depth,
                BaseMotionFamily.ShadowPresence => BaseMotionFamily.Depth,
                BaseMotionFamily.ReflectionSurface => BaseMotionFamily.Focus,
                BaseMotionFamily.DustBattlefield => BaseMotionFamily.Depth,
                BaseMotionFamily.CreatureCorruption => BaseMotionFamily.Focus,
                BaseMotionFamily.SacredCosmic => BaseMotionFamily.Focus,
                BaseMotionFamily.TechWake => BaseMotionFamily.Pressure,
                _ => BaseMotionFamily.None,
            };
        }

        /// <summary>
        /// Phase-aware version of the mapping above: legacy families still pass through, but a
        /// basis family's owner now depends on where the scene sits in the story.
        /// </summary>
        public static BaseMotionFamily ResolveLegacyOwnerFamily(BaseMotionFamily family, VideoStoryScenePhase phase)
        {
            if (IsLegacyFamily(family))
            {
                return family;
            }

            // For every listed basis family, Payoff and OutroHold give Focus. SceneC gives Focus
            // for all of them except FireHeat, which stays Pressure. Each inner default arm covers
            // phases not listed. For FireHeat, ArcaneForce, ShadowPresence, ReflectionSurface,
            // DustBattlefield and TechWake it matches the phase-free owner, but CreatureCorruption
            // and SacredCosmic differ from it.
            return family switch
            {
                BaseMotionFamily.FireHeat => phase switch
                {
                    VideoStoryScenePhase.SceneA => BaseMotionFamily.Pressure,
                    VideoStoryScenePhase.SceneB => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneC => BaseMotionFamily.Pressure,
                    VideoStoryScenePhase.Payoff => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                    _ => BaseMotionFamily.Pressure,
                },
                BaseMotionFamily.ArcaneForce => phase switch
                {
                    VideoStoryScenePhase.SceneA => BaseMotionFamily.Pressure,
                    VideoStoryScenePhase.SceneB => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneC => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.Payoff => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                    _ => BaseMotionFamily.Depth,
                },
                BaseMotionFamily.ShadowPresence => phase switch
                {
                    VideoStoryScenePhase.SceneA => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneB => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneC => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.Payoff => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                    _ => BaseMotionFamily.Depth,
                },
                BaseMotionFamily.ReflectionSurface => phase switch
                {
                    VideoStoryScenePhase.SceneA => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.SceneB => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneC => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.Payoff => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                    _ => BaseMotionFamily.Focus,
                },
                BaseMotionFamily.DustBattlefield => phase switch
                {
                    VideoStoryScenePhase.SceneA => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneB => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneC => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.Payoff => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                    _ => BaseMotionFamily.Depth,
                },
                BaseMotionFamily.CreatureCorruption => phase switch
                {
                    VideoStoryScenePhase.SceneA => BaseMotionFamily.Pressure,
                    VideoStoryScenePhase.SceneB => BaseMotionFamily.Pressure,
                    VideoStoryScenePhase.SceneC => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.Payoff => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                    _ => BaseMotionFamily.Pressure,
                },
                BaseMotionFamily.SacredCosmic => phase switch
                {
                    VideoStoryScenePhase.SceneA => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneB => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneC => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.Payoff => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                    _ => BaseMotionFamily.Depth,
                },
                BaseMotionFamily.TechWake => phase switch
                {
                    VideoStoryScenePhase.SceneA => BaseMotionFamily.Pressure,
                    VideoStoryScenePhase.SceneB => BaseMotionFamily.Depth,
                    VideoStoryScenePhase.SceneC => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.Payoff => BaseMotionFamily.Focus,
                    VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                    _ => BaseMotionFamily.Pressure,
                },
                _ => BaseMotionFamily.None,
            };
        }

        /// <summary>
        /// Pressure and Depth share CineAnchorFlow, and Focus gets CinePayoffLock. Any other
        /// family, None included, returns fallbackEffectId as given, even if it is null.
        /// </summary>
        public static string ResolveEffectIdForLegacyFamily(BaseMotionFamily family, string fallbackEffectId)
        {
            return family switch
            {
                BaseMotionFamily.Pressure => "VS|Motion.CineAnchorFlow",
                BaseMotionFamily.Depth => "VS|Motion.CineAnchorFlow",
                BaseMotionFamily.Focus => "VS|Motion.CinePayoffLock",
                _ => fallbackEffectId,
            };
        }

        /// <summary>
        /// Example: TechWake resolves to Pressure, so the result is "VS|Motion.CineAnchorFlow". A
        /// family that resolves to None returns the fallback.
        /// </summary>
        public static string ResolveOwnerEffectId(BaseMotionFamily family, string fallbackEffectId)
        {
            return ResolveEffectIdForLegacyFamily(ResolveLegacyOwnerFamily(family), fallbackEffectId);
        }

        /// <summary>
        /// Example: FireHeat in Payoff resolves to Focus, giving "VS|Motion.CinePayoffLock". In
        /// SceneB it resolves to Depth, giving "VS|Motion.CineAnchorFlow".
        /// </summary>
        public static string ResolveOwnerEffectId(BaseMotionFamily family, VideoStoryScenePhase phase, string fallbackEffectId)
        {
            return ResolveEffectIdForLegacyFamily(ResolveLegacyOwnerFamily(family, phase), fallbackEffectId);
        }

        /// <summary>
        /// Reverse lookup from an effect id to a legacy family, compared with OrdinalIgnoreCase, so
        /// casing differences still match. A null or unknown id yields None.
        /// </summary>
        public static BaseMotionFamily DeriveLegacyFamilyFromEffectId(string effectId)
        {
            // CineHookPulse is recognised here, but ResolveEffectIdForLegacyFamily never returns
            // it.
            if (string.Equals(effectId, "VS|Motion.CineHookPulse", System.StringComparison.OrdinalIgnoreCase))
            {
                return BaseMotionFamily.Pressure;
            }

            // An id produced for either Pressure or Depth derives back as Depth.
            if (string.Equals(effectId, "VS|Motion.CineAnchorFlow", System.StringComparison.OrdinalIgnoreCase))
            {
                return BaseMotionFamily.Depth;
            }

            if (string.Equals(effectId, "VS|Motion.CinePayoffLock", System.StringComparison.OrdinalIgnoreCase))
            {
                return BaseMotionFamily.Focus;
            }

            // Unrecognised ids, null included, since static string.Equals returns false for null
            // against a non-null string.
            return BaseMotionFamily.None;
        }
    }
}
