/*
 * Holds guard messages and rolls them up into a result. Each message normalizes its text. The
 * result copies the incoming messages and derives the highest severity, which is Good when there
 * are none. From that severity it exposes warning and block flags. Both text builders pick the
 * same message by one priority order.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public sealed class SceneDirectorLookGuardMessage
{
    public SceneDirectorLookGuardMessage(SceneDirectorLookGuardSeverity severity, string title, string body)
    {
        Severity = severity;
        // A blank title becomes "Worth checking", and a blank body becomes empty. BuildStatusLine
        // then drops the empty body from the line.
        Title = string.IsNullOrWhiteSpace(title) ? "Worth checking" : title.Trim();
        Body = string.IsNullOrWhiteSpace(body) ? string.Empty : body.Trim();
    }

    public SceneDirectorLookGuardSeverity Severity { get; }
    public string Title { get; }
    public string Body { get; }
}

public sealed class SceneDirectorLookGuardResult
{
    public SceneDirectorLookGuardResult(IEnumerable<SceneDirectorLookGuardMessage> messages)
    {
        // A null sequence gives an empty list. ToList makes a new list, so later changes to the
        // caller's collection do not show here.
        Messages = messages?.ToList() ?? new List<SceneDirectorLookGuardMessage>();
        // Severities are compared by their enum order, and the same order drives HasWarnings and
        // IsBlocked.
        HighestSeverity = Messages.Count == 0
            ? SceneDirectorLookGuardSeverity.Good
            : Messages.OrderByDescending(x => x.Severity).First().Severity;
    }

    public IReadOnlyList<SceneDirectorLookGuardMessage> Messages { get; }
    public SceneDirectorLookGuardSeverity HighestSeverity { get; }
    public bool HasWarnings => HighestSeverity >= SceneDirectorLookGuardSeverity.Warning;
    public bool IsBlocked => HighestSeverity == SceneDirectorLookGuardSeverity.Block;

    public string BuildShortSummary()
    {
        // Priority is the first Warning-or-higher message in list order, then the first Info, then
        // the first message of any severity. With no messages, the safe text is returned.
        var first = Messages.FirstOrDefault(x => x.Severity >= SceneDirectorLookGuardSeverity.Warning)
            ?? Messages.FirstOrDefault(x => x.Severity == SceneDirectorLookGuardSeverity.Info)
            ?? Messages.FirstOrDefault();
        return first?.Title ?? "Looks safe to try.";
    }

    public string BuildStatusLine()
    {
        var message = Messages.FirstOrDefault(x => x.Severity >= SceneDirectorLookGuardSeverity.Warning)
            ?? Messages.FirstOrDefault(x => x.Severity == SceneDirectorLookGuardSeverity.Info)
            ?? Messages.FirstOrDefault();
        if (message == null)
        {
            return "Looks safe to try.";
        }

        // Title and body are joined with one space, for example "Check the fade-out. If the end
        // frame…".
        return string.IsNullOrWhiteSpace(message.Body)
            ? message.Title
            : message.Title + " " + message.Body;
    }
}
