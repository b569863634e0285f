using Serilog;
using RalmeDor.App.UI;
using System;

namespace RalmeDor.App.QoL.Actions;

/// <summary>
/// Create Standard Card event (Early Access lockdown).
/// Standard Card spawn is disabled in this build; use Story Card for Shorts.
/// </summary>
internal static class SpawnStandardCardV1
{
    private static readonly ILogger Log =
        Serilog.Log.ForContext("Component", "QoL.SpawnStandardCardV1");

    /// <summary>
    /// Always returns false: the action is blocked in this build and creates nothing, so callers
    /// treat it as not handled.
    /// </summary>
    public static bool Execute(string source)
    {
        try
        {
            Log.Information("[EA_STANDARD_CREATE_BLOCKED] Source={Source}", source);
            UiFeedback.SetStatus("Standard Card is hidden in this Early Access build. Use Story Card for Shorts.");
            // The longer three-second status gives the user time to read the redirect to Story
            // Card.
            UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(3));
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_SPAWN_FAIL] Source={Source}", source);
            return false;
        }
    }
}
