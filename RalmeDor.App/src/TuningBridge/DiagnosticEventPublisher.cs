using RalmeDor.App.TuningBridge.Contracts;
using Serilog;

namespace RalmeDor.App.TuningBridge;

/// <summary>
/// Keeps the recent bridge diagnostics for the tuning client. An event repeated with the same
/// fingerprint (severity, code, stage, card, segment, effect, reason) is folded into one entry
/// whose RepeatCount and LastSeenUtc grow.
/// </summary>
public sealed class DiagnosticEventPublisher
{
    private static readonly ILogger Log = Serilog.Log.ForContext<DiagnosticEventPublisher>();

    private readonly object _sync = new();
    private readonly LinkedList<DiagnosticEventDto> _recent = new();
    private readonly Dictionary<string, LinkedListNode<DiagnosticEventDto>> _byFingerprint = new(StringComparer.Ordinal);
    private readonly int _capacity;

    public DiagnosticEventPublisher(int capacity = 500)
    {
        _capacity = Math.Max(1, capacity);
    }

    public void PublishInfo(string code, string stage, string message, string reason)
        => Publish("Info", code, stage, message, reason, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

    public void PublishWarning(
        string code,
        string stage,
        string message,
        string reason,
        string suggestedFix,
        string sourceFile = "",
        string sourceMethod = "",
        string cardId = "",
        string segmentId = "",
        string effectId = "",
        string owner = "")
        => Publish("Warning", code, stage, message, reason, suggestedFix, sourceFile, sourceMethod, cardId, segmentId, effectId, owner);

    public void PublishError(
        string code,
        string stage,
        string message,
        string reason,
        string suggestedFix,
        string sourceFile = "",
        string sourceMethod = "",
        string cardId = "",
        string segmentId = "",
        string effectId = "",
        string owner = "")
        => Publish("Error", code, stage, message, reason, suggestedFix, sourceFile, sourceMethod, cardId, segmentId, effectId, owner);

    /// <summary>
    /// Returns copies of at most maxCount entries, the most recently seen first.
    /// </summary>
    public IReadOnlyList<DiagnosticEventDto> GetRecent(int maxCount)
    {
        lock (_sync)
        {
            return _recent.Take(Math.Max(0, maxCount)).Select(Copy).ToList();
        }
    }

    private void Publish(
        string severity,
        string code,
        string stage,
        string message,
        string reason,
        string suggestedFix,
        string sourceFile,
        string sourceMethod,
        string cardId,
        string segmentId,
        string effectId,
        string owner)
    {
        var now = DateTime.UtcNow;
        var fingerprint = string.Join("|", severity, code, stage, cardId, segmentId, effectId, reason);

        lock (_sync)
        {
            if (_byFingerprint.TryGetValue(fingerprint, out var node))
            {
                _recent.Remove(node);
                node.Value.LastSeenUtc = now;
                node.Value.RepeatCount++;
                node.Value.Message = message ?? string.Empty;
                node.Value.SuggestedFix = suggestedFix ?? string.Empty;
                _recent.AddFirst(node);
            }
            else
            {
                node = _recent.AddFirst(new DiagnosticEventDto
                {
                    Code = code ?? string.Empty,
                    Stage = stage ?? string.Empty,
                    Severity = severity,
                    Message = message ?? string.Empty,
                    Reason = reason ?? string.Empty,
                    SuggestedFix = suggestedFix ?? string.Empty,
                    SourceFile = sourceFile ?? string.Empty,
                    SourceMethod = sourceMethod ?? string.Empty,
                    CardId = cardId ?? string.Empty,
                    SegmentId = segmentId ?? string.Empty,
                    EffectId = effectId ?? string.Empty,
                    Owner = owner ?? string.Empty,
                    Fingerprint = fingerprint,
                    FirstSeenUtc = now,
                    LastSeenUtc = now,
                    RepeatCount = 1
                });
                _byFingerprint[fingerprint] = node;

                while (_recent.Count > _capacity)
                {
                    var last = _recent.Last!;
                    _byFingerprint.Remove(last.Value.Fingerprint);
                    _recent.RemoveLast();
                }
            }
        }

        Log.Debug("[TUNING_BRIDGE_DIAG] Severity={Severity} Code={Code} Stage={Stage} Reason={Reason}", severity, code, stage, reason);
    }

    private static DiagnosticEventDto Copy(DiagnosticEventDto x) => new()
    {
        Code = x.Code,
        Stage = x.Stage,
        Severity = x.Severity,
        Message = x.Message,
        Reason = x.Reason,
        SuggestedFix = x.SuggestedFix,
        SourceFile = x.SourceFile,
        SourceMethod = x.SourceMethod,
        CardId = x.CardId,
        SegmentId = x.SegmentId,
        EffectId = x.EffectId,
        Owner = x.Owner,
        Fingerprint = x.Fingerprint,
        FirstSeenUtc = x.FirstSeenUtc,
        LastSeenUtc = x.LastSeenUtc,
        RepeatCount = x.RepeatCount
    };
}
