using System.Collections.Concurrent;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Single-flight gate for variant preview renders.
///
/// Purpose:
/// - Multiple Card UI signals / async continuations can request the same variant preview
///   (force + explicit + card changed + render-after-play update).
/// - Only one builder should run for the same Card+Variant+fingerprint.
/// - Followers must wait for that same task and then reuse the finished MP4.
///
/// Lifetime:
/// RunOrJoinAsync may be awaited more than once for the same output path during one
/// EnsureAsync/Force/AutoPlay flow. The inflight entry stays registered until its Lazy
/// task has actually completed, so a later await joins the original task instead of
/// starting the same builder again.
///
/// Same-flow re-entry:
/// A duplicate path can look like this inside one click:
/// RunOrJoinAsync(key) -> factory -> EnsureAsync -> RunOrJoinAsync(same key).
/// AsyncLocal marks only that async flow as active, so the second call bypasses the
/// other-flow wait and runs the inner factory directly instead of Task.Run + Lazy again.
/// </summary>
internal static class BeatVariantPreviewInflightGate
{
    /// <summary>
    /// Keys compare case-insensitively, so two requests whose fingerprints differ only in letter
    /// case share one render.
    /// </summary>
    private static readonly ConcurrentDictionary<string, InflightEntry> Inflight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set of keys owned by the current async flow; AsyncLocal copies flow with awaits, so sibling
    /// flows never see each other's keys.
    /// </summary>
    private static readonly AsyncLocal<HashSet<string>?> ActiveKeys = new();
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatVariantPreviewInflightGate));

    private sealed class InflightEntry
    {
        public InflightEntry(Lazy<Task<string>> task)
        {
            Task = task;
        }

        public Lazy<Task<string>> Task { get; }
        /// <summary>
        /// Joiner count used only for logging; updated with Interlocked because followers may
        /// arrive on different threads.
        /// </summary>
        public int Joined;
    }

    public static async Task<string> RunOrJoinAsync(
        Guid cardId,
        string fingerprint,
        string variantName,
        Func<CancellationToken, Task<string>> factory,
        CancellationToken ct)
    {
        if (factory is null) throw new ArgumentNullException(nameof(factory));

        string key = BuildKey(cardId, fingerprint, variantName);

        // Reentrancy must be checked before taking the normal inflight branch.
        // Otherwise a nested same-key request waits on the outer factory that is
        // currently awaiting this nested request. That is an async self-deadlock.
        HashSet<string>? active = ActiveKeys.Value;
        // A key already in this flow's set means we are nested inside our own factory; waiting on
        // the inflight task here would await ourselves.
        if (active is not null && active.Contains(key))
        {
            RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
                Log,
                "BEAT_4VAR_RENDER_INFLIGHT_REENTRANT_DIRECT",
                "[BEAT_4VAR_RENDER_INFLIGHT_REENTRANT_DIRECT] Card={CardId} Variant={Variant} Reason=SameKeyAlreadyOwnedByThisAsyncFlow; ExecuteInnerFactoryDirectly=true",
                cardId,
                variantName);

            return await factory(ct).ConfigureAwait(false);
        }

        // The set is created once per flow and shared by nested calls, so an inner call's Add and
        // Remove touch the same set the outer call sees.
        active ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ActiveKeys.Value = active;
        // Only the call that added the key removes it, so a nested call cannot clear the outer
        // call's ownership.
        bool addedActive = active.Add(key);
        try
        {
            // ExecutionAndPublication ensures the factory starts at most once even if several
            // threads read Value together.
            var created = new InflightEntry(
                new Lazy<Task<string>>(async () => await factory(ct).ConfigureAwait(false), LazyThreadSafetyMode.ExecutionAndPublication));

            // Invariant: an inflight entry is registered before the factory returns.
            // This makes the gate robust even when the first await is on a path that
            // can later call RunOrJoinAsync again for the same output.
            InflightEntry entry = Inflight.GetOrAdd(key, created);
            // A different entry means another flow registered first; our Lazy is discarded without
            // ever running the factory.
            if (!ReferenceEquals(entry, created))
            {
                Interlocked.Increment(ref entry.Joined);
                RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
                    Log,
                    "BEAT_4VAR_RENDER_JOINED_INFLIGHT",
                    "[BEAT_4VAR_RENDER_JOINED_INFLIGHT] Card={CardId} Variant={Variant} Joined={Joined} Reason=SameFingerprintAlreadyRendering",
                    cardId,
                    variantName,
                    entry.Joined);
            }

            try
            {
                // A follower receives the same path or the same exception as the owner, and the
                // owner's token governs cancellation for everyone.
                string finished = await entry.Task.Value.ConfigureAwait(false);

                return finished;
            }
            finally
            {
                // One-click safe lifetime: remove only AFTER Task.Value is complete.
                // If a second await reaches RunOrJoinAsync while one of them is still
                // pending, GetOrAdd sees the same key and joins the original task.
                if (entry.Task.IsValueCreated && entry.Task.Value.IsCompleted)
                {
                    // Removal happens only once the task has finished, so a faulted or cancelled
                    // render is not kept and the next request starts a fresh one.
                    Inflight.TryRemove(key, out _);
                }
            }
        }
        finally
        {
            if (addedActive)
            {
                active.Remove(key);
                // Clearing the AsyncLocal when empty lets later unrelated work in this flow start
                // without a leftover set.
                if (active.Count == 0)
                    ActiveKeys.Value = null;
            }
        }
    }

    /// <summary>
    /// Example: card, fingerprint " abc ", variant "Variant A " gives "&lt;32 hex&gt;|abc|variant
    /// a"; null parts become empty segments.
    /// </summary>
    private static string BuildKey(Guid cardId, string fingerprint, string variantName) =>
        cardId.ToString("N") + "|" + (fingerprint ?? string.Empty).Trim() + "|" +
        (variantName ?? string.Empty).Trim().ToLowerInvariant();
}
