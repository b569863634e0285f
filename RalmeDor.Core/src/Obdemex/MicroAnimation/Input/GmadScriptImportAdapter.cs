/*
 * Cleans pasted script text into at most maxLines short lines. It unifies line endings, turns tabs
 * into spaces, drops blank lines and removes leading list markers. Null or blank input returns an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.Core.Obdemex.MicroAnimation.Input
{
    public static class GmadScriptImportAdapter
    {
        public static IReadOnlyList<string> NormalizeImportedLines(string rawText, int maxLines = 6)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return Array.Empty<string>();
            }

            // Blank lines are filtered both before and after marker stripping. A maxLines of zero
            // or less still keeps one line, because of the Math.Max floor of 1.
            var normalized = rawText
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace("\t", " ")
                .Split(new[] { '\n' }, StringSplitOptions.None)
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(RemoveMarkdownBulletPrefix)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Take(Math.Max(1, maxLines));

            return normalized.ToList();
        }

        private static string RemoveMarkdownBulletPrefix(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            var trimmed = input.Trim();
            // Strips repeated -, * or • markers but never a lone one: '- * item' becomes 'item',
            // while '-' stays '-' because of the length guard.
            while (trimmed.Length > 1 && (trimmed[0] == '-' || trimmed[0] == '*' || trimmed[0] == '•'))
            {
                trimmed = trimmed.Substring(1).TrimStart();
            }

            // Removes only a single-digit number marker such as '3. ', so '12. item' is left
            // untouched because its second character is not a dot.
            if (trimmed.Length > 2 && char.IsDigit(trimmed[0]) && trimmed[1] == '.')
            {
                trimmed = trimmed.Substring(2).TrimStart();
            }

            return trimmed;
        }
    }
}
