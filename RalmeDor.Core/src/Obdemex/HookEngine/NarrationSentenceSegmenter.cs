using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Splits narration text into sentences at line breaks and at sentence-ending punctuation.
/// An ellipsis or a run of marks ("?!") ends one sentence, not several.
/// </summary>
public sealed class NarrationSentenceSegmenter
{
    private static readonly Regex SentenceRegex = new("[^.!?…\\r\\n]+(?:[.!?…]+[\"'”’)]*)?", RegexOptions.Compiled);

    public List<string> Segment(string? text)
    {
        var output = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
            return output;

        foreach (Match match in SentenceRegex.Matches(text))
        {
            var sentence = match.Value.Trim();
            // Pieces made only of punctuation or quotes carry no words to time.
            if (sentence.Length == 0 || !HasLetterOrDigit(sentence))
                continue;

            output.Add(sentence);
        }

        return output;
    }

    private static bool HasLetterOrDigit(string value)
    {
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
                return true;
        }

        return false;
    }
}
