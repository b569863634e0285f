/*
 * Declares the immutable plan records that the composer nests inside itself. An effect moment ties
 * a toy and an effect to a time span and a media unit, and carries its target geometry,
 * smart-shape data and layer recipe. A transition slot places a transition between a start token
 * and an end token around a boundary time. Its evidence fields default to no dynamic evidence,
 * zero score and pressure, and an empty reason when callers leave them out.
 */
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingRectangleF = System.Drawing.RectangleF;
using DrawingSize = System.Drawing.Size;
using DrawingSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using DrawingTextRenderingHint = System.Drawing.Text.TextRenderingHint;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    internal sealed partial record RecipeEffectMoment(
        string ToyId,
        string EffectId,
        string Label,
        string Reason,
        double StartSeconds,
        double EndSeconds,
        string MediaUnitId,
        SceneDirectorTargetKind TargetKind,
        double X,
        double Y,
        double Width,
        double Height,
        double Radius,
        double Intensity,
        double Spread,
        SceneDirectorRecipeSmartTargetShape SmartShapeKind,
        string SmartShapeIntent,
        SceneDirectorEffectLayerRecipe LayerRecipe);

    /// <summary>
    /// All thirteen fields here reappear with the same names and types in RecipeTransitionSlot, but
    /// GestureToken and DirectionHint swap places there. Positional construction must follow each
    /// record's own order. A field added here is not carried into slots unless it is also added
    /// there.
    /// </summary>
    private sealed record RecipeTransitionSpec(
        string EffectId,
        string Label,
        string GestureToken,
        string DirectionHint,
        string StyleToken,
        double StartX,
        double StartY,
        double EndX,
        double EndY,
        double AngleDegrees,
        double Intensity,
        double DurationSeconds,
        double FadeOutSeconds);

    private sealed partial record RecipeTransitionSlot(
        string StartToken,
        string EndToken,
        double StartSeconds,
        double EndSeconds,
        double BoundaryTimeSeconds,
        string EffectId,
        string Label,
        string DirectionHint,
        string GestureToken,
        string StyleToken,
        double StartX,
        double StartY,
        double EndX,
        double EndY,
        double AngleDegrees,
        double Intensity,
        double DurationSeconds,
        double FadeOutSeconds,
        bool DynamicEvidence = false,
        double EvidenceScore = 0.0,
        double RetentionPressure = 0.0,
        string EvidenceReason = "");
}
