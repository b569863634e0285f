using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using Xunit;

namespace RalmeDor.Tests.Publishing;

/// <summary>
/// The text the review window and the Post Kit derive from a draft, and the release slot it
/// suggests.
/// </summary>
public class PublishDraftTextTests
{
    [Fact]
    public void Title_options_put_the_chosen_title_first_cut_long_ones_and_drop_repeats()
    {
        // 60 + 1 + 59 = 120 characters, cut to 95 followed by "...".
        var longTitle = new string('a', 60) + " " + new string('b', 59);
        var draft = new PublishDraft
        {
            SelectedTitle = "  Top picks:   Rare   cats ",
            SuggestedTitles = new List<string> { "top picks: rare cats", longTitle, "" },
        };

        var titles = PublishPackTextBuilder.BuildTitleOptions(draft);

        Assert.Equal("Top picks: Rare cats", titles[0]);
        Assert.Equal(longTitle[..95] + "...", titles[1]);
        Assert.Contains("Rare cats | The Reveal", titles);
        Assert.Contains("Why Rare cats Still Matters", titles);
        // Templated titles fill the list to ten distinct options.
        Assert.Equal(10, titles.Count);
        Assert.Equal(titles.Count, titles.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    [Fact]
    public void Empty_draft_still_gets_a_title_and_a_description()
    {
        // An empty template key still yields a title and a description.
        var draft = new PublishDraft { TemplateKey = "" };

        Assert.Equal("Untitled Short", PublishPackTextBuilder.BuildTitleOptions(draft)[0]);
        Assert.StartsWith("this Short\n\nA compact Story Short", PublishPackTextBuilder.BuildDescription(draft).ReplaceLineEndings("\n"));
        Assert.EndsWith("#shorts #storyshorts #ralmedor", PublishPackTextBuilder.BuildDescription(draft));
    }

    [Theory]
    [InlineData(17, 29, "Today 18:30")]
    [InlineData(17, 31, "Tomorrow 18:30")]
    public void Suggested_release_is_the_next_evening_slot_at_least_an_hour_ahead(int hour, int minute, string label)
    {
        var now = new DateTime(2026, 3, 10, hour, minute, 0, DateTimeKind.Local);

        var suggestion = new PublishSuggestionEngine().BuildPublishSuggestion(now);

        Assert.Equal(label, suggestion.DisplayTimeLabel);
        Assert.Equal(RecommendationSource.Heuristic, suggestion.Source);
    }
}
