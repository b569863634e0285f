/*
 * String names of the tuning bridge commands, from Ping and capability queries to preview, tuning
 * and diagnostics; each value spells its constant's name, yet renaming a constant leaves its
 * string unchanged.
 */
namespace RalmeDor.App.TuningBridge.Contracts;

public static class TuningBridgeCommandNames
{
    public const string Ping = "Ping";
    public const string GetCapabilities = "GetCapabilities";
    public const string RequestActiveCardSnapshot = "RequestActiveCardSnapshot";
    public const string GetRecentDiagnostics = "GetRecentDiagnostics";
    public const string SubscribeDiagnostics = "SubscribeDiagnostics";
    public const string TriggerPreview = "TriggerPreview";
    public const string UpdateTuningValue = "UpdateTuningValue";
    public const string GetRuntimeTuningState = "GetRuntimeTuningState";
    public const string ApplyProfile = "ApplyProfile";
    public const string DiagnosticsEvent = "DiagnosticsEvent";
}
