/*
 * Keeps a process-wide map from render job IDs to card IDs in one static dictionary that every
 * caller shares.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.RenderEngineV2;

public static class RenderJobRegistry
{
    private static readonly Dictionary<Guid, Guid> _map = new();

    public static void Register(Guid jobId, Guid cardId)
    {
        if (jobId == Guid.Empty)
            throw new ArgumentException("JobId cannot be empty.", nameof(jobId));

        if (cardId == Guid.Empty)
            throw new ArgumentException("CardId cannot be empty.", nameof(cardId));

        // Registering a job again replaces its earlier card ID.
        _map[jobId] = cardId;
    }

    public static Guid? Resolve(Guid jobId)
    {
        // Unknown job IDs give null rather than throwing.
        return _map.TryGetValue(jobId, out var cardId)
            ? cardId
            : null;
    }

    public static void Remove(Guid jobId)
    {
        // Removing an ID that was never registered does nothing.
        _map.Remove(jobId);
    }

    public static void Clear()
    {
        _map.Clear();
    }
}
