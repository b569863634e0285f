/*
 * Data shape of runtime tuning state: an active profile id plus a list of values keyed by path,
 * each with a type tag, an update time and one nullable slot per kind of value.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.TuningBridge.Contracts;

public sealed class RuntimeTuningStateDto
{
    public string ActiveProfileId { get; set; } = "runtime-default";
    public List<TuningValueDto> Values { get; set; } = new();
}

public sealed class TuningValueDto
{
    public string Path { get; set; } = string.Empty;
    public string ValueType { get; set; } = "number";
    public double? NumberValue { get; set; }
    public bool? BoolValue { get; set; }
    public string? TextValue { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
