/*
 * Composites two equal-size RGBA frames into one transition frame on the CPU. Compose validates
 * sizes and clamps its inputs. When dominanceClamp ≥ 0.5 turns on lock mode, it also remaps
 * progress through hold compression, reveal delay and gamma. It then either delegates to the
 * tear-morph routine or builds each row as a vertical cut, with target pixels left of the cut,
 * source pixels right of it, and a seam band drawn over it. Hash provides deterministic per-row
 * and per-zone variation from the seed, so the same inputs always produce the same frame.
 */
using System;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions
{
    internal static class VsTransitionCpuCompositor
    {
        /// <summary>
        /// Returns a newly allocated frame and only reads the inputs. It throws if either buffer is
        /// not width × height × 4 bytes.
        /// </summary>
        public static byte[] Compose(
            byte[] srcRgba,
            byte[] dstRgba,
            int width,
            int height,
            float progress,
            float intensity,
            float fade,
            int seed,
            VsTransitionCpuMode mode,
            float dominanceClamp = 0f,
            float holdMaxSec = 0f,
            float transitionDurationSec = 0f,
            float targetRevealDelay = 0f,
            float targetRevealGamma = 1f)
        {
            // checked throws on overflow instead of wrapping for very large dimensions.
            int needed = checked(width * height * 4);
            if (srcRgba.Length != needed) throw new ArgumentException("srcRgba size mismatch.", nameof(srcRgba));
            if (dstRgba.Length != needed) throw new ArgumentException("dstRgba size mismatch.", nameof(dstRgba));

            progress = Clamp01(progress);
            intensity = Math.Clamp(intensity, 0f, 3f);
            fade = Clamp01(fade);
            dominanceClamp = Clamp01(dominanceClamp);
            targetRevealDelay = Clamp01(targetRevealDelay);
            targetRevealGamma = Math.Clamp(targetRevealGamma, 0.25f, 4f);
            // Lock mode turns on all the progress remapping and the crisp-seam rules below.
            bool dominanceLockEnabled = dominanceClamp >= 0.5f;

            // Hold compression finishes the transition by holdMaxSec. Example: a 2 s duration with
            // a 1.5 s hold maps progress 0.6 to 0.8 and reaches 1 at 0.75.
            if (dominanceLockEnabled && transitionDurationSec > 0.001f && holdMaxSec > 0.001f && holdMaxSec < transitionDurationSec)
            {
                progress = Clamp01(progress * (transitionDurationSec / holdMaxSec));
            }

            float resolvedProgress = progress;
            if (dominanceLockEnabled && targetRevealDelay > 0.0001f)
            {
                // Delay remap. Example: a delay of 0.04 keeps progress 0.04 at 0 and maps 0.52 to
                // 0.5.
                float remapped = (progress - targetRevealDelay) / Math.Max(0.0001f, 1f - targetRevealDelay);
                resolvedProgress = Clamp01(remapped);
            }

            if (dominanceLockEnabled)
            {
                if (Math.Abs(targetRevealGamma - 1f) > 0.0001f)
                {
                    // A gamma above 1 slows the early reveal slightly. Example: 0.5^1.02 ≈ 0.493.
                    resolvedProgress = (float)Math.Pow(resolvedProgress, (double)targetRevealGamma);
                }

                // Terminal guarantee: once the transition has crossed its resolution point,
                // every downstream CPU/GPU/packet path must converge to the actual target
                // slide pixels. A secondary SceneDirector layer may still add polish above
                // this base, but it must never be what finally arrives at the target.
                if (progress >= 0.985f)
                {
                    // This early exit tests the compressed progress, not the resolved one. It
                    // returns a copy of the target.
                    var exact = new byte[needed];
                    Buffer.BlockCopy(dstRgba, 0, exact, 0, needed);
                    return exact;
                }
            }

            if (mode == VsTransitionCpuMode.DimensionalTearMorph)
            {
                // Tear mode receives the resolved progress. The final-frame override below tests
                // the compressed one.
                var torn = ComposeDimensionalTearMorph(srcRgba, dstRgba, width, height, resolvedProgress, intensity, fade, seed);
                if (progress >= 0.999f)
                    Buffer.BlockCopy(dstRgba, 0, torn, 0, needed);
                return torn;
            }

            // Split-plane geometry: NEW = x < split, OLD = x >= split.

            int split = (int)Math.Round(resolvedProgress * (width - 1));

            // Seam breathing: changes over time/progress to avoid robotic identical crack every frame.
            int seamW = mode == VsTransitionCpuMode.InkRevealMorph ? 22 : 14;
            // Seam width scales with intensity clamped to 0.25–2.5. Example: Ink mode at intensity
            // 2.5 gives 55 px.
            seamW = (int)Math.Round(seamW * Math.Clamp(intensity, 0.25f, 2.5f));

            // Keep SceneDirector-controlled transitions clean. Fine serrated crack edges,
            // jitter width, and low-alpha luminous echo look like video blur once they sit
            // next to GPU focus-gate reveal frames. Those legacy effects remain available,
            // but FC/SceneDirector targets prioritize translation, crisp boundary, and no
            // source/target blur.
            if (dominanceLockEnabled)
            {
                // In lock mode the seam is capped at 8 px.
                seamW = Math.Min(seamW, 8);
            }

            // Important editorial rule for first-class Scene Director transitions:
            // progress = 0 must be source-only. A seam breathing/crack pass at frame 0
            // exposes target pixels and makes the transition feel like it has already
            // begun before the outgoing object has been given time to leave the frame.
            if (dominanceLockEnabled && resolvedProgress <= 0.0001f)
            {
                // A zero seam at resolved progress 0 keeps the first frame source-only.
                seamW = 0;
            }

            int stride = width * 4;
            var o = new byte[needed];

            // Per-row jitter scales with intensity and fade, so it drops to 0 once the fade
            // reaches 0.
            int jitter = mode == VsTransitionCpuMode.InkRevealMorph ? 48 : 26;
            jitter = (int)Math.Round(jitter * intensity * fade);

            // Important editorial rule: no independent seam/torn-rectangle motion.
            // The outgoing and incoming media share one fixed, opaque boundary. Any jitter
            // here individually moves source/target pixels and makes the transition look
            // intentionally off-frame rather than a coherent reveal-gate cut.
            if (dominanceLockEnabled)
            {
                jitter = 0;
            }
            if (dominanceLockEnabled && resolvedProgress <= 0.0001f)
            {
                jitter = 0;
            }

            for (int y = 0; y < height; y++)
            {
                // Jitter line (avoid per-pixel noise branches).
                int jit = 0;
                // The row offset lies in [-jitter, jitter] and depends only on the seed and row
                // index.
                if (jitter > 0)
                {
                    uint h = Hash((uint)seed, (uint)y);
                    jit = (int)(h % (uint)(jitter * 2 + 1)) - jitter;
                }

                int cut = split + jit;
                cut = Math.Clamp(cut, 0, width - 1);

                // Ink Reveal: delay incoming reveal until late, then "hard" reveal.
                float revealAssist = dominanceLockEnabled
                    ? Math.Clamp((resolvedProgress - 0.02f) / 0.98f, 0f, 1f)
                    : Math.Clamp((progress - 0.58f) / 0.38f, 0f, 1f);
                // Smoothstep of the reveal assist. It sets a minimum cut that pushes the boundary
                // rightward late in the transition.
                revealAssist = revealAssist * revealAssist * (3f - 2f * revealAssist);

                // Example in lock mode: resolved 0.5 gives a minimum cut of about 0.48 × width,
                // which does not override the split. Resolved 0.9 gives about 0.97, which does.
                // Example outside lock mode: progress 0.77 gives a minimum cut of half the width.
                int minCut = (int)Math.Round(revealAssist * (width - 1));
                if (cut < minCut) cut = minCut;

                int rowOff = y * stride;

                if (dominanceLockEnabled)
                {
                    // Hard editorial contract:
                    // x < cut  -> TARGET / INCOMING slide
                    // x >= cut -> SOURCE / OUTGOING slide
                    //
                    // Do not feather the body. The visible seam must be opaque, narrow, and
                    // must never reveal both media planes over each other.
                    int safeCut = Math.Clamp(cut, 0, width - 1);
                    // The seam starts at the cut and extends right over the source side, clamped
                    // to the last column.
                    int seamStart = safeCut;
                    int seamEnd = Math.Min(width - 1, safeCut + seamW);

                    // Target pixels fill the columns left of the seam.
                    int prefixBytes = seamStart * 4;
                    if (prefixBytes > 0)
                        Buffer.BlockCopy(dstRgba, rowOff, o, rowOff, prefixBytes);

                    // With a seam, the source starts after its last column. Without one, it starts
                    // at the cut, so the row has no gap.
                    int suffixStartPixel = seamW > 0 ? seamEnd + 1 : seamStart;
                    if (suffixStartPixel < width)
                    {
                        int suffixStart = rowOff + suffixStartPixel * 4;
                        int suffixBytes = (width - suffixStartPixel) * 4;
                        Buffer.BlockCopy(srcRgba, suffixStart, o, suffixStart, suffixBytes);
                    }

                    // Thin structural seam only. Keep it crisp and luminous; do not stack
                    // a bright veil across the whole incoming body.
                    if (seamW > 0 && resolvedProgress > 0.0001f)
                    {
                        // Within the seam, weight runs from pure target at seamStart toward
                        // source. A small tint of at most 0.10 × intensity × fade is added.
                        // Example: at intensity 1 and fade 1, the first seam column gains +1, +1.8
                        // and +2 on R, G and B.
                        int seamWidthPx = Math.Max(1, seamEnd - seamStart + 1);
                        for (int x = seamStart; x <= seamEnd; x++)
                        {
                            float bounds = (float)(x - seamStart) / seamWidthPx;
                            float structure = 1f - bounds;
                            structure = Math.Clamp(structure, 0f, 1f);
                            structure *= 0.10f * intensity * fade;

                            int idx = rowOff + x * 4;
                            byte sr = srcRgba[idx];
                            byte sg = srcRgba[idx + 1];
                            byte sb = srcRgba[idx + 2];
                            byte tr = dstRgba[idx];
                            byte tg = dstRgba[idx + 1];
                            byte tb = dstRgba[idx + 2];

                            float r = sr * bounds + tr * (1f - bounds);
                            float g = sg * bounds + tg * (1f - bounds);
                            float b = sb * bounds + tb * (1f - bounds);

                            r = Math.Clamp(r + structure * 10f, 0f, 255f);
                            g = Math.Clamp(g + structure * 18f, 0f, 255f);
                            b = Math.Clamp(b + structure * 20f, 0f, 255f);

                            o[idx] = (byte)r;
                            o[idx + 1] = (byte)g;
                            o[idx + 2] = (byte)b;
                            // Seam pixels are written fully opaque.
                            o[idx + 3] = 255;
                        }
                    }
                }
                else
                {
                    // Outside lock mode: target fills columns left of the cut and source fills the
                    // rest of the row.
                    int prefixBytes = cut * 4;
                    if (prefixBytes > 0)
                        Buffer.BlockCopy(dstRgba, rowOff, o, rowOff, prefixBytes);

                    int suffixStart = rowOff + prefixBytes;
                    int suffixBytes = stride - prefixBytes;
                    if (suffixBytes > 0)
                        Buffer.BlockCopy(srcRgba, suffixStart, o, suffixStart, suffixBytes);

                    if (seamW > 0 && resolvedProgress > 0.0001f)
                    {
                        // This seam spans the cut by seamW on each side, overwriting both target
                        // and source pixels there.
                        int s0 = Math.Max(0, cut - seamW);
                        int s1 = Math.Min(width - 1, cut + seamW);
                        int den = Math.Max(1, s1 - s0);

                        for (int x = s0; x <= s1; x++)
                        {
                            float denom = (float)(x - s0) / den;

                            // Smooth blend plus "ink" feeling.
                            float t = denom * denom * (3f - 2f * denom);

                            // Ink bar weight (strongest mid-seam).
                            float ink = 1f - Math.Abs((denom - 0.5f) * 2f);
                            ink = Math.Clamp(ink, 0f, 1f);
                            ink *= 0.22f * intensity * fade;

                            int idx = rowOff + x * 4;

                            byte sr = srcRgba[idx];
                            byte sg = srcRgba[idx + 1];
                            byte sb = srcRgba[idx + 2];

                            byte dr = dstRgba[idx];
                            byte dg = dstRgba[idx + 1];
                            byte db = dstRgba[idx + 2];

                            float r = dr * (1f - t) + sr * t;
                            float g = dg * (1f - t) + sg * t;
                            float b = db * (1f - t) + sb * t;

                            r = Math.Clamp(r + ink * 20f, 0f, 255f);
                            g = Math.Clamp(g + ink * 90f, 0f, 255f);
                            b = Math.Clamp(b + ink * 120f, 0f, 255f);

                            o[idx] = (byte)r;
                            o[idx + 1] = (byte)g;
                            o[idx + 2] = (byte)b;
                            o[idx + 3] = 255;
                        }
                    }
                }
            }

            // The last frame is forced to the exact target whatever mode or seam was drawn.
            if (progress >= 0.999f)
                Buffer.BlockCopy(dstRgba, 0, o, 0, needed);

            return o;
        }

        /// <summary>
        /// Each pixel starts from the source until the flip phase and from the target afterwards.
        /// Wavy vertical zone bands then show the other image in their core and a brightened blend
        /// in their margin.
        /// </summary>
        private static byte[] ComposeDimensionalTearMorph(byte[] srcRgba, byte[] dstRgba, int width, int height, float progress, float intensity, float fade, int seed)
        {
            var output = new byte[checked(width * height * 4)];
            progress = Clamp01(progress);
            intensity = Math.Clamp(intensity, 0.25f, 3f);
            fade = Clamp01(fade);

            // Between 3 and 9 zones, fixed by the seed.
            int zoneCount = 3 + (int)(Hash((uint)seed, 17) % 7u);
            float edgeStart = SmoothStep(0.05f, 1f, progress);
            // Core reach and margin width grow with progress. Example: at full progress and
            // intensity 1, the reach is 60 px and the margin 24 px.
            float edgeReach = (12f + 48f * intensity) * edgeStart;
            float edgeWidth = (6f + 18f * intensity) * edgeStart;

            // The smoothstep passes 0.5 at its midpoint, so the flip happens once progress exceeds
            // 0.8.
            bool flipPhase = SmoothStep(0.65f, 0.95f, progress) > 0.5f;
            int stride = width * 4;

            for (int y = 0; y < height; y++)
            {
                // A per-row offset in [-1, 1] that shifts every band edge on that row.
                float normalizedY = ((Hash((uint)seed, (uint)y) & 1023u) / 1023f) * 2f - 1f;

                for (int x = 0; x < width; x++)
                {
                    bool useAfter = flipPhase;
                    int i = y * stride + x * 4;
                    CopyPixel(useAfter ? dstRgba : srcRgba, output, i);

                    bool insideBlob = false;
                    bool insideEdge = false;

                    for (int z = 0; z < zoneCount; z++)
                    {
                        // h depends only on the zone, which fixes the band centre, amplitude and
                        // frequency. h2 also varies by row and shifts the sine phase.
                        uint h = Hash((uint)seed, (uint)(z * 977 + 123));
                        uint h2 = Hash((uint)seed, (uint)(z * 733 + y * 13));
                        float bandCenter = h % (uint)width;
                        // Amplitude ranges from 30 to 89.5 px. Frequency ranges from about 0.004
                        // to 0.00655 rad/px.
                        float amplitude = 30f + (h % 120u) * 0.5f;
                        float frequency = 0.004f + ((h >> 8) & 0xFFu) * (1f / 100000f);
                        float edge = bandCenter + (float)Math.Sin((y + (h2 & 0xFFu)) * frequency) * amplitude + normalizedY * (10f * intensity);
                        float distance = Math.Abs(x - edge);

                        if (distance <= edgeReach)
                        {
                            insideBlob = true;
                        }
                        else if (distance <= edgeReach + edgeWidth)
                        {
                            insideEdge = true;
                        }

                        // Any core hit ends the zone scan. A margin hit from an earlier zone is
                        // then overridden by the core.
                        if (insideBlob)
                        {
                            break;
                        }
                    }

                    if (insideBlob)
                    {
                        CopyPixel(useAfter ? srcRgba : dstRgba, output, i);
                    }
                    else if (insideEdge)
                    {
                        // BlendEdge weights the target by t, so the margin favours the target
                        // (0.65) before the flip and the source after it.
                        BlendEdge(srcRgba, dstRgba, output, i, useAfter ? 0.35f : 0.65f, intensity);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Copies all four bytes, alpha included.
        /// </summary>
        private static void CopyPixel(byte[] src, byte[] dst, int i)
        {
            dst[i] = src[i];
            dst[i + 1] = src[i + 1];
            dst[i + 2] = src[i + 2];
            dst[i + 3] = src[i + 3];
        }

        /// <summary>
        /// Mixes a toward b by t and adds a brightening veil of 0.5–6 levels, capped at 255. Alpha
        /// is set to 255.
        /// </summary>
        private static void BlendEdge(byte[] a, byte[] b, byte[] dst, int i, float t, float intensity)
        {
            float o = 1f - t;
            float r = a[i] * o + b[i] * t;
            float g = a[i + 1] * o + b[i + 1] * t;
            float bb = a[i + 2] * o + b[i + 2] * t;
            float veil = 2f * Math.Clamp(intensity, 0.25f, 3f);
            r = Math.Min(255f, r + veil);
            g = Math.Min(255f, g + veil);
            bb = Math.Min(255f, bb + veil);
            dst[i] = (byte)r;
            dst[i + 1] = (byte)g;
            dst[i + 2] = (byte)bb;
            dst[i + 3] = 255;
        }

        /// <summary>
        /// Maps t from [a, b] onto a clamped smoothstep. It assumes a ≠ b.
        /// </summary>
        private static float SmoothStep(float a, float b, float t)
        {
            t = Clamp01((t - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Unclamped variant, so callers must pass a value already in [0, 1].
        /// </summary>
        private static float SmoothStep(float t)
        {
            return t * t * (3f - 2f * t);
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>
        /// Deterministic integer mixing of seed and value. Arithmetic wraps inside unchecked, and
        /// equal inputs always give equal outputs.
        /// </summary>
        private static uint Hash(uint seed, uint v)
        {
            unchecked
            {
                uint h = seed ^ (v + 0x9E3779B9u);
                h = (h ^ (h >> 16)) * 0x7FEB352Du;
                h = (h ^ (h >> 15)) * 0x846CA68Bu;
                return h ^ (h >> 16);
            }
        }
    }
}
