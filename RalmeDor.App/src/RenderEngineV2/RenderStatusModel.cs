/*
 * Holds a render job's identifier, its progress value and status text.
 */
using System;

namespace RalmeDor.App.RenderEngineV2
{
    public class RenderStatusModel
    {
        public Guid JobId { get; set; }
        public double Progress { get; set; }
        public string StatusText { get; set; }
    }
}
