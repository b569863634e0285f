/*
 * The folded outcome of a readiness check: overall severity, title, summary, the full issue list
 * and the action to suggest first. The constructor replaces null strings with empty ones and a
 * null issue list with an empty list.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Features.ReadyToPost
{
    public sealed class ReadyToPostResult
    {
        public ReadyToPostResult(
            ReadyToPostSeverity severity,
            string title,
            string summary,
            IReadOnlyList<ReadyToPostIssue> issues,
            string primaryActionKey,
            string primaryActionText)
        {
            Severity = severity;
            Title = title ?? string.Empty;
            Summary = summary ?? string.Empty;
            Issues = issues ?? new List<ReadyToPostIssue>();
            PrimaryActionKey = primaryActionKey ?? string.Empty;
            PrimaryActionText = primaryActionText ?? string.Empty;
        }

        public ReadyToPostSeverity Severity { get; }

        public string Title { get; }

        public string Summary { get; }

        public IReadOnlyList<ReadyToPostIssue> Issues { get; }

        public string PrimaryActionKey { get; }

        public string PrimaryActionText { get; }

        /// <summary>
        /// Only Red blocks rendering. Amber still renders, but the button reads "Render anyway".
        /// </summary>
        public bool BlocksRender => Severity == ReadyToPostSeverity.Red;

        public bool CanRender => !BlocksRender;

        /// <summary>
        /// Both counts are recomputed from Issues every time they are read.
        /// </summary>
        public int BlockerCount => Issues.Count(x => x.IsBlocker);

        public int WarningCount => Issues.Count(x => x.IsWarning);

        public string BadgeText => Severity switch
        {
            ReadyToPostSeverity.Green => "Ready",
            ReadyToPostSeverity.Amber => "Check this",
            _ => "Needs fix"
        };

        public string RenderButtonText => Severity == ReadyToPostSeverity.Amber
            ? "Render anyway"
            : "Render Short";

        /// <summary>
        /// A shared placeholder shown while a check is running. It is Amber with one warning and no
        /// primary action, so it does not block rendering.
        /// </summary>
        public static ReadyToPostResult Empty { get; } = new(
            ReadyToPostSeverity.Amber,
            "Ready check is loading",
            "Obvovo is checking the card before render.",
            new[]
            {
                new ReadyToPostIssue(
                    ReadyToPostIssueSeverity.Warning,
                    "Checking card",
                    "This should only take a moment.")
            },
            string.Empty,
            string.Empty);
    }
}
