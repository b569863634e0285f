/*
 * Pairs a hook strategy family with a reason string and a weight that defaults to 1.0.
 */
namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class AllowedFamilyRule
{
    public HookStrategyFamily Family { get; set; }

    public string Reason { get; set; } = string.Empty;

    public double Weight { get; set; } = 1.0;
}
