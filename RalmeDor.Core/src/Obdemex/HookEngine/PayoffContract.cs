namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Контракт обязательного payoff: что должен увидеть зритель и когда нельзя его раньше раскрыть.
/// </summary>
public sealed class PayoffContract
{
    public bool IsActive { get; set; }
    public string VisualPromise { get; set; } = string.Empty;
    public string MustRemainHidden { get; set; } = string.Empty;
    public string Reward { get; set; } = string.Empty;

    /// <summary>
    /// Если true — payoff должен оставаться скрытым до достижения Payoff-фазы.
    /// </summary>
    public bool HideUntilPayoff { get; set; }

    public bool RequireLockResolve { get; set; } = true;

    public bool PreserveMystery { get; set; }

    public string ReleaseMode { get; set; } = string.Empty;

    /// <summary>
    /// This is an image node index, comparable to the node indices in ImageDeltaMap.
    /// </summary>
    public int EarliestNodeIndex { get; set; }

    /// <summary>
    /// An inactive contract keeps the mystery and does not require a lock resolve.
    /// </summary>
    public static PayoffContract CreateInactive()
        => new()
        {
            IsActive = false,
            PreserveMystery = true,
            RequireLockResolve = false,
            ReleaseMode = "Inactive"
        };

    public string BuildSummary()
    {
        // Inactive contracts print only "inactive" and hide all other fields.
        if (!IsActive) return "inactive";
        return $"Promise={VisualPromise}; Hidden={MustRemainHidden}; EarliestNode={EarliestNodeIndex}; Release={ReleaseMode}";
    }
}
