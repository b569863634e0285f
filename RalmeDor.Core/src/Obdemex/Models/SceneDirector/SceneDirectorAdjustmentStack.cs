using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

/// <summary>
/// The adjustment layers an effect applies to the frame beneath it, bottom layer first.
/// </summary>
public sealed class SceneDirectorAdjustmentStack
{
    public List<SceneDirectorAdjustmentLayer> Layers { get; set; } = new();

    public SceneDirectorAdjustmentStack Clone()
    {
        var copy = new SceneDirectorAdjustmentStack();
        foreach (SceneDirectorAdjustmentLayer layer in Layers)
        {
            copy.Layers.Add(layer.Clone());
        }

        return copy;
    }
}

/// <summary>
/// One adjustment layer: a filter id and its parameters.
/// </summary>
public sealed class SceneDirectorAdjustmentLayer
{
    public string FilterId { get; set; } = string.Empty;
    public Dictionary<string, double> NumericParams { get; set; } = new();

    public SceneDirectorAdjustmentLayer Clone()
        => new()
        {
            FilterId = FilterId,
            NumericParams = new Dictionary<string, double>(NumericParams)
        };
}
