namespace RalmeDor.Core.Models
{
    /// <summary>
    /// A warning or error found on a card before or during render, with the fix offered to the
    /// user.
    /// </summary>
    public class RenderIssue
    {
        public string Code { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string SuggestedAction { get; set; } = string.Empty;
        public bool CanAutoFix { get; set; }
        public bool IsCritical { get; set; }
    }
}
