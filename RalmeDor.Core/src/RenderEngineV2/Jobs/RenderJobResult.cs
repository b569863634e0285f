/*
 * Carries the outcome of one render job: its id, whether it succeeded, and an output path or error
 * message.
 */
using System;

namespace RalmeDor.Core.RenderEngineV2.Jobs
{
    public class RenderJobResult
    {
        public Guid JobId { get; set; }
        public bool Success { get; set; }
        public string? OutputPath { get; set; }
        public string? ErrorMessage { get; set; }

        // selalu ada public parameterless constructor
        public RenderJobResult() { }
    }
}
