/*
 * Holds one badge shown on a render result: a short label, a longer detail and a kind string that
 * defaults to info.
 */
namespace RalmeDor.App.Features.Output.ResultReview;

public sealed class RenderResultBadge
{
    public string Label { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string Kind { get; set; } = "info";

    public RenderResultBadge()
    {
    }

    public RenderResultBadge(string label, string detail, string kind = "info")
    {
        Label = label ?? string.Empty;
        Detail = detail ?? string.Empty;
        // A blank kind falls back to info.
        Kind = string.IsNullOrWhiteSpace(kind) ? "info" : kind;
    }
}
