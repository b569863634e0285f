using RalmeDor.App.TuningBridge.Contracts;

namespace RalmeDor.App.TuningBridge;

/// <summary>
/// Live tuning overrides sent by the tuning client. Each profile holds its own set of values;
/// updates go into the active profile, and applying a profile switches to its set.
/// </summary>
public sealed class RuntimeTuningState
{
    public const string DefaultProfileId = "runtime-default";

    private readonly object _sync = new();
    private readonly Dictionary<string, Dictionary<string, TuningValueDto>> _profiles = new(StringComparer.OrdinalIgnoreCase);
    private string _activeProfileId = DefaultProfileId;

    public RuntimeTuningState()
    {
        _profiles[DefaultProfileId] = new Dictionary<string, TuningValueDto>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stores one value in the active profile. The value type must be "number", "bool" or "text"
    /// and the matching field must be set; a number must be finite.
    /// </summary>
    public void Update(UpdateTuningValueDto value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (string.IsNullOrWhiteSpace(value.Path))
            throw new ArgumentException("Tuning value path is missing.", nameof(value));

        var path = value.Path.Trim();
        var type = (value.ValueType ?? string.Empty).Trim().ToLowerInvariant();
        var entry = new TuningValueDto { Path = path, UpdatedUtc = DateTime.UtcNow };

        switch (type)
        {
            case "number":
                if (value.NumberValue is not double number || double.IsNaN(number) || double.IsInfinity(number))
                    throw new ArgumentException($"Tuning value '{path}' is of type number but carries no finite number.", nameof(value));
                entry.ValueType = "number";
                entry.NumberValue = number;
                break;
            case "bool":
                if (value.BoolValue is not bool flag)
                    throw new ArgumentException($"Tuning value '{path}' is of type bool but carries no bool.", nameof(value));
                entry.ValueType = "bool";
                entry.BoolValue = flag;
                break;
            case "text":
                if (value.TextValue is null)
                    throw new ArgumentException($"Tuning value '{path}' is of type text but carries no text.", nameof(value));
                entry.ValueType = "text";
                entry.TextValue = value.TextValue;
                break;
            default:
                throw new ArgumentException($"Unknown tuning value type '{value.ValueType}'.", nameof(value));
        }

        lock (_sync)
        {
            _profiles[_activeProfileId][path] = entry;
        }
    }

    /// <summary>
    /// Makes the given profile active, creating an empty one the first time its id is seen.
    /// </summary>
    public void ApplyProfile(string profileId)
    {
        if (string.IsNullOrWhiteSpace(profileId))
            throw new ArgumentException("Profile id is missing.", nameof(profileId));

        var id = profileId.Trim();
        lock (_sync)
        {
            if (!_profiles.ContainsKey(id))
                _profiles[id] = new Dictionary<string, TuningValueDto>(StringComparer.OrdinalIgnoreCase);
            _activeProfileId = id;
        }
    }

    public RuntimeTuningStateDto Snapshot()
    {
        lock (_sync)
        {
            return new RuntimeTuningStateDto
            {
                ActiveProfileId = _activeProfileId,
                Values = _profiles[_activeProfileId].Values
                    .OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                    .Select(Copy)
                    .ToList()
            };
        }
    }

    private static TuningValueDto Copy(TuningValueDto x) => new()
    {
        Path = x.Path,
        ValueType = x.ValueType,
        NumberValue = x.NumberValue,
        BoolValue = x.BoolValue,
        TextValue = x.TextValue,
        UpdatedUtc = x.UpdatedUtc
    };
}
