/*
 * Scheduler classes for render jobs, explicit values 0–9; unset reads as Unknown.
 */
namespace RalmeDor.Core.RenderEngineV2.Jobs;

public enum RenderJobSchedulerClass
{
    Unknown = 0,
    InteractivePreview = 1,
    DraftPreview = 2,
    FinalRender = 3,
    Analysis = 4,
    Encode = 5,
    Auto = 6,
    Manual = 7,
    FinalDelivery = 8,
    VariantDraftPreview = 9
}
