/*
 * Handles every request to open the ranking dock by logging the block and showing a toast and
 * status notice. It always returns false, so the shortcut is not marked handled by the router
 * path.
 */
using System;
using Serilog;

namespace RalmeDor.App.QoL.Actions;

internal static class OpenRankingDockToolsV1
{
    static readonly ILogger Log = Serilog.Log.ForContext("Component", "QoL.OpenRankingDockToolsV1");

    public static bool Execute(string source)
    {
        try
        {
            // Early Access block: keep all Ranking/Dock open routes disabled.
            Log.Information("[EA_RANKING_DOCK_BLOCKED] Source={Source}", source);
            UI.UiFeedback.Toast("Ranking Card is disabled for Early Access.");
            UI.UiFeedback.SetStatus("Ranking Card is disabled for Early Access.");
            // The status text stays up for 4 seconds, longer than the delete notices.
            UI.UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(4));
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_DOCK_OPEN_FAIL] Source={Source}", source);
            return false;
        }
    }
}
