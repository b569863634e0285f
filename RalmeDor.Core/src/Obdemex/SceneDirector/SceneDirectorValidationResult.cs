using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector;

/// <summary>
/// One problem found in a scene timeline: a fixed code, a readable message and its severity.
/// </summary>
public sealed class SceneDirectorValidationIssue
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public SceneDirectorValidationSeverity Severity { get; set; }

    public override string ToString() => $"{Severity} {Code}: {Message}";
}

/// <summary>
/// Every issue a validation pass found, in the order found. The timeline is valid while no issue
/// has Error severity; warnings alone keep it valid.
/// </summary>
public sealed class SceneDirectorValidationResult
{
    public List<SceneDirectorValidationIssue> Issues { get; } = new();

    public int ErrorCount => Issues.Count(x => x.Severity == SceneDirectorValidationSeverity.Error);
    public int WarningCount => Issues.Count(x => x.Severity == SceneDirectorValidationSeverity.Warning);
    public bool IsValid => ErrorCount == 0;

    public void AddError(string code, string message)
    {
        Add(code, message, SceneDirectorValidationSeverity.Error);
    }

    public void AddWarning(string code, string message)
    {
        Add(code, message, SceneDirectorValidationSeverity.Warning);
    }

    private void Add(string code, string message, SceneDirectorValidationSeverity severity)
    {
        Issues.Add(new SceneDirectorValidationIssue
        {
            Code = code ?? string.Empty,
            Message = message ?? string.Empty,
            Severity = severity
        });
    }
}
