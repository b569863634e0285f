/*
 * Exposes the render engine configuration through a single property.
 */
namespace RalmeDor.Core.RenderEngineV2;

public interface IRenderEngineConfigProvider
{
    RenderEngineConfig Configuration { get; }
}
