
/*
 * Issue severity and the overall traffic-light rating for the ready-to-post check.
 */
namespace RalmeDor.App.Features.ReadyToPost;

public enum ReadyToPostIssueSeverity
{
    Info,
    Warning,
    Blocker
}

public enum ReadyToPostSeverity
{
    Green,
    Amber,
    Red
}
