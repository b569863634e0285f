namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// A user-facing note on a hook plan. Severity is one of "Info", "Warning" or "Critical".
/// </summary>
public sealed class HookWarning
{
    public HookWarningCode Code { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = "Info";
}

/// <summary>
/// A risk the action contract carries, with a 0..1 severity.
/// </summary>
public sealed class HookRiskFlag
{
    public HookRiskFlagKind Kind { get; set; }
    public double Severity { get; set; }
    public string Message { get; set; } = string.Empty;
}
