/*
 * Turns a normalized drag from a start point to an end point into a transition gesture and picks
 * an effect id, a readable label and a direction word for it. Drags shorter than 0.08 are
 * rejected. Longer ones are classed as horizontal, vertical or diagonal by which axis dominates,
 * then as push or gate, or tear or gate, by drag length and by whether either end lies near the
 * frame edge.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public static class SceneDirectorTransitionGestureInterpreter
{
    public static bool TryCreate(
        double startXNorm,
        double startYNorm,
        double endXNorm,
        double endYNorm,
        out SceneDirectorTransitionGesture gesture,
        out string effectId,
        out string label,
        out string directionalHint)
    {
        // The out values must be assigned before the early return, so a rejected drag yields an
        // empty gesture and empty strings.
        gesture = new SceneDirectorTransitionGesture();
        effectId = string.Empty;
        label = string.Empty;
        directionalHint = string.Empty;

        double dx = endXNorm - startXNorm;
        double dy = endYNorm - startYNorm;
        double magnitude = Math.Sqrt(dx * dx + dy * dy);
        if (magnitude < 0.08)
        {
            return false;
        }

        double absX = Math.Abs(dx);
        double absY = Math.Abs(dy);
        // An axis dominates only when it exceeds the other by more than 1.35 times; anything in
        // between is treated as diagonal. Example: dx 0.30 and dy −0.25 is neither horizontal nor
        // vertical.
        bool isHorizontal = absX > absY * 1.35;
        bool isVertical = absY > absX * 1.35;
        // An end counts as near the edge when it lies within 0.16 of any border, so an end x of
        // 0.90 (≥ 0.84) qualifies.
        bool isEdge = IsNearEdge(startXNorm, startYNorm, threshold: 0.16)
                      || IsNearEdge(endXNorm, endYNorm, threshold: 0.16);
        // dy is negated because positive dy is treated as downward here, so a positive angle means
        // an upward drag.
        double angleDegrees = Math.Atan2(-dy, dx) * (180d / Math.PI);

        gesture = new SceneDirectorTransitionGesture
        {
            StartXNorm = startXNorm,
            StartYNorm = startYNorm,
            EndXNorm = endXNorm,
            EndYNorm = endYNorm,
            Magnitude = Math.Clamp(magnitude, 0d, 1.25),
            AngleDegrees = angleDegrees,
            IsEdgeBiased = isEdge
        };
        gesture.Normalize();

        if (isHorizontal)
        {
            directionalHint = dx >= 0 ? "Right" : "Left";
            gesture.GestureToken = dx >= 0 ? "PushRight" : "PushLeft";
            // The Magnitude thresholds are checked after Normalize has run. Example: (0.5, 0.5) to
            // (0.9, 0.55) has length ≈ 0.40 but ends near the edge, so it becomes "Forward push
            // right".
            if (isEdge || gesture.Magnitude >= 0.46)
            {
                effectId = "VS|Transition.SD.ForwardPush";
                label = dx >= 0 ? "Forward push right" : "Forward push left";
                gesture.StyleToken = "ForwardPush";
            }
            else
            {
                effectId = "VS|Transition.SD.Gate";
                label = dx >= 0 ? "Side gate right" : "Side gate left";
                gesture.StyleToken = "SideGate";
            }

            return true;
        }

        // Every vertical drag uses the gate effect; edge proximity only changes the label.
        if (isVertical)
        {
            directionalHint = dy >= 0 ? "Down" : "Up";
            gesture.GestureToken = dy >= 0 ? "SweepDown" : "SweepUp";
            gesture.StyleToken = "VerticalSweep";
            effectId = "VS|Transition.SD.Gate";
            label = dy >= 0
                ? isEdge ? "Drop sweep" : "Sweep down"
                : isEdge ? "Lift sweep" : "Sweep up";
            return true;
        }

        // Diagonal drags use the quadrant name as both the hint and the gesture token.
        directionalHint = dx >= 0
            ? dy >= 0 ? "DownRight" : "UpRight"
            : dy >= 0 ? "DownLeft" : "UpLeft";
        gesture.GestureToken = directionalHint;
        // Example: dx 0.30 and dy −0.25 gives length ≈ 0.39, which is at least 0.34, so the result
        // is a DiagonalTear with hint UpRight.
        if (gesture.Magnitude >= 0.34)
        {
            effectId = "VS|Transition.SD.DiagonalTear";
            gesture.StyleToken = "DiagonalTear";
            label = BuildDiagonalTearLabel(directionalHint, isEdge);
        }
        else
        {
            effectId = "VS|Transition.SD.Gate";
            gesture.StyleToken = "DiagonalGate";
            label = "Diagonal gate";
        }

        return true;
    }

    private static bool IsNearEdge(double xNorm, double yNorm, double threshold)
    {
        return xNorm <= threshold
               || xNorm >= 1d - threshold
               || yNorm <= threshold
               || yNorm >= 1d - threshold;
    }

    /// <summary>
    /// Hints from TryCreate are always one of the four quadrants, so the bare-prefix arm is not
    /// reached from there.
    /// </summary>
    private static string BuildDiagonalTearLabel(string directionalHint, bool edgeBiased)
    {
        string prefix = edgeBiased ? "Edge tear" : "Diagonal tear";
        return directionalHint switch
        {
            "UpRight" => prefix + " up-right",
            "DownRight" => prefix + " down-right",
            "UpLeft" => prefix + " up-left",
            "DownLeft" => prefix + " down-left",
            _ => prefix
        };
    }
}
