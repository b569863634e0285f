/*
 * Gives callers one entry point for building a filmic decision contract: each builder owns one
 * FilmicDecisionEngineService and passes the story id, nodes and optional narrative and timing to
 * it unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeDor.Core.Services;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class FilmicBootstrapDecisionBuilder
{
    private readonly FilmicDecisionEngineService _engine = new();

    public FilmicDecisionContract Build(
        Guid storyId,
        IReadOnlyList<VisualStoryNode> nodes,
        HookNarrativeDescriptor? narrative = null,
        HookTimingDescriptor? timing = null)
    {
        return _engine.Build(storyId, nodes, narrative, timing);
    }
}
