/*
 * One readiness finding: severity, title, message, and an optional action key and label. The
 * constructor turns null strings into empty ones. IsBlocker, IsWarning and Badge are derived from
 * severity, and Badge shows "OK" for Info or any severity other than Blocker and Warning.
 */
namespace RalmeDor.App.Features.ReadyToPost
{
    public sealed class ReadyToPostIssue
    {
        public ReadyToPostIssue(ReadyToPostIssueSeverity severity, string title, string message, string actionKey = "", string actionText = "")
        {
            Severity = severity;
            Title = title ?? string.Empty;
            Message = message ?? string.Empty;
            ActionKey = actionKey ?? string.Empty;
            ActionText = actionText ?? string.Empty;
        }

        public ReadyToPostIssueSeverity Severity { get; }

        public string Title { get; }

        public string Message { get; }

        public string ActionKey { get; }

        public string ActionText { get; }

        public bool IsBlocker => Severity == ReadyToPostIssueSeverity.Blocker;

        public bool IsWarning => Severity == ReadyToPostIssueSeverity.Warning;

        public string Badge => Severity switch
        {
            ReadyToPostIssueSeverity.Blocker => "Fix",
            ReadyToPostIssueSeverity.Warning => "Check",
            _ => "OK"
        };
    }
}
