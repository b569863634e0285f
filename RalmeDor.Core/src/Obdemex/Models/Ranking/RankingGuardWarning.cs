/*
 * Carries one guard warning: a code, a severity that defaults to "Info", a message and a fix hint.
 */
namespace RalmeDor.Core.Obdemex.Models.Ranking;

public class RankingGuardWarning
{
    public string Code { get; set; } = string.Empty;
    public string Severity { get; set; } = "Info";
    public string Message { get; set; } = string.Empty;
    public string FixHint { get; set; } = string.Empty;
}
