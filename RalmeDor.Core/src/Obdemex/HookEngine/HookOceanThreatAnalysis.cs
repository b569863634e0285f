/*
 * Mutable result holder with a verdict flag, a score, a list of matched signal strings that starts
 * empty rather than null, a route identifier and four language flags.
 */
using System.Collections.Generic;
using System.Text.Json;
using Serilog;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookOceanThreatAnalysis
{
    public bool IsOceanThreat { get; set; }
    public double Score { get; set; }
    public List<string> MatchedSignals { get; set; } = new();
    public string RouteId { get; set; } = string.Empty;
    public bool HasHullImpactLanguage { get; set; }
    public bool HasShadowMassLanguage { get; set; }
    public bool HasEscalationLadderLanguage { get; set; }
    public bool HasSurfacePayoffLanguage { get; set; }
}
